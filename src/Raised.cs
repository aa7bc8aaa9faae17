using Il2CppInterop.Runtime;

namespace CustomSong;

/// <summary>
/// The text of an exception the game's runtime raised.
/// </summary>
internal static unsafe class Raised
{
    /// <summary>The exception's message, else its class name, else a marker.</summary>
    internal static string Text(nint exception)
    {
        string name = Memory.ClassName(exception);
        if (name == null) return "<unreadable>";
        nint field = IL2CPP.il2cpp_class_get_field_from_name(IL2CPP.il2cpp_object_get_class(exception), "_message");
        string message = field == IntPtr.Zero ? null
            : IL2CPP.Il2CppStringToManaged(Memory.Ptr(exception + (int)IL2CPP.il2cpp_field_get_offset(field)));
        return string.IsNullOrEmpty(message) ? name : message;
    }
}
