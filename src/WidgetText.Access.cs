using System.Runtime.InteropServices;
using Il2CppInterop.Runtime;

namespace CustomSong;

internal static unsafe partial class WidgetText
{
    private const int TextBlock = 0x120;              // FastText: its LocalizedTextBlock, or null

    /// <summary>The text's string, or null.</summary>
    internal static string Read(nint fastText) =>
        Memory.LooksLikeObject(fastText) ? IL2CPP.Il2CppStringToManaged(Memory.Ptr(fastText + CharBuffer)) : null;

    /// <summary>
    /// Stages the words as a direct parameter and hands it to the text's SetTextParameters. A text
    /// with a localization block is staged in the block's own parameter, so the game's next pass
    /// applies the words again rather than its key.
    /// </summary>
    internal static void Write(nint fastText, string words)
    {
        nint created = NewString(words);
        if (created == IntPtr.Zero || !Memory.LooksLikeObject(fastText)) return;
        if (!Resolve(fastText))
        {
            WriteRaw(fastText, words);
            return;
        }
        byte* scratch = stackalloc byte[TpSize];
        nint block = Memory.Ptr(fastText + TextBlock);
        nint parameters = Memory.LooksLikeObject(block) ? Memory.Ptr(block + TextParameters) : IntPtr.Zero;
        byte* image = ArrayLength(parameters) > 0 ? (byte*)NativeArray.At(parameters, 0, TpSize) : scratch;
        Stage(image, created, words.Length);
        nint arg = (nint)image;
        nint exc = IntPtr.Zero;
        IL2CPP.il2cpp_runtime_invoke(_set, fastText, (void**)&arg, ref exc);
        *(int*)(fastText + DirtyFlags) |= DirtyMesh;
    }

    /// <summary>Puts the words straight into the text's buffer and marks its mesh dirty.</summary>
    internal static void WriteRaw(nint fastText, string words)
    {
        nint created = NewString(words);
        if (created == IntPtr.Zero || !Memory.LooksLikeObject(fastText)) return;
        *(nint*)(fastText + CharBuffer) = created;
        *(int*)(fastText + DirtyFlags) |= DirtyMesh;
    }

    /// <summary>A new native string, or zero.</summary>
    internal static nint NewString(string words)
    {
        if (words == null) return IntPtr.Zero;
        try
        {
            fixed (char* text = words)
                return il2cpp_string_new_utf16(text, words.Length);
        }
        catch (Exception) { return IntPtr.Zero; }
    }

    /// <summary>Whether the text holds this native string (or one of the same characters).</summary>
    internal static bool Holds(nint fastText, nint created)
    {
        if (created == IntPtr.Zero || !Memory.LooksLikeObject(fastText)) return false;
        nint held = Memory.Ptr(fastText + CharBuffer);
        return held == created || Read(fastText) == IL2CPP.Il2CppStringToManaged(created);
    }

    internal static int ArrayLength(nint array) => Memory.LooksLikeObject(array) ? NativeArray.Length(array) : 0;

    internal static nint Element(nint array, int index) =>
        index >= 0 && index < ArrayLength(array) ? NativeArray.Get(array, index) : IntPtr.Zero;

    // The text class's SetTextParameters, looked up once.
    private static bool Resolve(nint fastText)
    {
        if (!_resolved)
        {
            _set = IL2CPP.il2cpp_class_get_method_from_name(IL2CPP.il2cpp_object_get_class(fastText), "SetTextParameters", 1);
            _resolved = true;
        }
        return _set != IntPtr.Zero;
    }
}
