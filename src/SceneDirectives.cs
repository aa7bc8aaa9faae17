using System;
using System.Collections.Generic;

namespace CustomSong;

/// <summary>
/// The in-game effects, lane visuals and captions of each song, stored per
/// song seed and made current when that song is opened.
/// </summary>
internal static class SceneDirectives
{
    /// <summary>
    /// Rises on every Activate, even when the same seed is activated again.
    /// </summary>
    internal static int Generation;

    /// <summary>Stores the timelines for the song at `seed`, earliest first; no
    /// entries removes that song's timelines and groups.</summary>
    internal static void Publish(string seed, List<Entry>? entries, Dictionary<long, int>? groups,
                                 Dictionary<long, long>? skyGroups, List<SkyVisual>? visuals,
                                 List<Text>? texts)
    {
        // A null or empty seed is ignored and nothing is stored or removed.
        if (string.IsNullOrEmpty(seed)) return;

        // Groups are kept only together with entries. With no entries the groups passed in are
        // dropped as well.
        if (entries == null || entries.Count == 0)
        {
            BySeed.Remove(seed);
            GroupsBySeed.Remove(seed);
            SkyBySeed.Remove(seed);
        }
        else
        {
            // Sorts the caller's list in place, stably: of entries with equal Time the later one
            // stays later, and wins.
            var sorted = entries.OrderBy(e => e.Time).ToList();
            entries.Clear();
            entries.AddRange(sorted);
            // The array is a snapshot, but the group dictionaries below are stored by reference,
            // so later changes to them still show.
            BySeed[seed] = entries.ToArray();
            GroupsBySeed[seed] = groups ?? new Dictionary<long, int>();
            SkyBySeed[seed] = skyGroups ?? new Dictionary<long, long>();
        }

        // Visuals are kept whether or not there are entries, and are not sorted.
        if (visuals == null || visuals.Count == 0) VisualsBySeed.Remove(seed);
        else VisualsBySeed[seed] = visuals.ToArray();

        if (texts == null || texts.Count == 0) TextsBySeed.Remove(seed);
        else
        {
            texts.Sort((a, b) => a.Start.CompareTo(b.Start));
            TextsBySeed[seed] = texts.ToArray();
        }
    }

    /// <summary>Makes the stored timelines of the song at `seed` current.</summary>
    internal static void Activate(string seed)
    {
        Generation++;
        Entry[]? entries = Array.Empty<Entry>();
        // On a miss TryGetValue sets `entries` to null, which is why the next line falls back
        // again.
        var any = seed != null && BySeed.TryGetValue(seed, out entries);
        Current = entries ?? Array.Empty<Entry>();
        // Groups are read only when entries were found, matching how Publish stores them.
        CurrentGroups = any && GroupsBySeed.TryGetValue(seed!, out var groups) && groups != null
            ? groups : new Dictionary<long, int>();
        CurrentSkyGroups = any && SkyBySeed.TryGetValue(seed!, out var skyGroups) && skyGroups != null
            ? skyGroups : new Dictionary<long, long>();
        CurrentVisuals = seed != null && VisualsBySeed.TryGetValue(seed, out var visuals) && visuals != null
            ? visuals : Array.Empty<SkyVisual>();
        CurrentTexts = seed != null && TextsBySeed.TryGetValue(seed, out var captions) && captions != null
            ? captions : Array.Empty<Text>();
    }

    /// <summary>Merges caption rows into the active song's captions, kept
    /// sorted by start time.</summary>
    internal static void AddTexts(List<Text>? rows)
    {
        // Changes only the current captions. The stored per-seed captions are untouched, so the
        // next Activate drops these rows.
        if (rows == null || rows.Count == 0) return;
        var merged = new List<Text>(CurrentTexts.Length + rows.Count);
        merged.AddRange(CurrentTexts);
        merged.AddRange(rows);
        merged.Sort((a, b) => a.Start.CompareTo(b.Start));
        CurrentTexts = merged.ToArray();
    }

    /// <summary>The timing group of the note, or 0.</summary>
    internal static int TimingGroupOf(long noteId) =>
        CurrentGroups.TryGetValue(noteId, out var group) ? group : 0;

    internal static long SkyGroupOf(long noteId) =>
        CurrentSkyGroups.TryGetValue(noteId, out var group) ? group : 0;

    /// <summary>
    /// Leaves the per-seed stores and Generation as they are, so Activate can restore the song.
    /// </summary>
    internal static void Clear()
    {
        Current = Array.Empty<Entry>();
        CurrentVisuals = Array.Empty<SkyVisual>();
        CurrentTexts = Array.Empty<Text>();
        CurrentGroups = new Dictionary<long, int>();
        CurrentSkyGroups = new Dictionary<long, long>();
    }

    /// <summary>True while the active song carries anything this mod applies.</summary>
    internal static bool Any => (Current?.Length ?? 0) > 0 ||
                                (CurrentVisuals?.Length ?? 0) > 0 ||
                                (CurrentTexts?.Length ?? 0) > 0;

    private static readonly Dictionary<string, Entry[]> BySeed = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, SkyVisual[]> VisualsBySeed = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, Text[]> TextsBySeed = new(StringComparer.Ordinal);
    internal static Entry[] Current = Array.Empty<Entry>();
    internal static SkyVisual[] CurrentVisuals = Array.Empty<SkyVisual>();
    internal static Text[] CurrentTexts = Array.Empty<Text>();
    internal static Dictionary<long, int> CurrentGroups = new();

    internal static Dictionary<long, long> CurrentSkyGroups = new();
    private static readonly Dictionary<string, Dictionary<long, int>> GroupsBySeed = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, Dictionary<long, long>> SkyBySeed = new(StringComparer.Ordinal);

    internal enum Kind
    {
        SetColor, HideGroup, TrackDisplay, TrackMove, ShowText, AudioOffset, GroupSpeed
    }

    /// <summary>
    /// A lane visual over its own chart-time span, with its start and end
    /// placement, easing and the bounds of its neighbours.
    /// </summary>
    internal struct SkyVisual
    {
        internal long Id, Group;
        internal int TimingGroup, Start, End;
        internal float StartCenter, EndCenter, StartWidth, EndWidth;
        internal int LeftEase, RightEase;
        internal bool NoClip;
        internal float PrevLo, PrevHi, NextLo, NextHi;
        internal bool IsFirst, IsLast, IsSkyNote;
    }

    /// <summary>
    /// A caption over its own chart-time span, with its placement, motion,
    /// fades, colors and shadow offset.
    /// </summary>
    internal struct Text
    {
        internal string Value;
        internal int Start, End;
        internal float Size;
        internal int Side;
        internal float X, Y, Amp, Hz, Spacing, FadeIn, FadeOut;
        internal uint Fill, Shadow;
        internal float ShadowPx;
    }

    internal struct Entry
    {
        internal Kind Kind;
        internal int Time;
        internal long Group;
        internal int Value, Size, Duration;
        internal uint Rgba;
        internal bool EdgeGlow;
        internal int Mode;
        internal float X, Y, Z, Xoz, Yoz, Xoy;
    }
}
