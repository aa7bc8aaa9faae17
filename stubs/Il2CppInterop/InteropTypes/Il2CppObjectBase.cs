// Stand-in for Il2CppInterop's managed wrapper of a native IL2CPP object: it keeps the pointer,
// and, as the real one, refuses a zero pointer.
namespace Il2CppInterop.Runtime.InteropTypes;

public class Il2CppObjectBase
{
    public Il2CppObjectBase(nint pointer) => Pointer = pointer != 0 ? pointer : throw new NullReferenceException();

    public nint Pointer { get; }
}
