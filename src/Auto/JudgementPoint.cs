namespace CustomSong.Auto;

/// <summary>
/// The track's judgement point, kept off while autoplay plays.
/// </summary>
internal static class JudgementPoint
{
    internal static void SuppressAt(nint track) { } // TODO(#8)

    internal static void KeepOff(nint track) { } // TODO(#8)

    internal static void NoteFailure(Exception e) { } // TODO(#8)
}
