namespace CustomSong;

/// <summary>
/// Finds the charts folder and imports its packs.
/// </summary>
internal static class ChartFolderLibrary
{
    internal static string Locate() => default; // TODO(#3)

    internal static List<ChartPack> ImportPacks(string root, Func<ChartInfo, bool> validate) => default; // TODO(#3)
}
