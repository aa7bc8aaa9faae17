/*
 * Hooks Track's Update and OnDestroy with Harmony postfixes and keeps per-group timelines of
 * colour and hide directives taken from SceneDirectives. Sync rebuilds the two timelines whenever
 * the directive array changes, and the lookups then answer with the latest entry at or before a
 * given time. ColorFor hands out tinted clones of a source object, cached by source, colour and
 * glow flag, so each combination is instantiated once. Reset clears these caches and makes the
 * other scene subsystems forget theirs, ready for the next session.
 */
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace CustomSong;

/// <summary>
/// Drives the controls the inspected NoInput chart pair uses.
/// </summary>
internal static partial class SceneControl
{
    // ifapp.Game.Scenes.Game.QuadMeshRenderer:
    //   _meshRenderer  +0x30   _colorDetails +0x38   _noteId +0x50
    private const int AreaRenderer = 0x30;
    private const int AreaColorDetails = 0x38;
    private const int AreaNoteId = 0x50;
    private const int MainDefault = 0x18;
    private const int ColorStride = 16;
    /// <summary>
    /// With a 16-byte stride and a base of 0x18, these come to 104 and 120.
    /// </summary>
    private const int EdgeCenterRed = ColorStride * 5 + MainDefault;
    private const int EdgeGlowRed = ColorStride * 6 + MainDefault;

    // Track, +712/+720: the two note pools.
    private const int TrackPoolA = 712;
    private const int TrackPoolB = 720;

    // ifapp.Game.Scenes.Game.Track	_engine	at 2096
    // ifapp.Game.System.M3GMusicEngine	_chartTime	at 208
    private const int TrackEngine = 2096;
    private const int EngineChartTime = 208;

    private const int TimingGroupMask = 0x1FFFFFFF;

    private static int _failures;
    private static int _swaps;
    private static bool _probed;
    private static bool _asked;

    // The display's objects, resolved once the run of a play is known and reused until it
    // dies.
    private sealed class Layout
    {
        internal bool Ready;
        /// <summary>
        /// A value of -1 marks an offset that has not been resolved yet.
        /// </summary>
        internal int Active = -1, Spare = -1, Entries = -1, Key = -1, Value = -1, Item4 = -1;
    }

    /// <summary>
    /// Keyed by the pool object's pointer.
    /// </summary>
    private static readonly Dictionary<nint, Layout> _layouts = [];

    private struct Applied
    {
        internal nint Original;
        internal uint Rgba;
        internal bool EdgeGlow;
        internal bool Tinted;
        internal bool Hidden;
    }

    private static readonly Dictionary<nint, Applied> _applied = [];
    private static int _retiredGeneration = -1;

    private static readonly Dictionary<(nint, uint, bool), nint> _clones = [];

    internal static void Install()
    {
        // The patches are applied once; only Uninstall clears the guard.
        if (_asked) return;
        _asked = true;
        HarmonyHooks.Patch(HarmonyHooks.Target("Track", "Update", "ifapp.Game.Scenes.Game"), null,
            HarmonyHooks.Handler(typeof(SceneControl), "UpdatePostfix"), null);
        HarmonyHooks.Patch(HarmonyHooks.Target("Track", "OnDestroy", "ifapp.Game.Scenes.Game"), null,
            HarmonyHooks.Handler(typeof(SceneControl), "DestroyPostfix"), null);
    }

    internal static void Uninstall()
    {
        _asked = false;
        Reset();
    }

    private static void DestroyPostfix(Il2CppObjectBase __instance)
    {
        // When neither directives nor group speeds are loaded, the state is left alone.
        if (!SceneDirectives.Any && !GroupSpeed.Any) return;
        Reset();
    }

    private static void ApplyPool(nint pool, double now)
    {
        if (!Memory.LooksLikeObject(pool)) return;
        Layout? l = LayoutOf(pool);
        if (l is null) return;
        ApplyDictionary(pool, l, l.Active, now);
        // The pool's active and spare dictionaries both get the same treatment for the same time.
        ApplyDictionary(pool, l, l.Spare, now);
    }

    private static int Field(nint klass, string name)
    {
        if (klass == nint.Zero) return -1;
        nint f = IL2CPP.il2cpp_class_get_field_from_name(klass, name);
        if (f == nint.Zero) return -1;
        int off = (int)IL2CPP.il2cpp_field_get_offset(f);
        // The same 16-byte header correction as for a boxed value type.
        if (IL2CPP.il2cpp_class_is_valuetype(klass)) off -= 0x10;
        return off;
    }

