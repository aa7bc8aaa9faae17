/*
 * Fades a track's scenery in and out by scaling the alpha of its renderers' tint colours,
 * following trackdisplay rows from SceneDirectives. It also holds TrackMove's offset state and
 * quaternion helpers, and caches GameAssembly.dll's base address. For the fade, Update notices a
 * new track or a new directives array, puts the old tint back, builds a keyframe timeline and
 * collects renderers. On every frame after that, Evaluate finds the current alpha by binary search
 * and Apply writes it through one shared MaterialPropertyBlock, but only when the alpha has
 * changed. All state is static, and Retire records SceneDirectives.Generation so that Update does
 * nothing until the generation moves on.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;

namespace CustomSong
{
    internal static class TrackDisplay
    {
        /// <summary>
        /// Offsets added to the track's address; Memory.Ptr reads the pointer stored at each one.
        /// </summary>
        private const int TrackMasterScene = 0xD8;
        private const int TrackNotesContainer = 0x1F0;
        private const int TrackRuntimeRenderers = 0x248;
        private const int TrackSkyCursor = 0x170;
        private const int TrackSkyGhostCursor = 0x1A0;
        private const int TrackCursorExtras = 0x1A8;

        private static IntPtr _track;
        /// <summary>
        /// Created lazily by Apply; until it exists, ClearTint has nothing to undo.
        /// </summary>
        private static MaterialPropertyBlock _block;
        private static int _failures;

        /// <summary>
        /// Index i here matches index i in each Tinted's Original and Has arrays.
        /// </summary>
        private static readonly string[] TintProperties = { "_BaseColor", "_Color", "_EmissionColor" };
        private static readonly List<Tinted> _renderers = new List<Tinted>();
        private static readonly List<Keyframe> _timeline = new List<Keyframe>();
        /// <summary>
        /// Compared by reference in Update, so a newly assigned directives array counts as a new
        /// chart even if its contents are equal.
        /// </summary>
        private static SceneDirectives.Entry[] _source = Array.Empty<SceneDirectives.Entry>();
        /// <summary>
        /// -1 means not retired; any other value is the generation whose chart had no rows.
        /// </summary>
        private static int _retiredGeneration = -1;
        /// <summary>
        /// Evaluate only returns values from 0 to 1, so -1 forces the next Apply to run.
        /// </summary>
        private static float _applied = -1f;

        /// <summary>
        /// Each trackdisplay row starts a fade at its Time toward Mode/255 over Value ms, and each
        /// keyframe stores the value already reached at its own time. Example: rows (0 ms, Mode 0,
        /// Value 1000) then (500 ms, Mode 255, Value 0) give keyframes {0, 1, 0, 1000} and {500,
        /// 0.5, 1, 0}. Evaluate's binary search expects the rows in ascending Time.
        /// </summary>
        private static void BuildTimeline()
        {
            _timeline.Clear();
            _applied = -1f;
            float value = 1f;
            float target = 1f;
            int lastTime = 0;
            int lastDuration = 0;
            foreach (SceneDirectives.Entry entry in SceneDirectives.Current)
            {
                if (entry.Kind != SceneDirectives.Kind.TrackDisplay) continue;
                value = Advance(value, lastTime, entry.Time, lastDuration, target);
                target = Math.Clamp(entry.Mode / 255f, 0f, 1f);
                // A negative Value is treated as 0, which makes the change instant.
                int duration = Math.Max(0, entry.Value);
                _timeline.Add(new Keyframe { TimeMs = entry.Time, ValueAtTime = value, Target = target, DurationMs = duration });
                lastTime = entry.Time;
                lastDuration = duration;
            }
        }

        /// <summary>
        /// Upper-bound search: lo ends as the number of keyframes with TimeMs at or before nowMs.
        /// Before the first keyframe the track stays fully visible. With the keyframes above and
        /// nowMs 300, index is 0 and the result is Advance(1, 0, 300, 1000, 0) = 0.7.
        /// </summary>
        private static float Evaluate(double nowMs)
        {
            int lo = 0, hi = _timeline.Count;
            while (lo < hi)
            {
                int mid = lo + ((hi - lo) >> 1);
                if (_timeline[mid].TimeMs <= nowMs) lo = mid + 1; else hi = mid;
            }

            int index = lo - 1;
            if (index < 0) return 1f;

            Keyframe last = _timeline[index];
            return Advance(last.ValueAtTime, last.TimeMs, nowMs, last.DurationMs, last.Target);
        }

        /// <summary>
        /// Linear move from start toward target. t is clamped, so times before fromMs give start
        /// and times after the fade give target. A duration of zero or less jumps straight to
        /// target.
        /// </summary>
        private static float Advance(float start, double fromMs, double toMs, int durationMs, float target)
        {
            if (durationMs <= 0) return target;
            float t = (float)Math.Max(0.0, Math.Min(1.0, (toMs - fromMs) / durationMs));
            return start + (target - start) * t;
        }

        /// <summary>
        /// The track's frame at chart time nowMs: a new chart or track is adopted (the old tint put
        /// back first), then its alpha is applied when it changed.
        /// </summary>
        internal static void Update(IntPtr track, double nowMs)
        {
            // A chart without trackdisplay rows stays retired until the next one opens.
            if (_retiredGeneration == SceneDirectives.Generation) return;
            // Runs on a different track pointer or a different directives array.
            if (track != _track || !ReferenceEquals(_source, SceneDirectives.Current))
            {
                // Must run while _renderers still lists the old renderers, because ClearTint only
                // resets those.
                ClearTint();
                _renderers.Clear();
                _track = track;
                _source = SceneDirectives.Current;
                BuildTimeline();
                if (_timeline.Count == 0)
                {
                    // Nothing has been collected at this point, so Retire mainly records the
                    // generation.
                    Retire();
                    return;
                }
                Collect(track);
            }
            float alpha = Evaluate(nowMs);
            // Skips rewriting every renderer when the alpha is unchanged, for example long after a
            // fade has finished.
            if (alpha != _applied) Apply(alpha);
        }

        // The master scene's renderers but the notes and the cursors, and the renderers the track
        // made at run time.
        private static void Collect(IntPtr track)
        {
            // An exception stops collection partway, and Update keeps whatever was added; the
            // failure is only counted.
            try
            {
                List<IntPtr> skip = new List<IntPtr>();
                // Cursor roots are read from the track, and only those passing LooksLikeObject are
                // skipped.
                AddSkip(skip, track + TrackSkyCursor);
                AddSkip(skip, track + TrackSkyGhostCursor);
                AddSkip(skip, track + TrackCursorExtras);
                IntPtr notes = Memory.Ptr(track + TrackNotesContainer);
                IntPtr master = Memory.Ptr(track + TrackMasterScene);
                if (Memory.LooksLikeObject(master))
                {
                    // Wraps the native pointer as a Transform to reach its GameObject; passing
                    // true to GetComponentsInChildren includes inactive children.
                    GameObject scene = new Transform(master).gameObject;
                    if (scene != null)
                        foreach (MeshRenderer renderer in scene.GetComponentsInChildren<MeshRenderer>(true))
                        {
                            Transform at = renderer.transform;
                            if (Under(at, notes) || Under(at, skip)) continue;
                            Add(renderer.Pointer);
                        }
                }
                // Runtime renderers may also sit under the master scene; Add drops the duplicates.
                IntPtr runtime = Memory.Ptr(track + TrackRuntimeRenderers);
                for (int i = 0; i < NativeArray.Length(runtime); i++)
                {
                    IntPtr renderer = NativeArray.Get(runtime, i);
                    if (Memory.LooksLikeObject(renderer)) Add(renderer);
                }
            }
            catch (Exception e) { NoteFailure("collect", e); }
        }

        private static void AddSkip(List<IntPtr> skip, IntPtr address)
        {
            IntPtr ptr = Memory.Ptr(address);
            if (Memory.LooksLikeObject(ptr)) skip.Add(ptr);
        }

        /// <summary>
        /// An exception for one root is swallowed so the remaining roots are still checked.
        /// </summary>
        private static bool Under(Transform transform, List<IntPtr> roots)
        {
            if (transform == null) return false;
            foreach (IntPtr root in roots)
            {
                try { if (transform.IsChildOf(new Transform(root))) return true; } catch { }
            }
            return false;
        }

        private static bool Under(Transform transform, IntPtr root)
        {
            if (transform == null || !Memory.LooksLikeObject(root)) return false;
            try { return transform.IsChildOf(new Transform(root)); } catch { return false; }
        }

        /// <summary>
        /// Records the shared material's colours for each tint property it has. A renderer with no
        /// material, or one that throws, is not added.
        /// </summary>
        private static void Add(IntPtr renderer)
        {
            foreach (Tinted existing in _renderers) if (existing.Renderer == renderer) return;

            Tinted tinted = new Tinted { Renderer = renderer };
            try
            {
                Material material = new MeshRenderer(renderer).sharedMaterial;
                if (material == null) return;
                for (int i = 0; i < TintProperties.Length; i++)
                {
                    if (!material.HasProperty(TintProperties[i])) continue;
                    // Apply always scales these captured originals rather than the current
                    // colours, so repeated fades never compound.
                    tinted.Original[i] = material.GetColor(TintProperties[i]);
                    tinted.Has[i] = true;
                }
            }
            catch (Exception e) { NoteFailure("material", e); return; }
            _renderers.Add(tinted);
        }

        /// <summary>
        /// Writes through a property block, which overrides values for this renderer only and
        /// leaves the shared material as it is.
        /// </summary>
        private static void Apply(float alpha)
        {
            try
            {
                if (_block == null) _block = new MaterialPropertyBlock();
                // Set before the loop, so an exception partway through is not retried at the same
                // alpha.
                _applied = alpha;
                foreach (Tinted tinted in _renderers)
                {
                    if (!Memory.LooksLikeObject(tinted.Renderer)) continue;
                    MeshRenderer renderer = new MeshRenderer(tinted.Renderer);
                    if (renderer == null) continue;

                    // Cleared per renderer so properties the previous renderer had don't carry
                    // over.
                    _block.Clear();
                    for (int i = 0; i < TintProperties.Length; i++)
                    {
                        if (!tinted.Has[i]) continue;
                        Color c = tinted.Original[i];
                        // Only alpha is scaled: an original alpha of 0.8 at fade 0.5 becomes 0.4.
                        _block.SetColor(TintProperties[i], new Color(c.r, c.g, c.b, c.a * alpha));
                    }
                    renderer.SetPropertyBlock(_block);
                }
            }
            catch (Exception e) { NoteFailure("apply", e); }
        }

        /// <summary>
        /// Puts the tint back, drops all state, then marks the current generation. The mark must
        /// come last because Forget resets it to -1.
        /// </summary>
        internal static void Retire()
        {
            ClearTint();
            Forget();
            _retiredGeneration = SceneDirectives.Generation;
        }

        /// <summary>
        /// Drops the state without touching any renderer, and clears the retired mark.
        /// </summary>
        internal static void Forget()
        {
            _renderers.Clear();
            _timeline.Clear();
            _source = Array.Empty<SceneDirectives.Entry>();
            _track = IntPtr.Zero;
            _applied = -1f;
            _retiredGeneration = -1;
        }

        private static void ClearTint()
        {
            // With no block, Apply never ran, so there is nothing to reset.
            if (_block == null || _renderers.Count == 0) return;
            try
            {
                // Setting an empty block removes the overrides so the materials' own colours show
                // again.
                _block.Clear();
                foreach (Tinted tinted in _renderers)
                {
                    if (!Memory.LooksLikeObject(tinted.Renderer)) continue;
                    MeshRenderer renderer = new MeshRenderer(tinted.Renderer);
                    if (renderer != null) renderer.SetPropertyBlock(_block);
                }
            }
            catch { }
            // Forces the next Apply to write even if the alpha matches the last one.
            _applied = -1f;
        }

        private static void NoteFailure(string where, Exception e) { _failures++; }

        private sealed class Tinted
        {
            internal IntPtr Renderer;
            internal readonly Color[] Original = new Color[TintProperties.Length];
            internal readonly bool[] Has = new bool[TintProperties.Length];
        }

        private sealed class Keyframe
        {
            internal double TimeMs;
            internal float ValueAtTime;
            internal float Target;
            internal int DurationMs;
        }
    }

    internal static partial class TrackMove
    {
        private const int TrackMasterScene = 0xD8;
        private const int TrackNotesContainer = 0x1F0;
        private const float YawSign = -1f;
        private const float PitchSign = 1f;
        private const float RollSign = 1f;

        private static bool _captured;
        private static IntPtr _track;
        private static V3 _baseMasterPos;
        private static V3 _baseNotesPos;
        private static V3 _pivot;
        /// <summary>
        /// Together with _offsetRot, this is the displacement Offset applies. Discard resets both
        /// to zero and identity, which means no movement.
        /// </summary>
        private static V3 _offsetPos;
        private static bool _applied;
        private static int _cursor;
        private static bool _animating;
        private static double _animStart;
        private static double _animDuration;
        private static int _animEase;
        private static V3 _animFromPos;
        private static V3 _animToPos;
        private static int _failures;
        private static int _retiredGeneration = -1;
        private static Qt _baseMasterRot = Qt.Identity;
        private static Qt _baseNotesRot = Qt.Identity;
        private static Qt _offsetRot = Qt.Identity;
        private static Qt _animFromRot = Qt.Identity;
        private static Qt _animToRot = Qt.Identity;
        private static SceneDirectives.Entry[] _source = Array.Empty<SceneDirectives.Entry>();

        /// <summary>
        /// False for an empty _source, which is the state after Forget.
        /// </summary>
        private static bool HasRows
        {
            get
            {
                foreach (SceneDirectives.Entry entry in _source)
                    if (entry.Kind == SceneDirectives.Kind.TrackMove) return true;
                return false;
            }
        }

        // Rotation is applied about the pivot, then the position offset is added.
        private static V3 Offset(V3 basePos)
        {
            // Example: pivot (1,0,0), base (2,0,0), a 90° turn about Y and zero _offsetPos give a
            // rotated vector of (0,0,-1) and a result of (1,0,-1).
            V3 rotated = Rotate(Subtract(basePos, _pivot), _offsetRot);
            return new V3
            {
                X = _pivot.X + rotated.X + _offsetPos.X,
                Y = _pivot.Y + rotated.Y + _offsetPos.Y,
                Z = _pivot.Z + rotated.Z + _offsetPos.Z,
            };
        }

        /// <summary>
        /// Calls Restore, then Forget, then marks the generation; the mark comes last because
        /// Forget resets it to -1.
        /// </summary>
        internal static void Retire()
        {
            Restore();
            Forget();
            _retiredGeneration = SceneDirectives.Generation;
        }

        internal static void Forget()
        {
            Discard();
            _source = Array.Empty<SceneDirectives.Entry>();
            _retiredGeneration = -1;
        }

        /// <summary>
        /// Returns to the unmoved state but keeps _source and the retired mark.
        /// </summary>
        private static void Discard()
        {
            _captured = false;
            _applied = false;
            _animating = false;
            _track = IntPtr.Zero;
            _cursor = 0;
            _offsetPos = default(V3);
            _offsetRot = Qt.Identity;
        }

        private static bool Nearly(float value) { return Math.Abs(value) < 1e-6f; }

        private static V3 Read(Vector3 v) { return new V3 { X = v.x, Y = v.y, Z = v.z }; }
        private static Qt Read(Quaternion q) { return new Qt { X = q.x, Y = q.y, Z = q.z, W = q.w }; }

        /// <summary>
        /// Sets world position and rotation in one call.
        /// </summary>
        private static void Write(Transform transform, V3 position, Qt rotation)
        {
            transform.SetPositionAndRotation(
                new Vector3(position.X, position.Y, position.Z),
                new Quaternion(rotation.X, rotation.Y, rotation.Z, rotation.W));
        }

        private static V3 Subtract(V3 a, V3 b) { return new V3 { X = a.X - b.X, Y = a.Y - b.Y, Z = a.Z - b.Z }; }
        private static V3 Lerp(V3 a, V3 b, float t) { return new V3 { X = a.X + (b.X - a.X) * t, Y = a.Y + (b.Y - a.Y) * t, Z = a.Z + (b.Z - a.Z) * t }; }

        /// <summary>
        /// Computes q·v·q* with the conjugate written as negated x, y, z. This rotates v correctly
        /// only when q has unit length.
        /// </summary>
        private static V3 Rotate(V3 v, Qt q)
        {
            float x = q.X, y = q.Y, z = q.Z, w = q.W;
            float tx = w * v.X + y * v.Z - z * v.Y;
            float ty = w * v.Y + z * v.X - x * v.Z;
            float tz = w * v.Z + x * v.Y - y * v.X;
            float cw = -x * v.X - y * v.Y - z * v.Z;
            return new V3
            {
                X = tx * w + cw * -x + ty * -z - tz * -y,
                Y = ty * w + cw * -y + tz * -x - tx * -z,
                Z = tz * w + cw * -z + tx * -y - ty * -x,
            };
        }

        /// <summary>
        /// Hamilton product; a vector rotated by the result is turned by b first, then by a.
        /// </summary>
        private static Qt Multiply(Qt a, Qt b)
        {
            return new Qt
            {
                X = a.W * b.X + a.X * b.W + a.Y * b.Z - a.Z * b.Y,
                Y = a.W * b.Y - a.X * b.Z + a.Y * b.W + a.Z * b.X,
                Z = a.W * b.Z + a.X * b.Y - a.Y * b.X + a.Z * b.W,
                W = a.W * b.W - a.X * b.X - a.Y * b.Y - a.Z * b.Z,
            };
        }

        /// <summary>
        /// Converts degrees to a half angle in radians; the axis must be unit length. For example,
        /// 180° about Y gives roughly (0, 1, 0, 0).
        /// </summary>
        private static Qt Axis(float ax, float ay, float az, float degrees)
        {
            float half = degrees * 0.5f * 0.017453292f;
            float sine = (float)Math.Sin(half);
            return new Qt { X = ax * sine, Y = ay * sine, Z = az * sine, W = (float)Math.Cos(half) };
        }

        // Unity angle order via axis-angle only (no Euler accessor on Quaternion): Y, then X, then Z.
        private static Qt Euler(float xDeg, float yDeg, float zDeg)
        {
            Qt qy = Axis(0f, 1f, 0f, yDeg);
            Qt qx = Axis(1f, 0f, 0f, xDeg);
            Qt qz = Axis(0f, 0f, 1f, zDeg);
            return Multiply(Multiply(qy, qx), qz);
        }

        // Shortest-path normalized lerp.
        private static Qt Nlerp(Qt a, Qt b, float t)
        {
            // A negative dot product flips b so the blend takes the shorter arc; t 0 returns a,
            // and t 1 returns b or its negation, the same rotation.
            float sign = a.X * b.X + a.Y * b.Y + a.Z * b.Z + a.W * b.W < 0f ? -1f : 1f;
            Qt r = new Qt
            {
                X = a.X + (b.X * sign - a.X) * t,
                Y = a.Y + (b.Y * sign - a.Y) * t,
                Z = a.Z + (b.Z * sign - a.Z) * t,
                W = a.W + (b.W * sign - a.W) * t,
            };
            float n = (float)Math.Sqrt(r.X * r.X + r.Y * r.Y + r.Z * r.Z + r.W * r.W);
            // A near-zero length is left as it is instead of being divided by.
            if (n > 1e-6f) { r.X /= n; r.Y /= n; r.Z /= n; r.W /= n; }
            return r;
        }

        private static void NoteFailure(string where, Exception e) { _failures++; }

        private struct V3 { internal float X, Y, Z; }

        private struct Qt
        {
            internal float X, Y, Z, W;
            /// <summary>
            /// No rotation: zero vector part and W of 1.
            /// </summary>
            internal static Qt Identity { get { return new Qt { W = 1f }; } }
        }
    }

    // GameAssembly.dll's image base, cached.
    internal static class GameAssembly
    {
        private const string Module = "GameAssembly.dll";
        private static IntPtr _base;

        [DllImport("kernel32.dll", EntryPoint = "GetModuleHandleW", CharSet = CharSet.Unicode)]
        private static extern IntPtr GetModuleHandleW(string moduleName);

        /// <summary>
        /// GetModuleHandleW returns the module's load address as its handle, or zero if the module
        /// isn't loaded. Because zero isn't treated as cached, the next read tries again.
        /// </summary>
        internal static IntPtr Base
        {
            get
            {
                if (_base == IntPtr.Zero) _base = GetModuleHandleW(Module);
                return _base;
            }
        }
    }
}
