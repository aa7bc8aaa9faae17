namespace CustomSong.Replay;

/// <summary>
/// Ends gameplay early and sends the game to its results.
/// </summary>
internal static class ResultsSkip
{
    /// <summary>Set by each gameplay frame, cleared when the game leaves its play scene.</summary>
    internal static bool GameplayRunning;

    /// <summary>The play driver ends the song now; false when gameplay could not be finished.</summary>
    internal static bool FinishGameplay()
    {
        NativeArray.Invoke(ReplayCore.Driver, "FinishSong", out string reason);
        if (reason != null) ModLog.WarnRelease("replay: gameplay could not be finished: " + reason);
        return reason == null;
    }
}
