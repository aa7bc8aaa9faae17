namespace CustomSong;

internal static partial class AutoSwitchHook
{
    /// <summary>Hooks the settings screen's setup once; a failure logs and leaves the rest going.</summary>
    internal static unsafe void Install()
    {
        if (_asked) return;
        _asked = true;
        _awake = AtRva<AwakeFn>(RvaSettingsAwake, (nint)(delegate* unmanaged[Cdecl]<nint, nint, void>)&AwakeDetour, "the STYLE screen's setup");
        _awakeTramp = _awake?.Trampoline;
    }

    /// <summary>A detour attached at GameAssembly's base + rva, or null (logged once).</summary>
    internal static NativeHook<T>? AtRva<T>(int rva, nint detour, string what) where T : Delegate
    {
        nint image = GameAssembly.Base;
        if (image == IntPtr.Zero)
        {
            ModLog.Error("AUTO: GameAssembly.dll was not found; " + what + " is not hooked");
            return null;
        }
        // A failed attach has logged already.
        NativeHook<T> hook = new NativeHook<T> { Target = image + rva, Detour = detour };
        return hook.Attach() ? hook : null;
    }
}
