using System.Collections.Generic;
using CustomSong.Auto;

namespace CustomSong.Replay;

/// <summary>
/// One recorded run: a header that identifies the chart it belongs to, the
/// per-frame ticks and the judged points of each note.
/// </summary>
internal sealed class ReplayData
{
    internal int NoteCount;
    internal int FirstMs;
    internal int LastMs;
    /// <summary>
    /// XOR of every note's NoteId, so the order of the notes does not change it and two equal ids
    /// cancel out.
    /// </summary>
    internal long Checksum;
    internal int Recorded;

    internal readonly List<Tick> Ticks = new(4096);
    internal readonly Dictionary<long, Point[]> Points = new(1024);

    /// <summary>True when `chart` is the chart this header describes.</summary>
    internal bool Matches(Chart chart)
    {
        if (!chart.Loaded || chart.Notes.Length != NoteCount) return false;
        // An empty chart has no first or last note to compare, so the note count alone decides.
        if (NoteCount == 0) return true;
        if (chart.Notes[0].StartMs != FirstMs) return false;
        if (chart.Notes[NoteCount - 1].StartMs != LastMs) return false;
        long sum = 0;
        for (int i = 0; i < chart.Notes.Length; i++)
            sum ^= chart.Notes[i].NoteId;
        return sum == Checksum;
    }

    /// <summary>Index of the last tick at or before `ms`, or -1 if there is none.</summary>
    internal int TickAt(double ms)
    {
        // found stays -1 when there are no ticks or every tick is later than ms. Ticks must be in
        // ascending Ms order. With tick times 0, 16 and 33, ms 20 gives 1.
        int low = 0, high = Ticks.Count - 1, found = -1;
        while (low <= high)
        {
            int mid = (low + high) >> 1;
            if (Ticks[mid].Ms <= ms)
            {
                found = mid;
                low = mid + 1;
            }
            else
            {
                high = mid - 1;
            }
        }
        return found;
    }

    internal struct Point
    {
        internal byte Grade;
        internal byte Kind;
        internal double Delta;
        internal bool Recorded;
        internal bool Checked;
    }

    internal struct Tick
    {
        internal double Ms;
        internal byte Held;
        internal byte Edges;
        internal float Raw;
        internal float Clamped;
    }
}
