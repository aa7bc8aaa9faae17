namespace CustomSong.Replay;

internal sealed partial class ReplayRecorder
{
    /// <summary>Captures the note refresh at `chartMs`.</summary>
    internal void Hb(double chartMs) { } // TODO(#9)
}
