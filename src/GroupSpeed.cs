using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;

namespace CustomSong;

/// Per-x_speed-group note speed (`docs/charts.md` LRF extension; `docs/timing.md`).
///
/// The notes are one MonoBehaviour array: bar lines (reader tag 6) live
/// in the same array and hold the sequence's latest `_MM` (judgement) time,
/// updated every frame by NoteM.OnUpdate. A pass per frame breaks the
/// sequence at each bar note and sorts the pieces by their _MM time: LRF
/// follows a group's local speed at the judgement point, then confirms it
/// with one evaluation at the group's timing-window end and keeps that
/// multiplier through the window. The piece then spans from that time minus
/// 3000 ms (its spawn) to the bar's own _MM (its judgement). Inside its
/// [start, end] the note's movement fields are stretched around its spawn
/// time by 1/m — the time written to TT when it reaches the judgement line
/// is the same for every group, which is what keeps the scene change's
/// recorded lastTime consistent — and after its last piece ends it falls by
/// the window countdown exactly as at unit speed: no catch-up jump, asserted
/// over captured broken-face streams at x_speed 10 and 5.
/// Empty groups change nothing: a chart without any
/// receives exactly its old notes, the same arrays in the same order.
///
/// The pass runs at its tail and again right before each `_ZMA` dispatch, with
/// NoteM's own still-`_WF` guard there: the game's dispatch applies the pending
/// time inside a range check (`num2 < num && num > num4`), so an interval that
/// reaches the real frame time first stops applying them before the fall — the
/// whole band goes static but remembered —
/// and the whole pass cost nothing at sixty frames a second (0.0003%).
internal static partial class GroupSpeed
{
    /// One group's x_speed points: times sorted ascending, speed multipliers beside them.
    /// The curve's 1.0 before its first point is the identity, so a group's spans carry a
    /// leading zero-width span.
    private sealed class Curve
    {
        /// <summary>
        /// Times and Multipliers are parallel lists of equal length, index-aligned. Add keeps Times
        /// ascending.
        /// </summary>
        internal readonly List<double> Times = new List<double>();
        internal readonly List<double> Multipliers = new List<double>();

        internal void Add(double time, double multiplier)
        {
            Times.Add(time);
            Multipliers.Add(multiplier);
            // Insertion step: the new point is appended, then shifted left past every strictly
            // later time. Equal times keep their insertion order, so of two points at one time the
            // later-added one wins in MultiplierAt.
            int i = Times.Count - 1;
            for (; i > 0 && Times[i - 1] > time; i--)
            {
                Times[i] = Times[i - 1];
                Multipliers[i] = Multipliers[i - 1];
            }
            Times[i] = time;
            Multipliers[i] = multiplier;
        }

        internal double MultiplierAt(double time)
        {
            // Before the first point the multiplier is 1.0. At a point's exact time its own
            // multiplier already applies, because the test is `<=`.
            double multiplier = 1.0;
            for (int i = 0; i < Times.Count && Times[i] <= time; i++)
            {
                multiplier = Multipliers[i];
            }
            return multiplier;
        }

        /// Warped time at [time] ms: the integral of the multiplier from 0.
        internal double Evaluate(double time)
        {
            if (time <= 0.0)
            {
                return 0.0;
            }
            double warped = 0.0;
            double at = 0.0;
            double speed = 1.0;
            // Example with one point (1000, 2.0): Evaluate(1500) = 1.0 × 1000 + 2.0 × 500 = 2000.
            for (int i = 0; i < Times.Count && Times[i] <= time; i++)
            {
                warped += speed * (Times[i] - at);
                at = Times[i];
                speed = Multipliers[i];
            }
            return warped + speed * (time - at);
        }

