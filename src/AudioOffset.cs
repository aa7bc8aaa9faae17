using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace CustomSong;

/// Starting the notes `#offset` milliseconds late while the audio keeps its
/// position (`docs/timing.md`, "starting the notes late").
///
/// `FMOD5_Channel_SetPosition` moves a paused channel's playhead, so under the existing
/// Time.timeScale display freeze the seek is applied without a single audible sample.
/// FMOD's clock is independent of Unity's Time.timeScale while paused — a tempo=0 gap
/// lift (Time.timeScale = 0 while the clock still advances) is therefore not
/// a reason for this rule to move. Removing the display freeze would let the dispatch
/// run on the moved playhead and the two clocks would disagree about the song's position;
/// the freeze is what keeps them together.
///
/// The playhead is moved once, at the first `resume` of a channel (the first unpause
/// after a pause), using the same seek+unpause the game itself does at
/// `_zf._RGC` / `_zf._RHC`: at `resume` presentation time the audio is silent, so the
/// repositioning is inaudible. Seeking earlier diverges.
///
/// The seek is deliberately applied only at that first resume — the result-screen case
/// (chart ends mid-lift while display time keeps advancing) sends the channel exactly one
/// pause then one resume, so firing the seek at both the pause and the resume silences the
/// `fade` event that follows (observed: 101 scene items, zero fade, instead of the
/// baseline's 659). A late-start's roll-and-hold is the converse: it pauses the channel
/// once, holds for the offset, and resumes once at the deficit it opened — two resumes in
/// the whole hold, so a seek at the second of them cannot touch another resume and is
/// exactly the moment nothing reads through the old playhead.
///
/// A late-start additionally rolls the clock and holds it for the offset before the
/// first resume — see NotesLate — so the seek lands at the deficit the hold opened, in
/// every situation, and the notes, whose times sit after the deficit, spawn exactly as
/// they spawn for a timer that held at the deficit of its own and counts up from it.
internal static partial class AudioOffset
{
    /// The FMOD channel's handle, captured at the controller's constructor (see
    /// `Install`). The constructor's return is assigned the same call, read the same
    /// frame, so its `__result.Pointer` and the field have one source.
    private sealed class Channel
    {
        /// <summary>
        /// The controller pointer is the identity Capture de-duplicates on.
        /// </summary>
        internal nint Controller;
        internal bool Sought;
        internal bool SoughtAtZero;
        internal bool Released;
    }

    /// <summary>
    /// Entries survive from one chart to the next until Forget drops those whose controller no
    /// longer looks like a live object.
    /// </summary>
    private static readonly List<Channel> _channels = new();

