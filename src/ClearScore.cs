using System;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace CustomSong;

/// <summary>
/// Clear score: a row on the settings panel that, after the game's own
/// confirmation prompt, removes the picked chart's history entries and its
/// high score from the score store and saves it.
/// </summary>
internal static partial class ClearScore
{
    // The native method that builds one settings row.
    private const int RvaAddRow = 0x6F4EB0;

    // The size of one text parameter in the row's span.
    /// <summary>
    /// Eighty bytes is 0x50, the same size the text writer uses for one text parameter.
    /// </summary>
    private const int TextSize = 80;

    // Native helpers: add a row to the built settings menu, create a text,
    // set a text.
    private static unsafe delegate* unmanaged[Cdecl]<nint, nint, nint, nint, void> _addRow;
    private static unsafe delegate* unmanaged[Cdecl]<nint, nint, nint> _createText;
    private static unsafe delegate* unmanaged[Cdecl]<nint, nint, int, void> _setText;

    private static bool _asked;
    private static bool _failed;
    private static bool _said;

    /// <summary>The row's caption.</summary>
    private const string Caption = "清除成绩";

    private const int ClosureAction = 0x60;            // the built handlers' own action

    /// <summary>The picked chart a confirmed clear removes.</summary>
    private static ushort _songId;
    private static byte _flag;
    private static bool _aimed;

    // The chart's high-score key.
    private static byte[] _key = null!;

    // Field offsets of the screen and its selected item.
    private const int SongList = 0x188;                // ResultsScreen.SongList
    private const int SelectedId = 0x19C;              // SongListItem: UShort _CId
    /// <summary>
    /// The difficulty byte sits right after the two-byte id: 0x19C + 2 = 0x19E.
    /// </summary>
    private const int SelectedDifficulty = 0x19E;      // SongListItem: Byte _Flag
    private const int TitleBlock = 0x128;              // the title's TrackedTextBlock
    private const int BodyBlock = 0x178;               // the body's TrackedTextBlock
    private const int HeadingText = 0xB8;
    private const int SecondText = 0xC0;

    /// <summary>The confirmation prompt's question.</summary>
    private const string Question = "确定删除该谱成绩？";

    // The score table's history list and high-score dictionary, and a result's fields.
    private const int ResultsHistory = 0x18;           // _tovMNAF._ufL
    private const int ResultsHighscores = 0x10;        // _tovMNAF._cDM
    private const int ResultSong = 0x0;                // _wovMNAF: ushort _lxM
    /// <summary>
    /// The difficulty sits right after the two-byte song id at offset 0, so 0 + 2 = 0x2.
    /// </summary>
    private const int ResultDifficulty = 0x2;          // _wovMNAF: Methods._b

    // The list's own getters: length, element, and removal at an index.
    private const int RvaLength = 0x4FF8F0;
    private const int RvaItem = 0xF9BB40;              // _wovMNAF _hOM(_i)
    private const int RvaRemoveAt = 0xF9B520;          // _wovMNAF _lOM(_i)
    private static unsafe delegate* unmanaged[Cdecl]<nint, int> _length;
    private static unsafe delegate* unmanaged[Cdecl]<nint, int, nint> _item;
    private static unsafe delegate* unmanaged[Cdecl]<nint, int, void> _removeAt;

    internal static void AfterMenuBuilt(Il2CppObjectBase __instance)
    {
        // Once a failure is recorded, later menu builds no longer try to add the row.
        if (_failed) return;
        // Resolve is asked again on every build until it succeeds.
        if (!Resolve()) return;
        try
        {
            nint self = HarmonyHooks.Pointer(__instance);
            // The pointer is checked before Add writes anything into the native menu.
            if (!Memory.LooksLikeObject(self)) return;

            Add(self);
            if (!_said) { _said = true; }
        }
        catch (Exception e) { Fail(ModLog.Describe(e)); }
    }

