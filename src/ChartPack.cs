namespace CustomSong;

/// <summary>
/// One pack of custom songs from the charts folder: its id in the game's pack table, its name
/// (or its names per language) and its charts.
/// </summary>
internal sealed class ChartPack
{
    internal int PackId;
    internal string Name;
    internal string[] Names;
    internal List<ChartInfo> Charts;
    /// <summary>The pack's folder in the charts folder.</summary>
    internal string Folder;
}
