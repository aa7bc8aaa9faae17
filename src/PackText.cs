namespace CustomSong;

/// <summary>
/// The packs' names and visuals on the game's pack tables, and the game's language.
/// </summary>
internal static class PackText
{
    internal static void Install() { } // TODO(#3)

    /// <summary>The game's language, 0 to 4.</summary>
    internal static int Language() => default; // TODO(#3)

    internal static bool TryGetVisuals(out nint assets)
    {
        assets = default;
        return default; // TODO(#3)
    }

    internal static bool PrepareVisualRows(nint assets, int top) => default; // TODO(#3)

    internal static void SetPackName(int packId, string name) { } // TODO(#3)

    internal static void SetPackName(int packId, string[] names) { } // TODO(#3)

    internal static void SetPackVisuals(nint assets, int packId, ChartPack pack) { } // TODO(#3)

    internal static void RefreshLookup(nint packData) { } // TODO(#3)
}
