using System.Diagnostics;
using BepInEx.Logging;

namespace CustomSong;

/// Logging with a build-dependent floor (<c>docs/logging.md</c>): a release build emits what
/// the user can act on in the game's log file — load reports, failures, traps — and `Info`
/// exists only in debug builds, where the conditional also keeps the interpolated message
/// from being built at all. This is the one mod-wide rule: never log from a loop through a
/// call the conditional does not cover.
internal static class ModLog
{
    /// A decision the user cannot act on (a scene change, a track built, a trap set). Compiled
    /// out of release builds together with the message it would have interpolated.
    [Conditional("DEBUG")]
    internal static void Info(string message) { }

    /// The status the mod exists to give (a file read, a registration, a skip the user asked
    /// for) — kept in the release log, where a missed skip is the common complaint.
    internal static void Load(string message) => Sink.Msg(message);

    /// A failure the user can act on: a broken file, a track that did not build.
    internal static void Error(string message) => Sink.Error(message);

    /// Something left undone that the chart maker should know — an event the game does not
    /// offer, a timing rule that does not exist — kept in release and debug logs alike.
    internal static void WarnRelease(string message) => Sink.Warning(message);

    /// A condition in a per-frame or per-note path. Debug-only by construction.
    [Conditional("DEBUG")]
    internal static void Warn(string message) { }

    /// The exception's type name, so a failure that arrives without a trace is still
    /// recognisable instead of a bare "object reference not set".
    internal static string Describe(System.Exception e)
    {
        // A null exception yields a fixed marker, so describing a failure inside a catch cannot
        // itself throw.
        return e == null ? "<null>" : e.GetType().Name;
    }

    /// The only BepInEx handle in /CustomSong/; one source, so every line keeps
    /// the `[Info   :CustomSong]` prefix the log format relies on.
    private static class Sink
    {
        /// <summary>
        /// The one source is created once, when the type is first used, and every level below
        /// writes through it, so all lines carry the same source name.
        /// </summary>
        private static readonly ManualLogSource Source = Logger.CreateLogSource("CustomSong");

        /// <summary>
        /// Load goes out at info level, so it stays visible in release builds even though
        /// ModLog.Info is compiled out.
        /// </summary>
        internal static void Msg(string message) => Source.LogInfo(message);
        internal static void Error(string message) => Source.LogError(message);
        internal static void Warning(string message) => Source.LogWarning(message);
    }
}
