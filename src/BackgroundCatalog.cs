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
        var slots = Slots(baseName, difficulty, out int worn, out own);
        return worn < 0 ? null : slots[worn].Video;
    }

    /// <summary>The slot whose pictures the difficulty wears, or -1; own when it is its own.</summary>
    static Entry[] Slots(string baseName, int difficulty, out int worn, out bool own)
    {
        worn = -1;
        own = false;
        if (baseName == null || !ByBase.TryGetValue(baseName, out var slots) || difficulty < 0 || difficulty >= slots.Length)
            return null;
        for (var d = -1; d < slots.Length && worn < 0; d++) {
            var at = d < 0 ? difficulty : d;
            if (slots[at].Video != null || slots[at].Still != null)
                worn = at;
        }
        own = worn == difficulty;
        return slots;
    }

    static string _openBase;
    static int _openDifficulty;

    /// <summary>The chart whose slot the next track's background wears.</summary>
    internal static void Open(string baseName, int difficulty)
    {
        _openBase = baseName;
        _openDifficulty = difficulty;
    }

    /// <summary>
    /// The opened chart's still on the track's background slot: its own still on a clone of the
    /// game's material, or the primary slot's still on the game's frame for a slot without art.
    /// The still's material is made once and kept in its slot's entry.
    /// </summary>
    internal static void WearStill(UnityEngine.Renderer slot)
    {
        var slots = Slots(_openBase, _openDifficulty, out int worn, out bool own);
        if (worn < 0 || slots[worn].Still == null)
            return;
        var game = slot.sharedMaterial?.Pointer ?? IntPtr.Zero;
        string reason = null;
        if (slots[worn].Material == IntPtr.Zero) {
            var image = Png.Decode(slots[worn].Still, out reason);
            var texture = image == null ? IntPtr.Zero : JacketFactory.Texture(image, out reason);
            var material = texture == IntPtr.Zero ? IntPtr.Zero : JacketFactory.CloneFrom(game, out reason);
            if (material != IntPtr.Zero && JacketFactory.SetMainTexture(material, texture, out reason))
                slots[worn].Material = material;
        }
        var wearing = slots[worn].Material == IntPtr.Zero || own ? slots[worn].Material
            : BackgroundClone.Build(game, slots[worn].Material, out reason);
        if (wearing == IntPtr.Zero) {
            ModLog.Error("the background image could not be shown: " + reason);
            return;
        }
        slot.sharedMaterial = new UnityEngine.Material(wearing);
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
