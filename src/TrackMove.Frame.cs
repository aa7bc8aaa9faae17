using UnityEngine;

namespace CustomSong;

internal static partial class TrackMove
{
    /// <summary>
    /// The track's frame at chart time nowMs: the poses are captured once, each trackmove row
    /// reached starts its animation from where the running one is at the row's time, and the
    /// running one is applied.
    /// </summary>
    internal static void Update(nint track, double nowMs)
    {
        if (_retiredGeneration == SceneDirectives.Generation) return;
        try
        {
            if (track != _track || !ReferenceEquals(_source, SceneDirectives.Current))
            {
                // Another chart or track: the old one is put back first.
                Restore();
                Discard();
                _source = SceneDirectives.Current;
                if (!HasRows)
                {
                    Retire();
                    return;
                }
                _track = track;
            }
            if (!_captured && !Capture()) return;
            while (_cursor < _source.Length && _source[_cursor].Time <= nowMs)
            {
                SceneDirectives.Entry entry = _source[_cursor++];
                if (entry.Kind != SceneDirectives.Kind.TrackMove) continue;
                // a move still running is taken to where it is at the new row's own time
                if (_animating) MoveTo(entry.Time);
                _animFromPos = _offsetPos;
                _animFromRot = _offsetRot;
                _animToPos = new V3 { X = entry.X, Y = entry.Y, Z = entry.Z };
                _animToRot = Euler(PitchSign * entry.Yoz, YawSign * entry.Xoz, RollSign * entry.Xoy);
                _animStart = entry.Time;
                _animDuration = entry.Duration;
                _animEase = entry.Mode;
                _animating = true;
            }
            if (!_animating) return;
            if (MoveTo(nowMs) >= 1.0) _animating = false;
            Place(Offset(_baseMasterPos), Multiply(_offsetRot, _baseMasterRot),
                Offset(_baseNotesPos), Multiply(_offsetRot, _baseNotesRot));
            _applied = true;
        }
        catch (Exception e)
        {
            NoteFailure("move", e);
        }
    }

    /// <summary>The running move's offset at ms; its progress, unclamped.</summary>
    private static double MoveTo(double ms)
    {
        double progress = _animDuration <= 0 ? 1.0 : (ms - _animStart) / _animDuration;
        float t = Ease(_animEase, (float)Math.Clamp(progress, 0.0, 1.0));
        _offsetPos = Lerp(_animFromPos, _animToPos, t);
        _offsetRot = Nlerp(_animFromRot, _animToRot, t);
        return progress;
    }

    /// <summary>0 linear, 1 in, 2 out, 3 in and out (quadratic).</summary>
    internal static float Ease(int mode, float t)
    {
        switch (mode)
        {
            case 1: return t * t;
            case 2: return 1f - (1f - t) * (1f - t);
            case 3: return t < 0.5f ? 2f * t * t : 1f - 2f * (1f - t) * (1f - t);
            default: return t;
        }
    }

    // The master scene and the notes container as the chart found them; the master scene's place
    // is the pivot both turn about.
    private static bool Capture()
    {
        Transform master = At(TrackMasterScene), notes = At(TrackNotesContainer);
        if (master == null || notes == null) return false;
        _baseMasterPos = Read(master.position);
        _baseMasterRot = Read(master.rotation);
        _baseNotesPos = Read(notes.position);
        _baseNotesRot = Read(notes.rotation);
        _pivot = _baseMasterPos;
        _captured = true;
        return true;
    }

    /// <summary>The track goes back to the poses captured, when an offset was applied.</summary>
    private static void Restore()
    {
        if (!_captured || !_applied) return;
        try
        {
            Place(_baseMasterPos, _baseMasterRot, _baseNotesPos, _baseNotesRot);
        }
        catch (Exception e)
        {
            NoteFailure("restore", e);
        }
        _applied = false;
    }

    // The master scene first: the notes container may sit under it.
    private static void Place(V3 masterPos, Qt masterRot, V3 notesPos, Qt notesRot)
    {
        Transform master = At(TrackMasterScene), notes = At(TrackNotesContainer);
        if (master != null) Write(master, masterPos, masterRot);
        if (notes != null) Write(notes, notesPos, notesRot);
    }

    private static Transform At(int field)
    {
        nint pointer = Memory.LooksLikeObject(_track) ? Memory.Ptr(_track + field) : nint.Zero;
        if (!Memory.LooksLikeObject(pointer)) return null;
        Transform transform = new Transform(pointer);
        return transform == null ? null : transform;
    }
}
