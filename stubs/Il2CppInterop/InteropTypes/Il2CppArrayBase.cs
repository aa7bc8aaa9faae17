// Stand-in for Il2CppInterop's arrays: an IL2CPP array keeps its length at 0x18 and its elements from 0x20.
using Il2CppInterop.Runtime.Runtime;

namespace Il2CppInterop.Runtime.InteropTypes.Arrays;

public static unsafe class Il2CppArrayBase
{
    public const int Length = 0x18;
    public const int Elements = 0x20;

    public static nint New(nint klass, int length, int elementSize = 8)
    {
        nint array = Il2CppRegistry.Alloc(Elements + length * elementSize);
        *(nint*)array = klass;
        *(long*)(array + Length) = length;
        return array;
    }
}
