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
    // The judgement the game gave the note: 0 while open, else 1 pure, 2 far, 3 lost.
    private const int NoteJudged = 0x70;

    internal bool Loaded;
    internal Note[] Notes = System.Array.Empty<Note>();
    /// <summary>The game's note array the notes were read from.</summary>
    internal nint Records;

    internal struct Note
    {
        internal int StartMs;
        internal long NoteId;
        internal int EndMs, Type, Side;
        internal float StartCenter, EndCenter;
        internal int At;                   // its index in the game's array
    }

    /// <summary>The judgement the game gave the note (0 while open), to read or overwrite.</summary>
    internal unsafe ref byte Judged(in Note n) => ref *(byte*)(NativeArray.At(Records, n.At, NoteSize) + NoteJudged);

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
                StartCenter = *(float*)(n + NoteStartCenter), EndCenter = *(float*)(n + NoteEndCenter), At = i,
            };
        }
        return new Chart { Loaded = true, Records = notes, Notes = read.OrderBy(n => n.StartMs).ToArray() };
    }
}
