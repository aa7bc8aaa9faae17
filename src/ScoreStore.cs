namespace CustomSong;

/// <summary>
/// The game's saved scores: the custom songs' results are found, refiled and saved.
/// </summary>
internal static class ScoreStore
{
    internal static bool Ready;

    /// <summary>The game's score table.</summary>
    internal static nint Table;

    internal static void Prepare() { } // TODO(#3)

    internal static void ScanResults(nint songData) { } // TODO(#3)

    internal static void Refile() { } // TODO(#3)

    internal static void Save() { } // TODO(#3)
}
