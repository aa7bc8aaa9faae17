namespace CustomSong.Auto;

/// <summary>
/// The notes' judgement times, kept to the chart's own milliseconds.
/// </summary>
internal static class Exact
{
    internal static void FloorTick(nint lnp, nint engine, double chartMs) { } // TODO(#8)
}