    private static readonly Dictionary<long, List<SceneDirectives.Entry>> _colors = [];
    private static readonly Dictionary<long, List<SceneDirectives.Entry>> _hidden = [];
    private static SceneDirectives.Entry[] _source = System.Array.Empty<SceneDirectives.Entry>();

    private static bool TryColor(long group, double now, out uint rgba, out bool edgeGlow)
    {
        rgba = 0;
        edgeGlow = true;
        // Assumes each group's list is in time order, which the early break needs: the last entry
        // not later than the given time wins. With red at 1000 and blue at 3000, a time of 2000
        // gives red, and a time of 500 gives false.
        if (!_colors.TryGetValue(group, out List<SceneDirectives.Entry>? list)) return false;

        bool found = false;
        foreach (SceneDirectives.Entry entry in list)
        {
            if (entry.Time > now) break;
            rgba = entry.Rgba;
            edgeGlow = entry.EdgeGlow;
            found = true;
        }
        return found;
    }

    private static bool TryHidden(int group, double now, out bool hidden)
    {
        hidden = false;
        if (!_hidden.TryGetValue(group, out List<SceneDirectives.Entry>? list)) return false;

        bool found = false;
        foreach (SceneDirectives.Entry entry in list)
        {
            if (entry.Time > now) break;
            // Any nonzero value hides the group; a later zero entry shows it again.
            hidden = entry.Value != 0;
            found = true;
        }
        return found;
    }

    internal static bool HiddenNow(int timingGroup, double now)
    {
        // Returns false both when the group has no hide entry yet and when its latest entry shows
        // it.
        return TryHidden(timingGroup, now, out bool hidden) && hidden;
    }

    /// <summary>
    /// The colour a separate group's `setcolor` paints its notes, or zero when none set one.
    /// </summary>
    internal static nint ColorFor(long group, double now, nint source)
    {
        if (!TryColor(group, now, out uint rgba, out bool edgeGlow)) return nint.Zero;
        if (!Memory.LooksLikeObject(source)) return nint.Zero;
        return Clone(source, rgba, edgeGlow);
    }

    private static nint Clone(nint source, uint rgba, bool edgeGlow)
    {
        (nint, uint, bool) key = (source, rgba, edgeGlow);
        // A cached clone is reused only while it still looks like a live object; otherwise a fresh
        // clone replaces it under the same key.
        if (_clones.TryGetValue(key, out nint cached) && Memory.LooksLikeObject(cached))
        {
            return cached;
        }
        try
        {
            var o = UnityEngine.Object.Instantiate(new UnityEngine.Object(source));
            if (o == null) return nint.Zero;
            nint clone = o.Pointer;
            if (!Memory.LooksLikeObject(clone)) return nint.Zero;
            Tint(source, clone, rgba, edgeGlow);
            _clones[key] = clone;
            return clone;
        }
        catch (Exception e)
        {
            NoteFailure("colour clone", e);
            return nint.Zero;
        }
    }

    /// <summary>Picks up sets made after the first play.</summary>
    private static void Sync()
    {
        // The arrays are compared by reference, so only a new directive array triggers a rebuild.
        if (_source == SceneDirectives.Current)
        {
            return;
        }
        _source = SceneDirectives.Current;
        _colors.Clear();
        _hidden.Clear();
        // The setter latches by group; the applier reads media time.
        foreach (SceneDirectives.Entry entry in _source)
        {
            Dictionary<long, List<SceneDirectives.Entry>> dest;
            if (entry.Kind == SceneDirectives.Kind.SetColor)
            {
                dest = _colors;
            }
            else if (entry.Kind == SceneDirectives.Kind.HideGroup)
            {
                dest = _hidden;
            }
            else
            {
                // Other directive kinds are not kept here.
                continue;
            }
            if (!dest.TryGetValue(entry.Group, out List<SceneDirectives.Entry>? list))
            {
                dest[entry.Group] = list = [];
            }
            list.Add(entry);
        }
    }

    /// <summary>Retires everything adopted; for the next game session.</summary>
    internal static void Reset()
    {
        _retiredGeneration = -1;
        // Besides its own caches, Reset also clears the sky, track display, overlay, track
        // movement, audio offset and group speed state, so one call covers all of them.
        Forget();
        NoInputSky.Forget();
        TrackDisplay.Forget();
        OverlayText.Clear();
        TrackMove.Forget();
        AudioOffset.Forget();
        GroupSpeed.Forget();
    }

    private static void Forget()
    {
        _applied.Clear();
        _clones.Clear();
        _layouts.Clear();
        _colors.Clear();
        _hidden.Clear();
        _probed = false;
        _source = System.Array.Empty<SceneDirectives.Entry>();
    }

    private static void NoteFailure(string where, Exception e)
    {
        _failures++;
    }
}
