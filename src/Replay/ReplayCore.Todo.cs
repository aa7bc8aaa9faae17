namespace CustomSong.Replay;

internal static partial class ReplayCore
{
    /// <summary>A gameplay frame at `now`.</summary>
    internal static void Frame(nint self, double now) { } // TODO(#9)

    /// <summary>After the gameplay frame.</summary>
    internal static void OzPost(nint self) { } // TODO(#9)
}