    /// Win32 lookups for the FMOD exports of the module the game already loaded.
    [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Ansi)]
    private static extern nint GetModuleHandle(string moduleName);

    [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Ansi)]
    private static extern nint GetProcAddress(nint module, string procedureName);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int SetPositionFn(nint channel, uint position, uint timeUnit);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int SetPausedFn(nint channel, int paused);

    /// The same call the game makes at `_zf._RGC` and `_zf._RHC`:
    /// `SetPosition(channel, position, TIMEUNIT_MS)` then `SetPaused(channel, 0)`, the
    /// return of each handed back, as the game's own call sites do not read it either.
    private const int ControllerChannel = 16;
    /// <summary>
    /// FMOD's millisecond time-unit flag: Seek always passes its position in milliseconds.
    /// </summary>
    private const uint TimeUnitMs = 1 << 0;

    private static nint _module;
    private static SetPositionFn _setPosition;
    private static SetPausedFn _setPaused;
    /// <summary>
    /// Counts nonzero FMOD results from either call. Nothing here resets it.
    /// </summary>
    private static int _failures;
    private static int _reports;

    internal static void Install()
    {
        // Capture reads __result, so it has to run once the constructor has produced its object.
        HarmonyHooks.Patch(
            HarmonyHooks.Target("_zf", "_RFA", "_J"),
            null,
            HarmonyHooks.Handler(typeof(AudioOffset), nameof(Capture)),
            null);
        HarmonyHooks.Patch(HarmonyHooks.Target("_zf", "_RHC", "_J"),
            HarmonyHooks.Handler(typeof(AudioOffset), nameof(ResumePrefix)), null, null);
    }

    /// The only thread the managed caller reaches this from is the constructor's. The
    /// `VA` created through this constructor is only ever constructed with 0
    /// (`_RCD`) in the install, so argument 6 (`__6`) false marks the backing channel.
    private static void Capture(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase __result, bool __6)
    {
        // A null result maps to zero, so the object check below rejects it instead of
        // dereferencing it.
        nint controller = __result == null ? nint.Zero : __result.Pointer;
        if (__6 || !Memory.LooksLikeObject(controller))
        {
            return;
        }
        // Each controller is kept at most once. Building again at an address already listed adds
        // nothing.
        foreach (Channel known in _channels)
        {
            if (known.Controller == controller)
            {
                return;
            }
        }
        _channels.Add(new Channel { Controller = controller });
    }

    /// The `#offset` of the scene being built; the directive store's other half lives in
    /// `SceneDirectives`.
    private static int Offset()
    {
        // The first AudioOffset entry wins and later ones are ignored. With none, the offset is 0
        // and nothing shifts.
        foreach (SceneDirectives.Entry entry in SceneDirectives.Current)
        {
            if (entry.Kind == SceneDirectives.Kind.AudioOffset)
            {
                return entry.Value;
            }
        }
        return 0;
    }

    /// The previous chart's channels: this build's are captured at the constructor, which
    /// the caller replays before any tick of the new chart is evaluated.
    internal static void Forget()
    {
        // Only channels whose controllers still look live are kept. The report count starts again
        // for each chart.
        _channels.RemoveAll(c => !Memory.LooksLikeObject(c.Controller));
        _reports = 0;
    }

    /// Like the late rule's seek, a failed call only forfeits this one: the chart must not
    /// end for a channel that would not move.
    private static void Seek(nint channel, uint position)
    {
        // A missing module or export skips the seek without counting a failure; Resolve has
        // already warned.
        SetPositionFn setPosition = SetPosition();
        if (setPosition == null)
        {
            return;
        }
        // FMOD returns 0 on success. Any other result is counted, never thrown, so the chart
        // carries on.
        if (setPosition(channel, position, TimeUnitMs) != 0)
        {
            _failures++;
        }
    }

    private static void Paused(nint channel, bool paused)
    {
        SetPausedFn setPaused = SetPaused();
        if (setPaused == null)
        {
            return;
        }
        // FMOD takes the pause flag as an int: 1 pauses and 0 resumes.
        if (setPaused(channel, paused ? 1 : 0) != 0)
        {
            _failures++;
        }
    }

    /// Resolved once from the FMOD module Unity already loaded; the game engine's
    /// export is not pinned as a signature (see BeatmarkOffsets).
    private static SetPositionFn SetPosition()
    {
        // Only a successful lookup is cached. A failed one is tried again on every call.
        if (_setPosition != null)
        {
            return _setPosition;
        }
        nint call = Resolve("FMOD5_Channel_SetPosition");
        if (call == nint.Zero)
        {
            return null;
        }
        // The static field holds the delegate for the life of the process.
        _setPosition = (SetPositionFn)Marshal.GetDelegateForFunctionPointer(call, typeof(SetPositionFn));
        return _setPosition;
    }

    private static SetPausedFn SetPaused()
    {
        if (_setPaused != null)
        {
            return _setPaused;
        }
        nint call = Resolve("FMOD5_Channel_SetPaused");
        if (call == nint.Zero)
        {
            return null;
        }
        _setPaused = (SetPausedFn)Marshal.GetDelegateForFunctionPointer(call, typeof(SetPausedFn));
        return _setPaused;
    }

    private static nint Resolve(string name)
    {
        // The module handle is cached only once one is found. Until then every call repeats both
        // lookups and logs the warning again.
        if (_module == nint.Zero)
        {
            // GetModuleHandle only finds modules already in the process and loads nothing.
            // fmodstudioL.dll is tried before fmodstudio.dll.
            _module = GetModuleHandle("fmodstudioL.dll");
            if (_module == nint.Zero)
            {
                _module = GetModuleHandle("fmodstudio.dll");
            }
            if (_module == nint.Zero)
            {
                ModLog.WarnRelease("audiooffset: the fmodstudio DLL is not loaded; the offset is ignored");
                return nint.Zero;
            }
        }
        // GetProcAddress returns zero for a missing export, and the callers treat zero as
        // unavailable.
        return GetProcAddress(_module, name);
    }

}
