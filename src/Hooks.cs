using CustomSong.Auto;
using CustomSong.Replay;

namespace CustomSong;

/// <summary>
/// The plug-in's own hooks on the game, and their release.
/// </summary>
internal static unsafe partial class Hooks
{
    private static readonly HashSet<string> _alive = new();

    internal static void Install()
    {
        if (!LevelLabelHooks.Install(out int installed, out int attempted) || installed < attempted)
            ModLog.WarnRelease($"level labels: {installed} of {attempted} hooks took; the rest keep the game's labels");
        if (!Credit.Install())
            ModLog.WarnRelease("the chart designer credit is off: the transition is not hooked");
        // TODO(#5)
    }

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

    /// <summary>
    /// The game tags a song NEW until its unlock table marks it seen, and that table never holds a
    /// custom song; the tag is taken off the custom songs each frame, as the game sets it again
    /// whenever it rebuilds its list.
    /// </summary>
    internal static void TickNewTags()
    {
        try
        {
            foreach ((ChartInfo _, nint song) in SongCatalog.Injected)
                *(byte*)(song + SongCatalog.SongNew) = 0;
        }
        catch (Exception) { }
    }

    /// <summary>The game's font, when it loads, takes the glyphs the packs' fonts add.</summary>
    internal static void InstallFont()
    {
        HarmonyHooks.Patch(
            HarmonyHooks.Target(SongFont.GameFontClass, SongFont.GameFontMethod, SongFont.GameFontNamespace),
            postfix: SongFont.Handler);
    }

    /// <summary>A hook reports that it ran.</summary>
    internal static void Alive(string name) => _alive.Add(name);
}
