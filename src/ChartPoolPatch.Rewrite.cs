namespace CustomSong;

internal static partial class ChartPoolPatch
{
    /// The size routines charge 12 or 56 bytes a record through a 32-bit size, so this is the most
    /// records either can charge: every ceiling goes there, and the allocator, not a record count,
    /// is what runs out first.
    private const int Lifted = int.MaxValue / 56;

    /// <summary>Lifts the pool charges around the match at `split`; false when nothing was written.</summary>
    internal static unsafe bool Rewrite(byte* start, byte* split)
    {
        // The pools' own charges sit within BackScan before and ForwardScan after the points
        // ceiling, never before the section's start.
        byte* from = split - BackScan < start ? start : split - BackScan;
        uint length = (uint)(split + ForwardScan - from);
        byte* notes = Find(from, length, NoteRoom);
        byte* events = Find(from, length, EventRoom);
        byte* ticks = Find(from, length, TickRoom);
        if (notes == null || events == null || ticks == null)
        {
            return false;
        }
        // The immediate follows the one opcode byte.
        return Swap((nint)(split + 1), Lifted) & Swap((nint)(notes + 1), Lifted)
            & Swap((nint)(events + 1), Lifted) & Swap((nint)(ticks + 1), Lifted);
    }
}
