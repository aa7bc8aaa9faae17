using UnityEngine;

namespace CustomSong;

internal static partial class AutoRow
{
    /// <summary>Every frame: adds the row to a pending panel and keeps it up to date.</summary>
    internal static void Tick() { } // TODO(#8)

    private static void Apply() { } // TODO(#8)

    /// <summary>Shows the row's tooltip.</summary>
    internal static void Describe() { } // TODO(#8)

    /// <summary>Hides the row's tooltip.</summary>
    internal static void Conceal() { } // TODO(#8)

    /// <summary>Writes the row's title; returns how many texts were written.</summary>
    private static int WriteTitle() => default; // TODO(#8)

    private static void WriteCaptions() { } // TODO(#8)

    private static List<nint> Texts(GameObject root) => default; // TODO(#8)

    /// <summary>The byte at `index` of the byte table whose pointer is at `field` in the statics.</summary>
    private static byte Byte(nint statics, int field, int index) => default; // TODO(#8)

    /// <summary>The word at `index` of the word table whose pointer is at `field` in the statics.</summary>
    private static ushort Word(nint statics, int field, int index) => default; // TODO(#8)
}
