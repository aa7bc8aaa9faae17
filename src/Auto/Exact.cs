namespace CustomSong.Auto;

/// <summary>
/// The notes' judgement times, kept to the chart's own milliseconds.
/// </summary>
internal static class Exact
{
    /// <summary>
    /// After the note pass at `chartMs`: the current song's bar is floored to the whole
    /// millisecond the pass judged, so a note at that very millisecond counts as judged and
    /// one a fraction later does not.
    /// </summary>
    internal static void FloorTick(nint lnp, nint engine, double chartMs)
    {
        if (lnp == AutoSong.Current.Player)
            AutoSong.Current.Bar.Floor = Math.Floor(chartMs);
    }
}
