namespace CustomSong;

internal static partial class WidgetText
{
    /// <summary>The text's string, or null.</summary>
    internal static string Read(nint fastText) => default; // TODO(#11)

    internal static void Write(nint fastText, string words) { } // TODO(#11)

    internal static void WriteRaw(nint fastText, string words) { } // TODO(#11)

    /// <summary>A new native string, or zero.</summary>
    internal static nint NewString(string words) => default; // TODO(#11)

    /// <summary>Whether the text holds this native string.</summary>
    internal static bool Holds(nint fastText, nint created) => default; // TODO(#11)

    internal static int ArrayLength(nint array) => default; // TODO(#11)

    internal static nint Element(nint array, int index) => default; // TODO(#11)
}
