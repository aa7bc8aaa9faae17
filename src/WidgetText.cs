using System;
using System.Globalization;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.InteropTypes;

namespace CustomSong;

/// <summary>
/// The game's text writer: stages strings into a text's parameter span and
/// reads texts back.
/// </summary>
internal static partial class WidgetText
{
    private const int TextParameters = 0x38;          // LocalizedTextBlock: _dMo — the block's own parameter array
    /// <summary>
    /// 0x50 is 80 bytes per parameter, the same as ClearScore.TextSize.
    /// </summary>
    private const int TpSize = 0x50;

    // Offsets inside one text parameter.
    private const int TpKey = 0x00;
    private const int TpLayout = 0x04;                // int32 layout id
    private const int TpParam0Length = 0x08;          // length of param 0's string
    private const int TpParam0String = 0x10;          // param 0 string
    private const int TpParam0Key = 0x18;             // param 0's key
    private const int TpRuntimeString = 0x20;         // runtime slots, cleared when staging
    private const int TpParam1Key = 0x48;             // param 1's key

    /// <summary>The layout id written when staging.</summary>
    private const int LayoutDirect = 4;

    private const int CharBuffer = 0x118;

    // Native methods, resolved once.
    private static nint _set;
    private static nint _process;
    private static nint _relayout;
    private static bool _resolved;

    // The dirty flags field, its mesh value, and the constrained text field.
    private const int DirtyFlags = 0xF0;
    private const int DirtyMesh = 25;
    internal const int ConstrainedText = 0x170;
    [DllImport("GameAssembly", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    private static extern unsafe IntPtr il2cpp_string_new_utf16(char* text, int length);

    internal static bool Shows(nint fastText, string words)
    {
        // The comparison is ordinal, and a null string never matches.
        return words != null && string.Equals(Read(fastText), words, StringComparison.Ordinal);
    }

    private static unsafe void Stage(byte* image, IntPtr created, int length)
    {
        *(int*)(image + TpKey) = 0;
        *(int*)(image + TpLayout) = LayoutDirect;
        *(int*)(image + TpParam0Key) = 0;
        *(int*)(image + TpParam1Key) = 0;
        // Forty bytes from 0x20 covers 0x20 to 0x47, ending just before param 1's key at 0x48:
        // five slots on 64-bit, ten on 32-bit.
        for (int i = 0; i < 40; i += IntPtr.Size)
            *(nint*)(image + TpRuntimeString + i) = IntPtr.Zero;
        *(nint*)(image + TpParam0String) = created;
        *(int*)(image + TpParam0Length) = length;
    }

    /// <summary>
    /// Writes the rating's digits back into every live text in the array that
    /// released a font or shows something else; returns how many were written.
    /// </summary>
    internal static int RestoreTexts(nint array, int rating)
    {
        // With the invariant culture the digits do not depend on the player's locale; a rating of
        // 0 or below writes no digits.
        string? text = rating > 0 ? rating.ToString(CultureInfo.InvariantCulture) : null;
        int length = ArrayLength(array);
        int restored = 0;
        for (int i = 0; i < length; i++)
        {
            nint widget = Element(array, i);
            if (!Memory.LooksLikeObject(widget)) continue;
            // Fonts are released for every live text, even when no digits are written.
            bool released = LevelLabel.ReleaseFont(widget);
            // A text already showing the digits with its font kept is left alone.
            if (text != null && (released || !Shows(widget, text)))
            {
                Write(widget, text);
                restored++;
            }
        }
        return restored;
    }
}
