using System;
using System.Collections.Generic;
using System.IO;

namespace CustomSong;

/// <summary>
/// Which background each difficulty of a replaced song wears, per image and per video.
/// </summary>
static class BackgroundCatalog
{
    static readonly Dictionary<string, Entry[]> ByBase = new(StringComparer.Ordinal);

    internal static int Count => ByBase.Count;

    internal static void Reset() => ByBase.Clear();

    /// <summary>
    /// A chart without background paths adds nothing and still counts as success. Otherwise its
    /// slots replace any earlier entry under the same base name.
    /// </summary>
    internal static bool Add(ChartInfo info, out string reason)
    {
        reason = null;
        if (info.BackgroundPaths == null)
            return true;

        // There is one slot per difficulty, 0 to 3, so BackgroundPaths must hold at least four
        // items. A null path leaves that slot with neither film nor still.
        var slots = new Entry[4];
        for (var d = 0; d < slots.Length; d++) {
            var path = info.BackgroundPaths[d];
            if (path == null)
                continue;
            if (IsVideo(path))
                slots[d].Video = path;
            else
                slots[d].Still = path;
        }
        ByBase[info.BaseName] = slots;
        return true;
    }

    /// <summary>
    /// The film a difficulty's slot wears: its own, or for a slot with no art of its own the primary
    /// (first) slot's; null when it wears none.
    /// </summary>
    internal static string Film(string baseName, int difficulty, out bool own)
    {
        own = false;
        if (baseName == null || !ByBase.TryGetValue(baseName, out var slots) || difficulty < 0 || difficulty >= slots.Length)
            return null;
        own = slots[difficulty].Video != null || slots[difficulty].Still != null;
        if (own)
            return slots[difficulty].Video;
        foreach (var slot in slots)
            if (slot.Video != null || slot.Still != null)
                return slot.Video;
        return null;
    }

    /// <summary>
    /// Only ".mp4" counts as film, compared without regard to case; every other extension is
    /// treated as a still.
    /// </summary>
    static bool IsVideo(string path) => string.Equals(Path.GetExtension(path), ".mp4", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// One slot's pictures: the film and the still. Either may be absent.
    /// </summary>
    internal struct Entry
    {
        internal IntPtr Material;
        internal string Video;
        internal string Still;
    }
}
