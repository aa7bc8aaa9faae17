// Stand-in for the game's scene flow (namespace ifapp.Game.Scenes in Game.dll) and the managed
// proxies Il2CppInterop makes for it. Every change of scene goes through the scene manager's
// Transition(from, to) (SceneManager, its instance in the static field Instance, 0x0). The game boots
// into "TitleScene"; `songselect` is a transition to "SongSelectScene", whose page arrives three
// frames later (SongSelectScene.OnPageArrived). Other scenes (play: "GameScene", results:
// "ResultsScene") enter through the same Transition: SceneManager.Enter(scene).
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.Runtime;

namespace ifapp.Game.Scenes;

public class SceneManager : Il2CppObjectBase
{
    private static SceneManager _instance;
    private static SongSelectScene _songSelect;
    private static int _pageIn;

    public SceneManager(nint pointer) : base(pointer) { }

    /// <summary>The scene shown.</summary>
    internal static string Current { get; private set; } = "TitleScene";

    internal static unsafe void Define()
    {
        nint klass = Il2CppRegistry.DefineClass(StandInGame.Game.Image, "ifapp.Game.Scenes", "SceneManager", 0x10, staticSize: 8);
        Il2CppRegistry.AddField(klass, "Instance", 0x0);
        _instance = new SceneManager(Il2CppRegistry.New(klass));
        *(nint*)Il2CppRegistry.ClassOf(klass).Statics = _instance.Pointer;
        _songSelect = new SongSelectScene(Il2CppRegistry.New(
            Il2CppRegistry.DefineClass(StandInGame.Game.Image, "ifapp.Game.Scenes", "SongSelectScene", 0x10)));
    }

    /// <summary>The game leaves the scene shown for this one.</summary>
    internal static void Enter(string scene) => _instance.Transition(Current, scene);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Transition(string from, string to)
    {
        Current = to;
        _pageIn = to == "SongSelectScene" ? 3 : 0;
    }

    /// <summary>A frame of the game: song select's page arrives on the third after the transition.</summary>
    internal static void Frame()
    {
        if (_pageIn > 0 && --_pageIn == 0)
            _songSelect.OnPageArrived();
    }
}

public class SongSelectScene : Il2CppObjectBase
{
    public SongSelectScene(nint pointer) : base(pointer) { }

    /// <summary>The page is up; what it lists is printed by `songselect`.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPageArrived() { }
}
