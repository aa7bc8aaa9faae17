using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace CustomSong;

internal static unsafe partial class SceneControl
{
    /// <summary>
    /// After the track's own frame: each effect runs at the chart time its engine holds.
    /// </summary>
    private static void UpdatePostfix(Il2CppObjectBase __instance)
    {
        if (!SceneDirectives.Any) return;
        try
        {
            nint track = __instance.Pointer;
            nint engine = Memory.Ptr(track + TrackEngine);
            if (!Memory.LooksLikeObject(engine)) return;
            // The engine keeps chart time in seconds.
            double now = *(double*)(engine + EngineChartTime) * 1000.0;
            // Another chart's colours and hides come off the notes before its entries go.
            if (_source != SceneDirectives.Current) PutBack();
            Sync();
            if (_colors.Count > 0 || _hidden.Count > 0)
            {
                ApplyPool(Memory.Ptr(track + TrackPoolA), now);
                ApplyPool(Memory.Ptr(track + TrackPoolB), now);
            }
            TrackDisplay.Update(track, now);
            TrackMove.Update(track, now);
            NoInputSky.Update(track, now);
            OverlayText.Tick(now);
        }
        catch (Exception e)
        {
            NoteFailure("update", e);
        }
    }

    /// <summary>
    /// The pool's active and spare dictionaries and their entries' value, by name; null
    /// while the pool has no entries to learn the entry from.
    /// </summary>
    private static Layout LayoutOf(nint pool)
    {
        if (_layouts.TryGetValue(pool, out Layout? known)) return known.Ready ? known : null!;
        nint klass = IL2CPP.il2cpp_object_get_class(pool);
        var l = new Layout { Active = Field(klass, "_active"), Spare = Field(klass, "_spare") };
        nint dictionary = l.Active < 0 ? nint.Zero : Memory.Ptr(pool + l.Active);
        if (Memory.LooksLikeObject(dictionary))
        {
            l.Entries = Field(IL2CPP.il2cpp_object_get_class(dictionary), "_entries");
            nint entries = l.Entries < 0 ? nint.Zero : Memory.Ptr(dictionary + l.Entries);
            if (Memory.LooksLikeObject(entries))
            {
                nint entry = IL2CPP.il2cpp_class_get_element_class(IL2CPP.il2cpp_object_get_class(entries));
                l.Value = Field(entry, "value");
            }
        }
        l.Ready = l.Active >= 0 && l.Spare >= 0 && l.Entries >= 0 && l.Value >= 0;
        _probed = true;
        if (!l.Ready) return null;
        _layouts[pool] = l;
        return l;
    }

    /// <summary>
    /// Every note visual in one of the pool's dictionaries takes its group's colour and hide.
    /// </summary>
    private static void ApplyDictionary(nint pool, Layout layout, int field, double now)
    {
        nint dictionary = Memory.Ptr(pool + field);
        if (!Memory.LooksLikeObject(dictionary)) return;
        nint entries = Memory.Ptr(dictionary + layout.Entries);
        if (!Memory.LooksLikeObject(entries)) return;
        int stride = IL2CPP.il2cpp_array_element_size(IL2CPP.il2cpp_object_get_class(entries));
        for (int i = 0; i < NativeArray.Length(entries); i++)
        {
            // A free entry holds no value.
            nint visual = Memory.Ptr(NativeArray.At(entries, i, stride) + layout.Value);
            if (!Memory.LooksLikeObject(visual)) continue;
            try
            {
                Apply(visual, now);
            }
            catch (Exception e)
            {
                NoteFailure("note visual", e);
            }
        }
    }

    private static void Apply(nint visual, double now)
    {
        nint details = Memory.Ptr(visual + AreaColorDetails);
        // The pool hands a visual new colours when it reuses it: those are the new originals.
        if (!_applied.TryGetValue(visual, out Applied a) || (details != a.Original && !_clones.ContainsValue(details)))
        {
            a = new Applied { Original = details };
        }
        int group = SceneDirectives.TimingGroupOf(*(long*)(visual + AreaNoteId)) & TimingGroupMask;
        nint clone = ColorFor(group, now, a.Original);
        nint wanted = clone != nint.Zero ? clone : a.Original;
        if (details != wanted)
        {
            *(nint*)(visual + AreaColorDetails) = wanted;
            _swaps++;
        }
        a.Tinted = clone != nint.Zero;
        if (a.Tinted) TryColor(group, now, out a.Rgba, out a.EdgeGlow);
        bool hidden = HiddenNow(group, now);
        nint renderer = Memory.Ptr(visual + AreaRenderer);
        if (Memory.LooksLikeObject(renderer) && (hidden || a.Hidden))
        {
            new MeshRenderer(renderer).enabled = !hidden;
        }
        a.Hidden = hidden;
        _applied[visual] = a;
    }

    /// <summary>Each visual still alive gets its own colours back and draws again.</summary>
    private static void PutBack()
    {
        foreach (KeyValuePair<nint, Applied> kv in _applied)
        {
            if (!Memory.LooksLikeObject(kv.Key)) continue;
            if (kv.Value.Tinted) *(nint*)(kv.Key + AreaColorDetails) = kv.Value.Original;
            nint renderer = Memory.Ptr(kv.Key + AreaRenderer);
            if (kv.Value.Hidden && Memory.LooksLikeObject(renderer)) new MeshRenderer(renderer).enabled = true;
        }
        _applied.Clear();
    }

    /// <summary>
    /// The clone's main and edge centre colours become rgba, and its edge glow too when asked;
    /// each keeps the source's alpha scaled by rgba's.
    /// </summary>
    private static void Tint(nint source, nint clone, uint rgba, bool edgeGlow)
    {
        float r = (rgba >> 24 & 0xFF) / 255f, g = (rgba >> 16 & 0xFF) / 255f, b = (rgba >> 8 & 0xFF) / 255f;
        float alpha = (rgba & 0xFF) / 255f;
        foreach (int at in edgeGlow ? new[] { MainDefault, EdgeCenterRed, EdgeGlowRed } : new[] { MainDefault, EdgeCenterRed })
        {
            float* c = (float*)(clone + at);
            c[0] = r;
            c[1] = g;
            c[2] = b;
            c[3] = ((float*)(source + at))[3] * alpha;
        }
    }
}
