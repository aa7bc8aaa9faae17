namespace CustomSong.Auto;

/// <summary>
/// The notes of the chart being played, sorted by start time.
/// </summary>
internal sealed class Chart
{
    internal bool Loaded;
    internal Note[] Notes;

    internal struct Note
    {
        internal int StartMs;
        internal long NoteId;
    }
}