    /// <summary>
    /// Patches the settings container's menu build, then the answer and the
    /// confirm actions; false when any of them could not be patched.
    /// </summary>
    internal static bool Install()
    {
        MethodInfo? menuBuild = HarmonyHooks.Target("TutorialReplayContainer", "_vJ", "ifapp.Game.Scenes");
        if (menuBuild == null) return false;
        // With && short-circuiting, the answer and confirm patches are tried only after the menu
        // patch took.
        return HarmonyHooks.Patch(menuBuild, null, HarmonyHooks.Handler(typeof(ClearScore), nameof(AfterMenuBuilt)), null) && InstallAnswer();
    }

    /// <summary>
    /// Patches the confirmation sheet's own action, which handles each picked option.
    /// </summary>
    private static bool InstallAnswer()
    {
        MethodInfo? act = HarmonyHooks.Target("TutorialReplayContainer._LB", "_dk", "ifapp.Game.Scenes");
        if (act == null) return false;
        // The confirm patch is likewise tried only after this one took.
        return HarmonyHooks.Patch(act, null, HarmonyHooks.Handler(typeof(ClearScore), nameof(AfterPress)), null) && InstallConfirm();
    }

    /// <summary>
    /// Patches the same sheet's confirm entry.
    /// </summary>
    private static bool InstallConfirm()
    {
        MethodInfo? confirm = HarmonyHooks.Target("TutorialReplayContainer._LB", "_Dk", "ifapp.Game.Scenes");
        if (confirm == null) return false;
        return HarmonyHooks.Patch(confirm, null, HarmonyHooks.Handler(typeof(ClearScore), nameof(AfterConfirm)), null);
    }

    /// <summary>
    /// Removes the aimed chart's history entries and high score from the score
    /// store, saves it and clears the aim.
    /// </summary>
    private static void Forget()
    {
        // Returning here leaves the aim set, so a later call can still clear the chart once the
        // store is read.
        if (!ScoreStore.Ready) return; // before the score store is read
        // Only an aimed chart is cleared, and the aim is dropped below, so a second call removes
        // nothing more.
        if (!_aimed) return;
        ForgetHistory(ScoreStore.Table, _songId, _flag);
        ForgetHighscore(ScoreStore.Table, _key);
        // One save covers both removals.
        ScoreStore.Save();
        // The aim is dropped last, so an exception in either removal leaves it set.
        _aimed = false;
    }

    private static unsafe bool HistoryMethods()
    {
        // The three methods are resolved and cached together.
        if (_length != null && _item != null && _removeAt != null) return true;
        nint getLength = Generic("get_Length", 0);
        nint getItem = Generic("get_Item", 1);
        nint removeAt = Generic("RemoveAt", 1);
        // If any one is missing, none is stored, so the three stay in step.
        if (getLength == IntPtr.Zero || getItem == IntPtr.Zero || removeAt == IntPtr.Zero) return false;
        // Each resolved value is read as a pointer whose first word is the callable native entry.
        _length = (delegate* unmanaged[Cdecl]<nint, int>)*(nint*)getLength;
        _item = (delegate* unmanaged[Cdecl]<nint, int, nint>)*(nint*)getItem;
        _removeAt = (delegate* unmanaged[Cdecl]<nint, int, void>)*(nint*)removeAt;
        return true;
    }
    private static nint Modal()
    {
        // Any missing step returns zero.
        nint modalClass = FieldResolver.ClassPointer("UiModal");
        if (modalClass == IntPtr.Zero) return IntPtr.Zero;
        nint statics = FieldResolver.Statics(modalClass);
        if (statics == IntPtr.Zero) return IntPtr.Zero;
        // The first word of the class statics is read as the instance.
        return Memory.Ptr(statics);
    }

    private static void Fail(string why)
    {
        // Only the first failure is recorded.
        if (_failed) return;
        _failed = true;
        ModLog.Error("clear score: " + why + "; the row is left out");
    }
}
