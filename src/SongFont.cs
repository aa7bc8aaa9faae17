namespace CustomSong;

/// <summary>
/// The glyphs the custom songs' text needs that the game's font lacks.
/// </summary>
internal static class SongFont
{
    /// <summary>True when any pack needs glyphs the game's font lacks.</summary>
    internal static bool Detect(List<ChartPack> packs) => default; // TODO(#12)
}
