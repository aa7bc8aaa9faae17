/*
 * Installs autoplay's hooks once per process. Four native detours are attached on methods found by
 * class and method name in Game.dll under the game scene. Their trampolines are saved so each
 * detour can call the method it replaced. Three Harmony patches then go on _VD._Oz, _VD.Qz and
 * Track.Update. Every attempt is counted, and all failures are named together in a single error
 * line at the end.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using CustomSong.Replay;

namespace CustomSong.Auto;

internal static unsafe partial class AutoHooks
{
    private const string Scene = "ifapp.Game.Scenes.Game";
    private const string GameImage = "Game.dll";

    /// <summary>
    /// Attaches the note pass, the timer, the track's setup and the note judge, and patches the
    /// frame, the input read and the track's update; what did not take is logged once.
    /// </summary>
    internal static void Install()
    {
        // _asked is set before any hook is tried, so a later call does nothing even after
        // failures, and a hook that failed is never tried again.
        if (_asked) return;
        _asked = true;
        var tally = new HookTally();
        var missed = new List<string>();
        Tally(Attach(ref _hb, "LogicalNotePlayer", "_hb",
            (nint)(delegate* unmanaged[Cdecl]<nint, double, double, double, nint, double, void>)&HbDetour, missed), ref tally);
        Tally(Attach(ref _ozTimer, "_VD", "_oz",
            (nint)(delegate* unmanaged[Cdecl]<nint, double, byte, nint, void>)&OzTimerDetour, missed), ref tally);
        Tally(Attach(ref _trackOnEnable, "Track", "OnEnable",
            (nint)(delegate* unmanaged[Cdecl]<nint, void>)&TrackOnEnableDetour, missed), ref tally);
        Tally(Attach(ref _nz, "LogicalNotePlayer", "_nz",
            (nint)(delegate* unmanaged[Cdecl]<nint, nint, nint, byte, nint, nint, byte>)&NzDetour, missed), ref tally);
        // Trampolines are copied only after all four attaches; a failed Attach left its hook null,
        // so the matching trampoline field is null as well.
        _hbTramp = _hb?.Trampoline;
        _ozTimerTramp = _ozTimer?.Trampoline;
        _trackOnEnableTramp = _trackOnEnable?.Trampoline;
        _nzTramp = _nz?.Trampoline;
        Tally(Patch("_VD", "_Oz", nameof(OzPrefix), nameof(OzPostfix), missed), ref tally);
        Tally(Patch("_VD", "Qz", nameof(QzPrefix), null, missed), ref tally);
        Tally(Patch("Track", "Update", null, nameof(UpdatePostfix), missed), ref tally);
        if (missed.Count > 0)
            ModLog.Error($"autoplay: {tally.installed} of {tally.attempted} hooks installed; not hooked: {string.Join(", ", missed)}");
    }

    private static bool Attach<T>(ref NativeHook<T> hook, string klass, string method, nint detour, List<string> missed)
        where T : Delegate
    {
        // An unresolved method gives a zero Target, which NativeHook.Attach refuses, so it ends up
        // in missed like any other failure.
        hook = new NativeHook<T> { Target = MethodResolver.ByRuntime(klass, method, GameImage, Scene), Detour = detour };
        if (hook.Attach()) return true;
        // Clearing the hook on failure is what makes Install read a null trampoline for it.
        hook = null;
        missed.Add(klass + "." + method);
        return false;
    }

    private static bool Patch(string type, string method, string prefix, string postfix, List<string> missed)
    {
        // A null prefix or postfix name passes a null handler, so a patch may be prefix-only, as
        // for Qz, or postfix-only, as for Update.
        bool ok = HarmonyHooks.Patch(HarmonyHooks.Target(type, method, Scene),
            prefix == null ? null : HarmonyHooks.Handler(typeof(AutoHooks), prefix),
            postfix == null ? null : HarmonyHooks.Handler(typeof(AutoHooks), postfix));
        if (!ok) missed.Add(type + "." + method);
        return ok;
    }

    // The judge of one note; the original grades it.
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static byte NzDetour(nint self, nint noteDict, nint note, byte cursorOnNote, nint outGrade, nint methodInfo)
    {
        Hooks.Alive("LogicalNotePlayer._nz");
        // A replay answers a flick note from the recording; 0 leaves the game's own test.
        int flick = ReplayCore.Flick(note);
        // A positive answer forces the cursor onto the note (1) and a negative one off it (0),
        // whatever the game measured.
        if (flick != 0) cursorOnNote = (byte)(flick > 0 ? 1 : 0);
        return _nzTramp(self, noteDict, note, cursorOnNote, outGrade, methodInfo);
    }
}
