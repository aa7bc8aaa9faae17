using UnityEngine;

namespace CustomSong.Auto;

/// <summary>
/// The track's judgement point, kept off while autoplay plays: no touch of the player's is shown
/// for the lanes autoplay holds.
/// </summary>
internal static class JudgementPoint
{
    private const string Field = "_judgementPoint";
    // Looked up by name on first use; negative when the track has no such field.
    private static int _point = int.MinValue;
    private static int _failures;

    /// <summary>The track is set up: with autoplay on, its judgement point starts off.</summary>
    internal static void SuppressAt(nint track) => KeepOff(track);

    /// <summary>After the track's update, which shows the point where a lane is held.</summary>
    internal static void KeepOff(nint track)
    {
        if (!AutoHooks.Writing)
            return;
        if (_point == int.MinValue)
            _point = FieldResolver.Field("Track", Field);
        nint point = _point < 0 ? IntPtr.Zero : Memory.Ptr(track + _point);
        if (Memory.LooksLikeObject(point))
            new Component(point).gameObject.SetActive(false);
    }

    /// <summary>A failure here leaves autoplay on; only the first is logged.</summary>
    internal static void NoteFailure(Exception e)
    {
        if (++_failures == 1)
            ModLog.Error("autoplay: the judgement point could not be kept off: " + ModLog.Describe(e));
    }
}
