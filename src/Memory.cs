using Il2CppInterop.Runtime;

namespace CustomSong;

/// <summary>
/// Raw reads of the game's native memory.
/// </summary>
internal static unsafe class Memory
{
    /// <summary>The pointer stored at an address; zero for a zero address.</summary>
    internal static nint Ptr(nint address) => address == IntPtr.Zero ? IntPtr.Zero : *(nint*)address;

    /// <summary>
    /// A plausible, aligned pointer whose first word is a class the runtime can name.
    /// </summary>
    internal static bool LooksLikeObject(nint pointer)
    {
        if (!Plausible(pointer)) return false;
        nint klass = *(nint*)pointer;
        return Plausible(klass) && IL2CPP.il2cpp_class_get_name_(klass) != null;
    }

    /// <summary>The bare IL2CPP class name of an object, or null when it is not one.</summary>
    internal static string ClassName(nint obj) =>
        LooksLikeObject(obj) ? IL2CPP.il2cpp_class_get_name_(IL2CPP.il2cpp_object_get_class(obj)) : null;

    private static bool Plausible(nint pointer) => pointer > 0x10000 && (pointer & 7) == 0;
}
