namespace CustomSong.Replay;

/// <summary>
/// Ends gameplay early and sends the game to its results.
/// </summary>
internal static class ResultsSkip
{
    internal static bool GameplayRunning;

    /// <summary>False when gameplay could not be finished.</summary>
    internal static bool FinishGameplay() => default; // TODO(#9)
}
