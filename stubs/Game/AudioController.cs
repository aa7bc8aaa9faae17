// Stand-in for the game's audio controller's managed proxy (_J._zf), wrapping the native controller
// as Il2CppInterop's proxies do: _RFA makes one (the plug-in patches it with Harmony and reads its
// last argument), _RGC pauses its channel and _RHC resumes it (see Audio.cs).
using System.Runtime.CompilerServices;

namespace _J;

/// <summary>The audio controller's managed proxy; the plug-in patches it with Harmony.</summary>
public class _zf : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
{
    public _zf(nint pointer) : base(pointer) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static _zf _RFA(nint system, nint sound, int group, float volume, float pitch, uint lengthMs, bool effect) =>
        new _zf(StandInGame.Game.NewController(lengthMs));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void _RGC() => StandInGame.Game.PauseSong(Pointer);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void _RHC() => StandInGame.Game.ResumeSong(Pointer);
}
