using CustomSong.Auto;
using CustomSong.Replay;

namespace CustomSong;

/// <summary>
/// The plug-in's own hooks on the game, and their release.
/// </summary>
internal static unsafe partial class Hooks
{
    private static readonly HashSet<string> _alive = new();
    private static bool _asked;

    /// <summary>
    /// The scene transition, the song select page, the language and the score save, each patched
    /// once; a hook that cannot be made logs once and leaves the rest going.
    /// </summary>
    internal static void Install()
    {
        if (_asked) return;
        _asked = true;
        // The transition is followed before the game leaves its scene; the rest once the game's own
        // work is done.
        Hook("SceneManager", "Transition", "ifapp.Game.Scenes", nameof(TransitionPrefix), true, "the scene transition");
        Hook("SongSelectScene", "OnPageArrived", "ifapp.Game.Scenes", nameof(PagePostfix), false, "the song select page");
        Hook("GameSettings", "set_Language", "ifapp.Game.Data", nameof(LanguagePostfix), false, "the language setting");
        Hook("GameResultsV4", "Save", "ifapp.Game.Data", nameof(SavedPostfix), false, "the score save");
        if (!LevelLabelHooks.Install(out int installed, out int attempted) || installed < attempted)
            ModLog.WarnRelease($"level labels: {installed} of {attempted} hooks took; the rest keep the game's labels");
        if (!Credit.Install())
            ModLog.WarnRelease("the chart designer credit is off: the transition is not hooked");
    }

    private static void Hook(string type, string method, string namespaze, string handler, bool before, string what)
    {
        System.Reflection.MethodInfo? target = HarmonyHooks.Target(type, method, namespaze);
        System.Reflection.MethodInfo? mine = HarmonyHooks.Handler(typeof(Hooks), handler);
        if (target == null)
            ModLog.Error(what + " was not found; it is not hooked");
        else
            HarmonyHooks.Patch(target, before ? mine : null, before ? null : mine);
    }

    // Every change of scene: the replay session follows it, and entering song select takes in a
    // changed charts folder.
    private static void TransitionPrefix(string from, string to)
    {
        try
        {
            if (from == "ResultsScene") ReplayCore.OnLeavingResults();
            ReplayCore.OnTransition(from, to);
            CustomSongCore.OnSceneTransition(to);
        }
        catch (Exception e) { ModLog.Error("the scene transition failed: " + ModLog.Describe(e)); }
    }

    private static void PagePostfix() => CustomSongCore.PageArrived();

    // The game loads its own pack names again for the new language, so the custom packs' names are
    // written again, and the credit is written again in the new language.
    private static void LanguagePostfix()
    {
        try
        {
            CustomSongCore.InvalidateVisualTables();
            Credit.Relanguage();
            if (PackText.TryGetVisuals(out nint assets))
                CustomSongCore.ApplyVisualsTo(assets);
        }
        catch (Exception e) { ModLog.Error("the pack names could not be written again: " + ModLog.Describe(e)); }
    }

    private static void SavedPostfix()
    {
        try { CustomSongCore.RescanResults(); }
        catch (Exception e) { ModLog.Error("the saved results could not be read: " + ModLog.Describe(e)); }
    }

    /// <summary>Every Harmony patch and native hook the plug-in made is released.</summary>
    internal static void Uninstall()
    {
        ChartCodec.Detach();
        AutoHooks.Uninstall();
        AutoSwitchHook.Detach();
        AutoRowHooks.Detach();
        LevelLabelHooks.Uninstall();
        SceneControl.Uninstall();
        ReplayScreen.Uninstall();
        HarmonyHooks.UnpatchAll();
        _asked = false;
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
