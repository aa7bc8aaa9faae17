/*
 * Puts native detours on seven game methods that draw difficulty labels, so the game's own drawing
 * runs first and LevelLabel then relabels the result. Each Install* method resolves a target,
 * attaches a hook through Attach and keeps the hook's trampoline, which its detour calls to run
 * the original. Attach also records each target with its detour's address in _entries, and Check
 * uses that list to see whether any entry has since been redirected. Detour failures go to one
 * shared Guard that logs only the first, and Credit.Install counts as installed only while the
 * transition hook is attached.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using HarmonyLib;

namespace CustomSong;

/// <summary>
/// The native labelling hooks: the large and small song cards, the difficulty
/// button, the in-game HUD, the results jacket, the pack screen's cards and
/// the transition. Each runs the game's method first, then labels.
/// </summary>
internal static partial class LevelLabelHooks
{
    /// <summary>
    /// The namespaces passed to MethodResolver.ByRuntime to find each hooked class in Game.dll.
    /// </summary>
    private const string Scenes = "ifapp.Game.Scenes";
    private const string SongSelect = "ifapp.Game.Scenes.SongSelect";
    private const string GameUi = "ifapp.Game.Scenes.Game.UI";
    private const string Pack = "ifapp.Game";

    private const int RvaTransition = 0x47AE10; // SongSelectScene._dk

    // The hooks and their trampolines.
    private static NativeHook<CardFn>? _card;
    private static NativeHook<ButtonFn>? _button;
    private static NativeHook<HudFn>? _hud;
    private static NativeHook<SmallCardFn>? _smallCard;
    private static NativeHook<ResultsFn>? _results;
    private static NativeHook<TransitionFn>? _transition;
    private static NativeHook<PackCardFn>? _packCard;
    private static CardFn? _cardTramp;
    private static ButtonFn? _buttonTramp;
    private static HudFn? _hudTramp;
    private static SmallCardFn? _smallCardTramp;
    private static ResultsFn? _resultsTramp;
    private static TransitionFn? _transitionTramp;
    private static PackCardFn? _packCardTramp;

    /// <summary>
    /// One pair per attached hook: the patched entry and the detour address it should jump to, read
    /// by Check.
    /// </summary>
    private static readonly List<(nint Target, nint NativeAddress)> _entries = new();

    private static int _errors;

    /// <summary>
    /// Counts Check calls, so the entries are scanned only on every 120th call.
    /// </summary>
    private static int _checks;
    private static bool _reported;

    /// <summary>Installs every hook; reports how many were tried and how many took.</summary>
    internal static bool Install(out int installed, out int attempted)
    {
        int took = 0;
        int tried = 0;
        // Counts each installer's result: if five of the seven attach, installed is 5, attempted
        // is 7 and Install still returns true; it returns false only when none attached.
        void Count(bool ok)
        {
            tried++;
            if (ok) took++;
        }
        Count(InstallCard());
        Count(InstallButton());
        Count(InstallHud());
        Count(InstallSmallCard());
        Count(InstallResults());
        Count(InstallPackCard());
        Count(InstallTransition());
        installed = took;
        attempted = tried;
        return took > 0;
    }

    /// <summary>Detaches every hook and forgets their entries.</summary>
    internal static void Uninstall()
    {
        // Detaches each of the seven hooks that was attached; the null checks skip hooks whose
        // install failed.
        _card?.Detach();
        _button?.Detach();
        _hud?.Detach();
        _smallCard?.Detach();
        _results?.Detach();
        _packCard?.Detach();
        _transition?.Detach();
        _card = null;
        _button = null;
        _hud = null;
        _smallCard = null;
        _results = null;
        _packCard = null;
        _transition = null;
        // Clearing the entries stops Check from comparing against detours that are no longer
        // attached.
        _entries.Clear();
    }

    /// <summary>True while the transition's hook is attached.</summary>
    internal static bool WatchesTransition => _transition != null;

    private static bool Attach<T>(ref NativeHook<T>? hook, string label, nint target, Delegate detour)
        where T : Delegate
    {
        // A target that could not be resolved counts as a failed install, and no hook object is
        // created.
        if (target == IntPtr.Zero) return false;
        hook = new NativeHook<T>
        {
            Target = target,
            Detour = Marshal.GetFunctionPointerForDelegate(detour),
        };
        if (!hook.Attach())
        {
            // A hook that would not attach is dropped, so its field stays null and any later null
            // check treats it as absent.
            hook = null;
            return false;
        }
        // The delegate stays referenced because a pointer from
        // Marshal.GetFunctionPointerForDelegate is valid only while its delegate is alive; if it
        // were collected, native calls into the detour would jump to freed code.
        _kept.Add(detour);
        // The detour's address is recorded as the jump target Check expects at this entry.
        _entries.Add((target, Marshal.GetFunctionPointerForDelegate(detour)));
        return true;
    }

    /// <summary>
    /// Each delegate's parameters and the Cdecl convention must match the native method exactly,
    /// because the trampoline passes them straight through to the original code.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void ButtonFn(nint self, byte a, byte b, int level, byte c, byte d);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void CardFn(nint self, nint current, nint animation);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void HudFn(nint self, nint songInfo, byte difficulty, nint extra);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void SmallCardFn(nint self, int position, nint current);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void ResultsFn(nint self, nint songInfo, byte difficulty, nint extra);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void TransitionFn(nint self, nint songInfo, byte difficulty, nint result, byte k);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void PackCardFn(nint self, nint dataAccess, nint current);

    private static bool InstallCard()
    {
        nint target = MethodResolver.ByRuntime("LargeSongCard", "_OS", "Game.dll", SongSelect);
        if (!Attach(ref _card, "LargeSongCard._OS", target, new CardFn(CardDetour)))
            return false;
        // The trampoline runs the original method; each detour calls it first, so the game has
        // drawn its own label before it is overwritten.
        _cardTramp = _card!.Trampoline;
        return true;
    }

    private static bool InstallButton()
    {
        nint target = MethodResolver.ByRuntime("SongSelectDifficultyButton", "_Sp", "Game.dll", Scenes);
        if (!Attach(ref _button, "SongSelectDifficultyButton._Sp", target, new ButtonFn(ButtonDetour)))
            return false;
        _buttonTramp = _button!.Trampoline;
        return true;
    }

    private static bool InstallHud()
    {
        nint target = MethodResolver.ByRuntime("SongInfoContainer", "_qCA", "Game.dll", GameUi);
        if (!Attach(ref _hud, "SongInfoContainer._qCA", target, new HudFn(HudDetour)))
            return false;
        _hudTramp = _hud!.Trampoline;
        return true;
    }

    private static bool InstallSmallCard()
    {
        nint target = MethodResolver.ByRuntime("SmallSongCard", "_tS", "Game.dll", SongSelect);
        if (!Attach(ref _smallCard, "SmallSongCard._tS", target, new SmallCardFn(SmallCardDetour)))
            return false;
        _smallCardTramp = _smallCard!.Trampoline;
        return true;
    }

    private static bool InstallResults()
    {
        nint target = MethodResolver.ByRuntime("ResultsJacketContainer", "_wm", "Game.dll", Scenes);
        if (!Attach(ref _results, "ResultsJacketContainer._wm", target, new ResultsFn(ResultsDetour)))
            return false;
        _resultsTramp = _results!.Trampoline;
        return true;
    }

    private static bool InstallPackCard()
    {
        nint target = MethodResolver.ByRuntime("PackSongCardMember", "_pc", "Game.dll", Pack);
        if (!Attach(ref _packCard, "PackSongCardMember._pc", target, new PackCardFn(PackCardDetour)))
            return false;
        _packCardTramp = _packCard!.Trampoline;
        return true;
    }

    private static void ButtonDetour(nint self, byte a, byte b, int level, byte c, byte d)
    {
        // The original runs outside the try, so an exception from the game's own code is not
        // caught here, and the button keeps the game's drawing if labelling fails.
        _buttonTramp!(self, a, b, level, c, d);
        try
        {
            LevelLabel.Button(self, level);
        }
        catch (Exception e) { Guard("the difficulty button", e); }
    }

    private static void HudDetour(nint self, nint songInfo, byte difficulty, nint extra)
    {
        _hudTramp!(self, songInfo, difficulty, extra);
        try
        {
            LevelLabel.Hud(self, songInfo, difficulty);
        }
        catch (Exception e) { Guard("the in-game hud", e); }
    }

    private static void SmallCardDetour(nint self, int position, nint current)
    {
        _smallCardTramp!(self, position, current);
        try
        {
            LevelLabel.SmallCard(self, current);
        }
        catch (Exception e) { Guard("the song strip", e); }
    }

    private static void ResultsDetour(nint self, nint songInfo, byte difficulty, nint extra)
    {
        _resultsTramp!(self, songInfo, difficulty, extra);
        try
        {
            LevelLabel.Results(self, songInfo, difficulty);
        }
        catch (Exception e) { Guard("the results jacket", e); }
    }

    private static void PackCardDetour(nint self, nint dataAccess, nint current)
    {
        _packCardTramp!(self, dataAccess, current);
        try
        {
            LevelLabel.PackCard(self, current);
        }
        catch (Exception e) { Guard("the pack screen card", e); }
    }

    /// <summary>Labels the transition, then writes the results credit.</summary>
    private static void TransitionDetour(nint self, nint songInfo, byte difficulty, nint result, byte k)
    {
        // The original runs first, so the transition container is filled before its labels are
        // rewritten.
        _transitionTramp!(self, songInfo, difficulty, result, k);
        try
        {
            // Only labelling is guarded here; the credit call below runs even when labelling
            // throws, and any failure in it is handled by Credit itself.
            LevelLabel.Transition(self, songInfo, difficulty, "transition");
        }
        catch (Exception e) { Guard("the transition", e); }

        // The results credit, outside the label's guard.
        Credit.FromTransition(self, songInfo, difficulty);
    }

    /// <summary>Every 120th call, checks whether a hooked entry now jumps elsewhere; reported once.</summary>
    internal static void Check()
    {
        if (_reported) return;
        // The pre-increment makes calls 120, 240 and so on do the scan; the other calls return at
        // once.
        if (++_checks % 120 != 0) return;
        foreach (var (target, expected) in _entries)
        {
            nint current = NativeEntry.JumpTarget(target);
            // A zero result (the entry could not be read) or a jump to the detour's own address
            // means the hook still holds.
            if (current == IntPtr.Zero || current == expected) continue;
            // The first redirected entry sets _reported, and from then on Check returns at its
            // first line.
            _reported = true;
            return;
        }
    }

    /// <summary>
    /// _errors++ == 0 is true only on the first failure, so one line is logged while the counter
    /// keeps counting later failures.
    /// </summary>
    private static void Guard(string what, Exception e)
    {
        // Only the first failure is logged, as the hooks run on every redraw.
        if (_errors++ == 0) ModLog.Error($"level labels: {what} could not be labelled: {ModLog.Describe(e)}");
    }
}
