// Stand-in for the play scene's managed proxies (ifapp.Game.Scenes.Game): the Track's Update and
// OnDestroy, and the play driver _VD with its frame _Oz and its input read Qz, each wrapping the
// native object as Il2CppInterop's proxies do. The plug-in patches them with Harmony.
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;

namespace ifapp.Game.Scenes.Game;

public class Track : Il2CppObjectBase
{
    public Track(nint pointer) : base(pointer) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() => StandInGame.Game.TrackUpdate(Pointer);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy() { }
}

public class _VD : Il2CppObjectBase
{
    public _VD(nint pointer) : base(pointer) { }

    /// <summary>The gameplay frame at `now` (chart seconds): the timer runs.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void _Oz(double now) => StandInGame.Game.Timer(Pointer);

    /// <summary>Reads the player's held lanes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Qz() => StandInGame.Game.ReadInput();
}
