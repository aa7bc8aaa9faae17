// Stand-in for Il2CppInterop's version-specific field info layouts: the one layout the stand-in runtime uses.
namespace Il2CppInterop.Runtime.Runtime.VersionSpecific.FieldInfo;

public static class NativeFieldInfoLayout
{
    public const int Name = 0x00;
    public const int Parent = 0x10;
    public const int Offset = Il2CppRegistry.FieldOffset;
}
