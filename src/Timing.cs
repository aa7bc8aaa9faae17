using System.Diagnostics;

namespace CustomSong;

/// Where the scene-change time goes on a real chart, so the question "which half is slow?"
/// is one grep away in either build.
internal static class Timing
{
    internal static long Now => Stopwatch.GetTimestamp();

    /// <summary>
    /// Milliseconds since a timestamp taken from Now. A difference of exactly Frequency ticks gives
    /// 1000.0.
    /// </summary>
    internal static double Ms(long since) => (Stopwatch.GetTimestamp() - since) * 1000.0 / Stopwatch.Frequency;

    /// Records nothing: `docs/logging.md` reserves the log for what the user can act on,
    /// and a routine figure is not that.
    internal static void Report(string phase, long since) { }
}
