namespace CustomSong.Auto;

/// <summary>
/// The notes of the chart being played, sorted by start time.
/// </summary>
internal sealed class Chart
{
    // ifapp.Game.Structure.Note, 128 bytes: the fields autoplay reads.
    private const int NoteSize = 128;
    private const int NoteId = 0x00, NoteSide = 0x10, NoteType = 0x14, NoteStart = 0x18, NoteEnd = 0x1C;
    // A fraction is {numerator, denominator, value}; the value (a float) is at +8.
    private const int NoteStartCenter = 0x28, NoteEndCenter = 0x34;

    internal bool Loaded;
    internal Note[] Notes = System.Array.Empty<Note>();

    internal struct Note
    {
        internal int StartMs;
        internal long NoteId;
        internal int EndMs, Type, Side;
        internal float StartCenter, EndCenter;
    }

    /// <summary>The game's note array, its notes in start order (equal starts keep theirs).</summary>
    internal static unsafe Chart Read(nint notes)
    {
        var read = new Note[NativeArray.Length(notes)];
        for (int i = 0; i < read.Length; i++)
        {
            nint n = NativeArray.At(notes, i, NoteSize);
            read[i] = new Note
            {
                NoteId = *(long*)(n + NoteId), Side = *(int*)(n + NoteSide), Type = *(int*)(n + NoteType),
                StartMs = *(int*)(n + NoteStart), EndMs = *(int*)(n + NoteEnd),
                StartCenter = *(float*)(n + NoteStartCenter), EndCenter = *(float*)(n + NoteEndCenter),
            };
        }
        return new Chart { Loaded = true, Notes = read.OrderBy(n => n.StartMs).ToArray() };
    }
}
