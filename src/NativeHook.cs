/*
 * Wraps one native detour. Target and Detour are fixed when the hook is created. Attach turns the
 * detour pointer into a T delegate, applies it through Il2CppInterop's detour provider and keeps a
 * trampoline to the original. Detach undoes all of this.
 */
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.Startup;

namespace CustomSong;

/// <summary>
/// A detour on a compiled method, made through the detour provider BepInEx sets.
/// </summary>
internal sealed class NativeHook<T> where T : Delegate
{
    private IDetour? _detour;

    internal nint Target { get; init; }
    internal nint Detour { get; init; }

    /// <summary>Calls the original method; set once attached.</summary>
    internal T? Trampoline { get; private set; }

    internal bool Attach()
    {
        // Calling Attach again while attached does nothing and still reports success.
        if (_detour != null) return true;
        if (Target == IntPtr.Zero || Detour == IntPtr.Zero) return false;
        try
        {
            IDetour detour = Il2CppInteropRuntime.Instance.DetourProvider.Create(Target, Marshal.GetDelegateForFunctionPointer<T>(Detour));
            detour.Apply();
            Trampoline = detour.GenerateTrampoline<T>();
            _detour = detour;
            return true;
        }
        catch (Exception e)
        {
            ModLog.Error($"a native hook at 0x{Target:X} could not be attached: " + ModLog.Describe(e));
            return false;
        }
    }

    internal void Detach()
    {
        // Detach on a hook that is not attached does nothing; afterwards Trampoline is null, so
        // callers must not call it any more.
        _detour?.Dispose();
        _detour = null;
        Trampoline = null;
    }
}
