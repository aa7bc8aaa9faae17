// Stand-in for the managed proxies Il2CppInterop makes for the game's data classes (namespace
// ifapp.Game.Data in Game.dll) that the plug-in patches: GameSettings' Language setter (the game
// then loads its own pack names again, see Songs.cs) and GameResultsV4.Save, through which the game
// saves a result (see Scores.cs).
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;

namespace ifapp.Game.Data;

public class GameSettings : Il2CppObjectBase
{
    public GameSettings(nint pointer) : base(pointer) { }

    public static int Language
    {
        get => StandInGame.Game.Language;
        [MethodImpl(MethodImplOptions.NoInlining)]
        set => StandInGame.Game.Language = value;
    }
}

public class GameResultsV4 : Il2CppObjectBase
{
    public GameResultsV4(nint pointer) : base(pointer) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Save() => StandInGame.Scores.Save();
}
