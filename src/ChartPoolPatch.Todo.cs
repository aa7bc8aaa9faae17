namespace CustomSong;

internal static partial class ChartPoolPatch
{
    /// <summary>Lifts the pool charges around the match at `split`; false when nothing was written.</summary>
    private static unsafe bool Rewrite(byte* start, byte* split) => default; // TODO(#12)
}
