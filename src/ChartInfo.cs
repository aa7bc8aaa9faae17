namespace CustomSong;

/// <summary>
/// One custom song: its internal base name, its title, its audio (main and per difficulty), its
/// background per difficulty and its ratings and special labels per difficulty.
/// </summary>
internal sealed class ChartInfo
{
    internal string BaseName;
    internal string Name;
    internal string Artist;
    internal string Designer;
    internal string JacketPath;
    /// <summary>The chart file per difficulty, "&lt;base&gt;&lt;d&gt;.spc"; null where the difficulty has no chart.</summary>
    internal string[] ChartPaths;
    internal string SongPath;
    internal string[] Songs;
    internal string[] BackgroundPaths;
    internal int[] Level;
    internal string[] Special;
}
