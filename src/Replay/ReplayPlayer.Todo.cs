namespace CustomSong.Replay;

internal sealed partial class ReplayPlayer
{
    /// <summary>Schedules the recorded presses around `chartMs`.</summary>
    internal void Hb(nint engine, double chartMs) { } // TODO(#9)

    /// <summary>Corrects the judged notes around `chartMs` to the recorded ones.</summary>
    internal void Correct(double chartMs) { } // TODO(#9)

    /// <summary>The recorded answer for a flick note, or 0 for the game's own test.</summary>
    internal int Flick(nint note) => default; // TODO(#9)
}
