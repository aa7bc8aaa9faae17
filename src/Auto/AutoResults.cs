using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace CustomSong.Auto;

/// <summary>
/// The results screen after an autoplayed run: its clear text says autoplay played it, and its
/// particles stay off while they are blocked.
/// </summary>
internal static class AutoResults
{
    private const string Screens = "ifapp.Game.Scenes";
    private const string Scene = "ResultsScene";
    private const string ClearField = "_clearType", ParticlesField = "_particles";
    private const string Word = "AUTO PLAY";

    private static nint _scene, _marked;
    private static bool _blocked, _logged;
    // Looked up by name on first use; negative when the screen has no such field.
    private static int _clear = int.MinValue, _particles = int.MinValue;

    /// <summary>Follows the results screen through its update.</summary>
    internal static void Install()
    {
        if (!HarmonyHooks.Patch(HarmonyHooks.Target(Scene, "Update", Screens),
                postfix: HarmonyHooks.Handler(typeof(AutoResults), nameof(UpdatePostfix))))
            ModLog.Error("autoplay: the results screen could not be hooked; it will not show autoplay");
    }

    private static void UpdatePostfix(Il2CppObjectBase __instance) => _scene = HarmonyHooks.Pointer(__instance);

    /// <summary>Every frame: the results screen up shows an autoplayed run as such.</summary>
    internal static void Poll()
    {
        if (!Memory.LooksLikeObject(_scene))
            return;
        try
        {
            if (_clear == int.MinValue)
            {
                _clear = FieldResolver.Field(Scene, ClearField);
                _particles = FieldResolver.Field(Scene, ParticlesField);
            }
            nint particles = _particles < 0 ? IntPtr.Zero : Memory.Ptr(_scene + _particles);
            if ((_blocked || AutoMark.Ran) && Memory.LooksLikeObject(particles))
                new Component(particles).gameObject.SetActive(false);
            if (!AutoMark.Ran || _marked == _scene || _clear < 0)
                return;
            _marked = _scene;
            SetText(Memory.Ptr(_scene + _clear), Word);
        }
        catch (Exception e)
        {
            if (!_logged)
                ModLog.Error("autoplay: the results screen could not be marked: " + ModLog.Describe(e));
            _logged = true;
        }
    }

    /// <summary>Whether the next results keep their particles off.</summary>
    internal static void BlockParticles(bool block) => _blocked = block;

    /// <summary>Shows the words on one of the game's texts, through its own setter.</summary>
    internal static void SetText(nint text, string words) => AutoRow.Write(text, words);
}
