/*
 * Draws the chart's sky visuals on the track every frame without making them judgeable. Update
 * takes the track pointer and the chart time, and it starts over whenever the track or the current
 * visuals change. It reads the track's field offsets once, then instantiates a band from the sky
 * area prefab under the notes container when each visual first comes into view. After that, bands
 * are shown, hidden and moved each frame. Destroy removes an entry's band and shadow. Failures are
 * noted rather than thrown.
 */
using UnityEngine;

namespace CustomSong;

internal static unsafe partial class NoInputSky
{
    /// <summary>
    /// The track the current bands belong to; any other pointer makes Update start over.
    /// </summary>
    private static nint _track;

    private static void Destroy(Entry entry)
    {
        foreach (nint made in new[] { entry.Band, entry.Shadow })
        {
            if (made == nint.Zero) continue;
            try
            {
                UnityEngine.Object.Destroy(new GameObject(made));
            }
            catch (Exception e)
            {
                NoteFailure("destroy", e);
            }
        }
    }

    /// <summary>
    /// The track's frame at chart time nowMs: each of the chart's sky visuals is drawn from the
    /// track's sky area prefab while it is on the track, never judged.
    /// </summary>
    internal static void Update(nint track, double nowMs)
    {
        // After the feature is disabled, or once the current scene generation is retired, each
        // frame costs only this check.
        if (_unavailable || _retiredGeneration == SceneDirectives.Generation) return;
        try
        {
            // The visuals are compared by reference, so a newly loaded array counts as another
            // chart even when its contents are equal.
            if (track != _track || !ReferenceEquals(_source, SceneDirectives.CurrentVisuals))
            {
                // Another chart or track: the old surfaces go first.
                DestroyAll();
                _track = track;
                _source = SceneDirectives.CurrentVisuals;
                if (_source.Length == 0)
                {
                    Retire();
                    return;
                }
            }
            // Field offsets come from the class of the first track seen and are reused for every
            // later track.
            if (!_fieldsAsked)
            {
                _fieldsAsked = true;
                _trackClass = Il2CppInterop.Runtime.IL2CPP.il2cpp_object_get_class(track);
                _notesContainer = Field(_trackClass, "_notesContainer", TrackNotesContainer);
                _prefab = Field(_trackClass, "_skyAreaPrefab", -1);
                _trackWidth = Field(_trackClass, "_trackWidth", TrackWidth);
                _baseSpeed = Field(_trackClass, "_baseSpeed", TrackBaseSpeed);
                _depthFactor = Field(_trackClass, "_depthFactor", TrackDepthFactor);
            }
            // A negative _prefab offset gives a zero prefab, which the check below turns into
            // Disable.
            nint prefab = _prefab < 0 ? nint.Zero : Memory.Ptr(track + _prefab);
            nint container = Memory.Ptr(track + _notesContainer);
            if (!Memory.LooksLikeObject(prefab) || !Memory.LooksLikeObject(container))
            {
                Disable("the track holds no sky area prefab");
                return;
            }
            float width = *(float*)(track + _trackWidth);
            float speed = *(float*)(track + _baseSpeed);
            float depth = *(float*)(track + _depthFactor);
            // A surface comes on at the far end, depth away at the chart's speed.
            double leadMs = speed > 0f && depth > 0f ? depth / speed * 1000.0 : 0.0;
            foreach (SceneDirectives.SkyVisual visual in _source)
            {
                // A visual is shown from leadMs before its start through its end, both ends
                // included.
                bool show = nowMs >= visual.Start - leadMs && nowMs <= visual.End;
                if (!_entries.TryGetValue(visual.Id, out Entry entry))
                {
                    // Bands are built only when first shown, and a failed Spawn leaves no entry,
                    // so it is tried again next frame.
                    if (!show) continue;
                    nint band = Spawn(prefab, new Transform(container), "noinput " + visual.Start + "-" + visual.End);
                    if (band == nint.Zero) continue;
                    StripGlow(band);
                    entry = new Entry { Band = band, BandTransform = new GameObject(band).transform.Pointer, Shown = true };
                    _entries[visual.Id] = entry;
                    _built++;
                }
                // SetActive is called only when visibility changes.
                if (entry.Shown != show)
                {
                    new GameObject(entry.Band).SetActive(show);
                    entry.Shown = show;
                }
                if (!show) continue;
                // Its centre runs from start to end over its span; its near edge waits at the line.
                double span = Math.Max(1, visual.End - visual.Start);
                // Example: start 1000, end 2000, now 1500 gives progress 0.5; with centres 0.25 to
                // 0.75 that makes centre 0.5, so x = 0 at any width.
                float progress = (float)Math.Clamp((nowMs - visual.Start) / span, 0.0, 1.0);
                float centre = visual.StartCenter + (visual.EndCenter - visual.StartCenter) * progress;
                float x = (centre - 0.5f) * width;
                // Before the start, z is the distance still to travel; for example, 500 ms early
                // at speed 10 gives 0.5 × 10 = 5. From the start on, z stays 0.
                float z = (float)(Math.Max(0.0, visual.Start - nowMs) / 1000.0 * speed);
                // Positions that are not finite are skipped, leaving the band where it was.
                if (Finite(x) && Finite(z)) new Transform(entry.BandTransform).localPosition = new Vector3(x, 0f, z);
            }
        }
        catch (Exception e)
        {
            NoteFailure("build", e);
        }
    }
}
