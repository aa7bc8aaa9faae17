/*
 * Hooks the game's per-frame update, its note player, its timer step and its track's enable and
 * update, and feeds each call to the autoplay, group-speed, exact-timing, judgement-point and
 * replay code. Harmony prefixes and postfixes take managed instances, while the native detours
 * receive raw pointers and must call their trampoline to run the game's own method. An exception
 * caught in the autoplay paths sets Faulted, and from then on autoplay releases control instead of
 * driving frames. Uninstall detaches the native hooks and clears the guard so a later install can
 * hook again.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using BepInEx.Unity.IL2CPP;
using CustomSong.Replay;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace CustomSong.Auto;

internal static partial class AutoHooks
{
    // The first fault has shown the cause every time it happened; more of the
    // same line add nothing.
    private static bool Faulted;
    internal static int Faults;
    /// <summary>
    /// This is true only while autoplay is switched on, no detour has faulted, and no replay is
    /// playing.
    /// </summary>
    internal static bool Writing => AutoSwitch.On && !Faulted && !ReplayCore.Playing;

    /// <summary>
    /// Each native hook is detached before its trampoline delegate is dropped. Faulted and Faults
    /// are not reset here, so autoplay stays off across a reinstall.
    /// </summary>
    internal static void Uninstall()
    {
        _nz?.Detach();
        _nz = null; _nzTramp = null;
        _ozTimer?.Detach();
        _ozTimer = null; _ozTimerTramp = null;
        _hb?.Detach();
        _hb = null; _hbTramp = null;
        _trackOnEnable?.Detach();
        _trackOnEnable = null; _trackOnEnableTramp = null;
        _asked = false;
    }

    // A fault switches autoplay off; only the first one is logged.
    private static void Fault(string where, Exception e)
    {
        // Faulted is set before the count check, so every fault disables autoplay even though only
        // the first is logged.
        Faulted = true;
        Faults++;
        if (Faults > 1) return;
        ModLog.Error("autoplay: " + where + " detour faulted, autoplay disabled: " + ModLog.Describe(e));
    }

    // === Harmony / IL2CPP hooks ===

    private static bool _asked;
    private delegate byte NzFn(nint self, nint noteDict, nint note, byte cursorOnNote,
        nint outGrade, nint methodInfo);
    private static NativeHook<NzFn> _nz;
    private static NzFn _nzTramp;

    /// <summary>
    /// When a fault has occurred, AutoSong.LetGo runs instead of Frame. ReplayCore.Frame runs after
    /// either one inside the same try, so an exception from the replay code also disables autoplay.
    /// </summary>
    private static void OzPrefix(Il2CppObjectBase __instance, double __0)
    {
        Hooks.Alive("_VD._Oz");
        nint self = HarmonyHooks.Pointer(__instance);
        try
        {
            if (!Faulted) AutoSong.Frame(self, __0);
            else AutoSong.LetGo(self, __0);
            // Record and replay are driven from the same frame.
            ReplayCore.Frame(self, __0);
        }
        catch (Exception e) { Fault("_Oz", e); }
    }

    private delegate void OzTimerFn(nint self, double delta, byte inWindow, nint methodInfo);
    private static NativeHook<OzTimerFn> _ozTimer;
    private static OzTimerFn _ozTimerTramp;

    private static void OzPostfix(Il2CppObjectBase __instance)
    {
        ReplayCore.OzPost(HarmonyHooks.Pointer(__instance));
    }

    // The original runs only while no replay plays.
    private static bool QzPrefix()
    {
        // A Harmony prefix that returns false skips the original method, so during playback the
        // game's own version never runs.
        return !ReplayCore.Playing;
    }

    /// <summary>
    /// This method is called straight from native code, and exceptions must not escape it. Only the
    /// managed work after the trampoline is wrapped in a try. Pin runs after the original timer
    /// step, so it acts on the state that step left.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void OzTimerDetour(nint self, double delta, byte inWindow, nint methodInfo)
    {
        Hooks.Alive("_VD._oz");
        _ozTimerTramp(self, delta, inWindow, methodInfo);
        if (!Writing) return;
        try { AutoSong.Current.Bar.Pin(self); }
        catch (Exception e) { Fault("_oz", e); }
    }

    /// <summary>
    /// The order matters here. Autoplay observes the frame before the original runs, group speed
    /// adjusts or restores lanes, the trampoline draws and judges, and exact timing and replay then
    /// act on the result.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void HbDetour(nint lnp, double chartTime, double trackTime,
        double unitsPerSecond, nint laneLists, double window)
    {
        Hooks.Alive("LogicalNotePlayer._hb");
        if (!Faulted)
        {
            try { AutoSong.Observe(lnp, chartTime); }
            catch (Exception e) { Fault("_hb", e); }
        }
        try
        {
            GroupSpeed.Observe(laneLists);
            // Lanes are only touched once some group speed is known. Chart time is multiplied by
            // 1000 to get milliseconds, so 1.5 becomes 1500.0.
            if (GroupSpeed.Any)
            {
                if (GroupSpeed.IsRenderPass(laneLists))
                    GroupSpeed.Apply(lnp, chartTime * 1000.0);
                else
                    GroupSpeed.Restore();
            }
        }
        catch (Exception e) { Fault("_hb", e); }
        // The original runs whether or not the steps above faulted.
        _hbTramp(lnp, chartTime, trackTime, unitsPerSecond, laneLists, window);
        if (!Faulted)
        {
            try { Exact.FloorTick(lnp, AutoSong.Current.Engine, chartTime * 1000.0); }
            catch (Exception e) { Fault("_hb", e); }
        }
        // This runs on every call, even after a fault, and is not wrapped in a try.
        ReplayCore.Hb(
            AutoSong.Current.Engine,
            chartTime * 1000.0);
    }

    private delegate void TrackFn(nint self);
    private static NativeHook<TrackFn> _trackOnEnable;
    private static TrackFn _trackOnEnableTramp;

    /// <summary>
    /// The original runs first; afterwards the track pointer is stored for group speed. Failures in
    /// JudgementPoint go to its own handler and do not set Faulted.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void TrackOnEnableDetour(nint self)
    {
        Hooks.Alive("Track.OnEnable");
        _trackOnEnableTramp(self);
        GroupSpeed.Track = self;
        VideoBackground.Load(self);
        try { JudgementPoint.SuppressAt(self); }
        catch (Exception e) { JudgementPoint.NoteFailure(e); }
    }

    private static void UpdatePostfix(Il2CppObjectBase __instance)
    {
        Hooks.Alive("Track.Update");
        try { JudgementPoint.KeepOff(HarmonyHooks.Pointer(__instance)); }
        catch (Exception e) { JudgementPoint.NoteFailure(e); }
    }

    /// <summary>
    /// For example, four calls with three successes leave attempted at 4 and installed at 3.
    /// </summary>
    private static void Tally(bool ok, ref HookTally tally) { tally.attempted++; if (ok) tally.installed++; }
    [StructLayout(LayoutKind.Auto)]
    private struct HookTally { public int attempted; public int installed; }
    private delegate void HbFn(nint lnp, double chartTime, double trackTime,
        double unitsPerSecond, nint laneLists, double window);
    private static NativeHook<HbFn> _hb;
    private static HbFn _hbTramp;
}
