using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace CustomSong;

internal static partial class AutoRowHooks
{
    /// <summary>Hooks the rows' pressed and hovered handlers once; a failure logs and leaves the rest going.</summary>
    internal static unsafe void Install()
    {
        if (_asked) return;
        _asked = true;
        _pressed = AutoSwitchHook.AtRva<PressFn>(RvaPressed,
            (nint)(delegate* unmanaged[Cdecl]<nint, nint, nint, nint, void>)&PressDetour, "the rows' press");
        _pressedTramp = _pressed?.Trampoline;
        _hovered = AutoSwitchHook.AtRva<HoverFn>(RvaHovered,
            (nint)(delegate* unmanaged[Cdecl]<nint, nint, byte, nint, void>)&HoverDetour, "the rows' hover");
        _hoveredTramp = _hovered?.Trampoline;
    }

    /// <summary>Unload: both detours go and a later Install hooks again.</summary>
    internal static void Detach()
    {
        _pressed?.Detach();
        _pressed = null;
        _pressedTramp = null;
        _hovered?.Detach();
        _hovered = null;
        _hoveredTramp = null;
        _asked = false;
    }

    // A press on the AUTO row toggles autoplay instead of the game's option; any other row is the game's.
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void PressDetour(nint closure, nint button, nint hit, nint methodInfo)
    {
        bool ours;
        try { ours = Memory.LooksLikeObject(closure) && AutoRow.Ours(Memory.Ptr(closure + ClosureRow)); }
        catch (Exception) { ours = false; }
        if (!ours)
        {
            _pressedTramp?.Invoke(closure, button, hit, methodInfo);
            return;
        }
        AutoSwitch.Toggle();
    }
}
