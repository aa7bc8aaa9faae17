using CustomSong.Auto;
using CustomSong.Replay;

namespace CustomSong;

/// <summary>
/// The plug-in's own hooks on the game, and their release.
/// </summary>
internal static partial class Hooks
{
    private static readonly HashSet<string> _alive = new();

    internal static void Install() { } // TODO(#5)

    /// <summary>Every Harmony patch and native hook the plug-in made is released.</summary>
    internal static void Uninstall()
    {
        AutoHooks.Uninstall();
        AutoSwitchHook.Detach();
        LevelLabelHooks.Uninstall();
        SceneControl.Uninstall();
        ReplayScreen.Uninstall();
        HarmonyHooks.UnpatchAll();
        _alive.Clear();
    }

    internal static void TickNewTags() { } // TODO(#3)

    internal static void InstallFont() { } // TODO(#12)

    /// <summary>A hook reports that it ran.</summary>
    internal static void Alive(string name) => _alive.Add(name);
}
