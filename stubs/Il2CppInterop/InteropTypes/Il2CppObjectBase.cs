// Stand-in for Il2CppInterop's managed wrapper of a native IL2CPP object: it keeps the pointer.
namespace Il2CppInterop.Runtime.InteropTypes;

public class Il2CppObjectBase
{
    public Il2CppObjectBase(nint pointer) => Pointer = pointer;

    public nint Pointer { get; }
}
