namespace CustomSong;

/// <summary>
/// The game's song and pack tables: custom songs are settled and injected into them, and the
/// game's own entries are kept so a hot reload can put them back.
/// </summary>
internal static class SongCatalog
{
    /// <summary>True once the tables are known not to be usable.</summary>
    internal static bool Unusable;

    internal static bool TryGetAssets(out nint songData, out nint packData)
    {
        songData = default;
        packData = default;
        return default; // TODO(#3)
    }

    internal static void CaptureBaseline(nint songData, nint packData) { } // TODO(#3)

    internal static void RestoreBaseline(nint songData, nint packData) { } // TODO(#3)

    internal static List<ChartPack> SettlePacks(List<ChartPack> packs, nint songData) => default; // TODO(#3)

    internal static int InjectPacks(nint songData, nint packData, List<ChartPack> packs) => default; // TODO(#3)

    internal static void RefreshList(nint songData) { } // TODO(#3)

    internal static int DifficultyIndexOf(byte flag) => default; // TODO(#3)

    internal static bool TryByName(string baseName, out ChartInfo chart)
    {
        chart = default;
        return default; // TODO(#3)
    }
}