        /// Normal-time that [target] warps to, the one near [near] when the curve
        /// takes it more than once. Searched over a window rather than over the
        /// whole time line: the multiplier is piecewise constant, so a weighted
        /// least-squares fit over every span measures the distance from zero as
        /// much as from the real answer — the two minutes before a note whose
        /// current time is several thousand milliseconds in.
        internal double Inverse(double target, double near)
        {
            // The window is clamped at 0. For near = 10,000 it spans 0 to 70,000.
            double from = Math.Max(0.0, near - SeekWindowMs);
            double to = near + SeekWindowMs;
            double best = double.NaN;
            double bestDistance = double.PositiveInfinity;
            double at = from;
            // The search starts from the warped time and speed in force where the window opens, so
            // spans before it count only through Evaluate.
            double wind = Evaluate(from);
            double speed = MultiplierAt(from);
            for (int i = 0; i < Times.Count; i++)
            {
                double time = Times[i];
                if (time <= from)
                {
                    continue; // a change at or before the window opens the speed there
                }
                if (time > to)
                {
                    break;
                }
                // Each constant-speed span between consecutive points is tested here. The tail
                // after the last point, up to the window's end, is tested after the loop.
                Consider(at, time, wind, speed, target, near, ref best, ref bestDistance);
                wind += speed * (time - at);
                at = time;
                speed = Multipliers[i];
            }
            Consider(at, to, wind, speed, target, near, ref best, ref bestDistance);
            // The result is NaN when no span inside the window reaches the target.
            return best;
        }

        private static void Consider(double from, double to, double wind, double speed,
            double target, double near, ref double best, ref double bestDistance)
        {
            if (to <= from)
            {
                return; // the note starts here and spans nothing of this side
            }
            double time;
            // At zero speed warped time stands still, so the target is met across the whole span
            // or nowhere. The span's point closest to near is taken.
            if (Math.Abs(speed) < 1e-9)
            {
                if (Math.Abs(target - wind) > 1e-6)
                {
                    return; // a stand with warped room the note does not have
                }
                time = Math.Min(Math.Max(near, from), to); // any point stands there
            }
            else
            {
                // Example: with from = 1000, wind = 1000 and speed 2.0, a target of 2000 solves to
                // 1500.
                time = from + (target - wind) / speed;
                // The 1e-6 tolerance lets an answer on a span boundary count, and the clamp below
                // then pulls it into the span.
                if (time < from - 1e-6 || time > to + 1e-6)
                {
                    return;
                }
                time = Math.Min(Math.Max(time, from), to);
            }
            double distance = Math.Abs(time - near);
            // Only a strictly closer answer replaces the best, so on a tie the earlier span's
            // answer stays.
            if (distance >= bestDistance)
            {
                return;
            }
            bestDistance = distance;
            best = time;
        }
    }

    /// One warped view of a note: the game's movement fields are rebuilt around
    /// a spawn time matching the group's local speed at its own _MM.
    private struct Warped
    {
        internal nint Note;
        internal int Start;
        internal int End;
    }

    /// <summary>
    /// 2^29 − 1 = 536,870,911, the low 29 bits.
    /// </summary>
    private const int TimingGroupMask = (1 << 29) - 1;
    private const int TrackRenderTable = 1200;

    /// The most lanes a pass is warped for; a pass with more stays at unit speed.
    private const int LaneCountLimit = 256;

    /// Dense but unmistakably finished: the two 200,000-note directive tests
    /// sit under 5 ms end to end, but 4.8 s was spent here at 1.6 million
    /// before the build engaged, so a refusal above this leaves the game at
    /// unit speed at that cost — 80 ms before it too.
    private const int NoteCountLimit = 200_000;

    /// How far a note's current time may move in either direction while its
    /// frame's warped time is solved for. Three seconds behind and below a
    /// group's cumulative distance in general; one that never recovers its real
    /// value — an event before the chart, a bar the map never shifted — keeps
    /// the near value, which is every answer such a note would get anyway.
    private const double SeekWindowMs = 60_000.0;

