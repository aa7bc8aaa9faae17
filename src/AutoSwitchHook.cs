using System;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace CustomSong;

/// <summary>
/// Auto play switch: after the settings scene's setup (named "Awake") has run,
/// the auto play switch and its row are attached to the screen.
///
/// The setup's native address is patched: a detour in front of the original,
/// which always runs first.
/// </summary>
internal static partial class AutoSwitchHook
{
    // The settings scene's setup method.
    private const int RvaSettingsAwake = 0x6CBF20;

    private static NativeHook<AwakeFn>? _awake;
    private static AwakeFn? _awakeTramp;

    // This screen's Awake can fire more than once per visit; the switch is added once.
    private static bool _asked;

    /// <summary>Scene reset: drop the detour and forget the once-per-visit mark.</summary>
    internal static void Detach()
    {
        _awake?.Detach();
        _awake = null;
        _awakeTramp = null;
        _asked = false;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void AwakeFn(nint self, nint methodInfo);

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void AwakeDetour(nint self, nint methodInfo)
    {
        // The original setup runs first, so the screen's own widgets exist before the switch and
        // its row are attached to them.
        _awakeTramp!(self, methodInfo);
        // Exceptions stay here, because one cannot cross back into the native caller of an
        // unmanaged-callers-only method.
        try { AutoSwitch.Attach(self); AutoRow.Attach(self); }
        catch (Exception) { }
    }
}