    /// LRF's Tiger highway fades a group in over about three seconds; bar rules
    /// above this offset stay at unit speed, so their own Notes() time is also
    /// the real fall time.
    private const double VisibleMs = 3000.0;
    /// <summary>
    /// Identity has no points, so it maps every time to itself with multiplier 1.0 throughout.
    /// </summary>
    private static readonly Curve Identity = new();
    /// <summary>
    /// Keyed by group number. Group-0 entries go to _global instead.
    /// </summary>
    private static readonly Dictionary<int, Curve> _curves = new();
    private static readonly List<Warped> _frame = new();
    private static readonly Dictionary<Curve, double> _now = new();
    private static Curve _global;
    private static Curve _fallback;
    private static bool _fallbackResolved;
    private static nint _track;
    private static SceneDirectives.Entry[] _source = Array.Empty<SceneDirectives.Entry>();
    private static int _generation = -1;
    private static bool _applied;
    private static bool _probed;
    private static int _calls;
    private static int _applies;
    private static int _reports;
    private static int _failures;

    internal static nint Track
    {
        get => _track;
        set => _track = value;
    }

    internal static bool Any
    {
        get
        {
            // Sync runs first, so the answer always reflects the current directive store.
            Sync();
            return _curves.Count > 0;
        }
    }

    /// #noteSpeedApps: every group's curve, with the chart's global-scope
    /// curve (group -1) folded into each.
    private static Curve Merge(Curve global, Curve group)
    {
        // Global points are added first, so at an equal time the group's point comes after and
        // overrides in MultiplierAt.
        Curve merged = new Curve();
        if (global != null)
        {
            for (int i = 0; i < global.Times.Count; i++)
            {
                merged.Add(global.Times[i], global.Multipliers[i]);
            }
        }
        for (int i = 0; i < group.Times.Count; i++)
        {
            merged.Add(group.Times[i], group.Multipliers[i]);
        }
        return merged;
    }

    /// The one curve every group maps to when #noteSpeedTrack is empty.
    private static Curve FirstCurve()
    {
        // With one curve this returns that curve; with none, null. With several, the dictionary's
        // enumeration order picks one.
        foreach (Curve only in _curves.Values)
        {
            return only;
        }
        return null;
    }

    /// Rebuilds the store when a new chart's directives arrive. The track's own
    /// curves restore first, under the store they were applied from, so the
    /// rendering side never applies one store's answers with another's curves;
    /// the memo proves the rebuild changed nothing before a scene item spends
    /// anything on it.
    private static void Sync()
    {
        // The early return needs both the same array and the same generation. A change in either
        // forces a rebuild.
        if (ReferenceEquals(_source, SceneDirectives.Current) && _generation == SceneDirectives.Generation)
        {
            return;
        }
        _source = SceneDirectives.Current;
        _generation = SceneDirectives.Generation;
        _probed = false;
        _calls = 0;
        _applies = 0;
        _reports = 0;
        // Restore runs while the old curves are still in place, before they are cleared below.
        Restore();
        _curves.Clear();
        _global = null;
        _fallback = null;
        _fallbackResolved = false;
        foreach (SceneDirectives.Entry entry in _source)
        {
            if (entry.Kind != SceneDirectives.Kind.GroupSpeed)
            {
                continue;
            }
            // Group 0 builds the global curve and is left out of _reports. Every other group's
            // entry is counted once.
            if (entry.Group == 0)
            {
                _global ??= new Curve();
                _global.Add(entry.Time, entry.X);
                continue;
            }
            int group = (int)entry.Group;
            if (!_curves.TryGetValue(group, out Curve curve))
            {
                _curves[group] = curve = new Curve();
            }
            curve.Add(entry.Time, entry.X);
            _reports++;
        }
    }

    /// The previous chart's answers must not outlive its arrays: Destroy's own
    /// restore aims at that chart's tables, and on the frame' of the pass that
    /// could otherwise reuse them.
    internal static void Forget()
    {
        // As in Sync, Restore comes before the curves are cleared.
        Restore();
        _curves.Clear();
        _now.Clear();
        _global = null;
        _fallback = null;
        _fallbackResolved = false;
        // With an empty array and generation -1, Sync's early return holds only if the store is
        // also empty at generation -1. Otherwise the next Sync rebuilds.
        _source = Array.Empty<SceneDirectives.Entry>();
        _generation = -1;
        _reports = 0;
    }

    /// Named: a construct that expires on first use is exactly the failure the
    /// catches below swallowed for an unknown number of frames.
    private static void NoteFailure(string where, Exception e)
    {
        _failures++;
    }
}
