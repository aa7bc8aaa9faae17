/*
 * Adds the replay controls to the results screen and ends replay runs. Poll runs once per frame:
 * it advances the return counters, performs a return that was requested, drops cached scene
 * pointers once they no longer look like objects, and relabels the retry button while shift is
 * held and a recording exists. ReturnToResults stops playback and tries two ways of ending
 * gameplay. While _skipping is set, patched prefixes skip the results splash and release a pending
 * wait, and these flags clear through Finished, Forget or a 600-poll limit. Install applies its
 * patches only once per install.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using CustomSong.Auto;
using UnityEngine;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace CustomSong.Replay;

/// <summary>
/// Results-screen side of the replay: while shift is held and a recording exists,
/// the retry button is relabelled, and a retry started then plays the recording
/// back. At the end of a replay the run is finished and the game returns to its
/// results.
/// </summary>
internal static partial class ReplayScreen
{
    internal const int TabKey = 3;

    private static bool _asked;

    /// <summary>
    /// These are the key codes passed to KeyDown; either shift key counts.
    /// </summary>
    private const int LeftShiftKey = 51;
    private const int RightShiftKey = 52;
    // Fallback field offsets, used when a field cannot be resolved by name.
    private const int RetryFallback = 0x100;
    private const int TextMappingFallback = 0xB0;
    private const int RetryTextsFallback = 0x100;
    private const int InstanceFallback = 0x10;
    private const int KeyboardStateFallback = 0x50;
    /// <summary>
    /// These cached native pointers are checked on every Poll, and all cached state is forgotten
    /// once either one stops looking like an object.
    /// </summary>
    private static nint _scene, _retry;
    private static nint[] _texts;                 // the texts on the retry button
    private static string[] _originals;           // their original text, restored on release
    private static bool _swapped;
    private static bool _lastShift;
    private static bool _labelProbed;
    private static bool _labelWarned;
    private static bool _updateSeen;
    private static bool _returnRequested;
    private static bool _finishing;
    private static int _finishFrames;
    private static bool _seeked;
    /// <summary>
    /// Once more polls than this have passed, finishing and skipping are cleared even if Finished
    /// never arrives.
    /// </summary>
    private const int FinishFrames = 600;
    private static bool _skipping;
    private static int _returnFrames;
    private static bool _returnLogged;
    private static bool _returnReported;
    private static bool _encounterLogged;
    private static byte[] _resultBlock;
    private const int ResultBlockSize = 96;
    private static byte[] _encounterBlock;
    private const int EncounterBlockSize = 72;
    private static byte[] _scalars;
    private const int ScalarFrom = 0xA8;
    private const int ScalarTo = 0x100;

    internal static void Install()
    {
        if (_asked) return;
        _asked = true;
        HarmonyHooks.Patch(
            HarmonyHooks.Target("ResultsScene", "Update", "ifapp.Game.Scenes"),
            postfix: HarmonyHooks.Handler(typeof(ReplayScreen), "UpdatePostfix"));
        HarmonyHooks.Patch(
            HarmonyHooks.Target("UIButton", "_lSA", "ifapp.Game.UI.Common"),
            prefix: HarmonyHooks.Handler(typeof(ReplayScreen), "ClickedPrefix"));
        HarmonyHooks.Patch(
            HarmonyHooks.Target("ResultsSplashContainer", "_xM", "ifapp.Game.Scenes"),
            prefix: HarmonyHooks.Handler(typeof(ReplayScreen), "SplashDonePrefix"));
        HarmonyHooks.Patch(
            HarmonyHooks.Target("ResultsSplashContainer", "_yM", "ifapp.Game.Scenes"),
            prefix: HarmonyHooks.Handler(typeof(ReplayScreen), "SplashStartPrefix"));
        HarmonyHooks.Patch(
            HarmonyHooks.Target("_KG", "get_keepWaiting", "_k"),
            prefix: HarmonyHooks.Handler(typeof(ReplayScreen), "KeepWaitingPrefix"));
        HarmonyHooks.Patch(
            HarmonyHooks.Target("StoryIdentifier", "_ePA", "ifapp.Game.Data.Story"),
            postfix: HarmonyHooks.Handler(typeof(ReplayScreen), "EncounterComputedPostfix"));
    }

    /// <summary>
    /// While skipping, returning false stops the splash from starting.
    /// </summary>
    private static bool SplashStartPrefix()
    {
        return !_skipping;
    }

    /// <summary>
    /// After a replay has run, the splash reports itself done without running the original.
    /// </summary>
    private static bool SplashDonePrefix(ref bool __result)
    {
        if (!ReplayCore.Ran) return true;

        __result = true;
        return false;
    }

    /// <summary>
    /// While skipping, keepWaiting reports false so that whatever yields on it continues at once.
    /// </summary>
    private static bool KeepWaitingPrefix(ref bool __result)
    {
        if (!_skipping) return true;
        __result = false;
        return false;
    }

    internal static void Uninstall()
    {
        // A later Install patches again.
        _asked = false;
        Forget();
    }

    private sealed class ArrayBlock
    {
        internal int Offset;
        internal byte[] Bytes;
        internal int Length;
    }

    private static ArrayBlock[] _arrays;
    /// <summary>
    /// A null array gives "none"; otherwise each block's length is joined with slashes, so blocks
    /// of length 12 and a block without bytes give "12/none".
    /// </summary>
    private static string Describe(ArrayBlock[] blocks)
    {
        if (blocks == null) return "none";
        var parts = new List<string>(blocks.Length);
        foreach (var b in blocks) parts.Add(b.Bytes == null ? "none" : b.Length.ToString());
        return string.Join("/", parts);
    }

    private static nint ResultsStatics()
    {
        nint def = MethodResolver.ClassByFullName("ifapp.Game.Scenes", "ResultsScene");
        // This returns zero when the results class cannot be found; otherwise it returns the
        // class's static-field area.
        return def == nint.Zero ? nint.Zero : FieldResolver.Statics(def);
    }

    private static void Counts(string name, nint at)
    {
    }

    /// <summary>
    /// Only a flag is set here. The transition itself runs on the next Poll, where any exception it
    /// throws is logged.
    /// </summary>
    internal static void RequestReturn()
    {
        _returnRequested = true;
    }

    internal static void Finished()
    {
        if (_returnFrames > 0 && !_returnLogged)
        {
            _returnLogged = true;
        }
        _finishing = false;
        _skipping = false;
    }

    /// <summary>
    /// Clearing _originals means the next swap reads the button's texts afresh. _labelWarned,
    /// _lastShift, _seeked and _finishFrames are left as they are.
    /// </summary>
    internal static void Forget()
    {
        _scene = nint.Zero; _retry = nint.Zero; _texts = null; _originals = null;
        _swapped = false; _labelProbed = false;
        _returnRequested = false;
        _finishing = false;
        _skipping = false;
        _returnFrames = 0; _returnLogged = false; _returnReported = false;
        _encounterLogged = false;
    }

    /// <summary>
    /// Ends a running replay and sends the game to its results. If neither way of
    /// finishing the run works, the replay goes on playing.
    /// </summary>
    internal static void ReturnToResults()
    {
        if (!ReplayCore.Playing) return;
        if (!ResultsSkip.GameplayRunning) return;
        // Playback is cleared before either attempt and set back below if both fail.
        ReplayCore.Playing = false;
        _finishing = true;
        _finishFrames = 0;
        _skipping = true;
        _returnFrames = 1;
        _returnLogged = false; _returnReported = false;
        _encounterLogged = false;
        // This is the first way of ending gameplay. If it succeeds, audio is also told to finish,
        // and _seeked records whether that worked so Poll can retry at poll 30.
        if (ResultsSkip.FinishGameplay())
        {
            _seeked = AudioOffset.FinishNow();
            return;
        }
        // This is the second way: finishing the audio alone.
        if (AudioOffset.FinishNow())
        {
            _seeked = true;
            return;
        }
        // Both ways failed, so every flag set above is undone and the replay keeps playing.
        _finishing = false;
        _skipping = false;
        _returnFrames = 0;
        ReplayCore.Playing = true;
    }

    /// <summary>Offset of a field looked up by name, or `fallback` when it cannot be found.</summary>
    private static int FieldOffset(nint klass, string name, int fallback)
    {
        // A missing field or any exception yields the fallback; for example, an unknown name with
        // fallback 0x100 returns 0x100.
        try
        {
            nint field = IL2CPP.il2cpp_class_get_field_from_name(klass, name);
            if (field == nint.Zero) return fallback;
            return (int)IL2CPP.il2cpp_field_get_offset(field);
        }
        catch (Exception)
        {
            return fallback;
        }
    }

    internal static void Poll()
    {
        // This counts polls since a return began, starting from 1.
        if (_returnFrames > 0) _returnFrames++;
        if (_returnRequested)
        {
            _returnRequested = false;
            try { ReturnToResults(); }
            catch (Exception e)
            {
                ModLog.Error("replay: the return transition threw: " + ModLog.Describe(e));
            }
        }
        if (_finishing)
        {
            _finishFrames++;
            // There is one retry of the audio finish, 30 polls after the return began.
            if (!_seeked && _finishFrames == 30)
                _seeked = AudioOffset.FinishNow();
            if (_finishFrames > FinishFrames)
                _finishing = _skipping = false;
        }
        if (_scene == nint.Zero) return;
        try
        {
            // Exceptions from these checks or from the label swap are swallowed.
            if (!Memory.LooksLikeObject(_scene))
            {
                Forget();
                return;
            }
            if (_retry == nint.Zero || !Memory.LooksLikeObject(_retry))
            {
                Forget();
                return;
            }
            CheckShift();
        }
        catch (Exception) { }
    }

    /// <summary>A retry started with shift held plays the recording back.</summary>
    internal static void RetryStarting()
    {
        // Playback is queued only when a recording exists and shift is held as the retry starts.
        if (!ReplayCore.HasRecording) return;
        if (!ShiftHeld) return;
        ReplayCore.Pending = true;
    }

    internal static bool ShiftHeld => KeyDown(LeftShiftKey) || KeyDown(RightShiftKey);

    private static void CheckShift()
    {
        bool down = ShiftHeld;
        _lastShift = down;
        bool wanted = down && ReplayCore.HasRecording;
        // Swap runs only when the wanted state changes. Holding shift with a recording calls
        // Swap(true) once, and releasing shift calls Swap(false).
        if (wanted == _swapped) return;
        Swap(replay: wanted);
    }

    private static void Swap(bool replay)
    {
        if (replay)
        {
            // If the texts cannot be found, _swapped stays false, so the next poll tries again.
            if (!ResolveTexts())
            {
                if (!_labelWarned)
                {
                    _labelWarned = true;
                }
                return;
            }
            _originals ??= new string[_texts.Length];
            for (int i = 0; i < _texts.Length; i++)
            {
                // Each original is captured only once, so repeated swaps never save the replay
                // label as an original.
                if (_originals[i] == null) _originals[i] = GetText(_texts[i]);
                AutoResults.SetText(_texts[i], "回放");
            }
            _swapped = true;
            return;
        }
        // Only slots that captured an original are restored, bounded by the shorter of the two
        // arrays.
        if (_originals != null)
            for (int i = 0; i < _texts.Length && i < _originals.Length; i++)
                if (_originals[i] != null) AutoResults.SetText(_texts[i], _originals[i]);
        _swapped = false;
    }

    /// <summary>
    /// Collects the FastText components under the retry button.
    /// </summary>
    private static void FromButton(List<nint> list)
    {
        if (!Memory.LooksLikeObject(_retry)) return;
        try
        {
            var go = new Component(_retry).gameObject;
            if (go == null) return;
            // Passing true includes inactive children. Only objects whose IL2CPP class name is
            // FastText are kept, and each pointer is added at most once.
            foreach (var c in go.GetComponentsInChildren<Component>(true))
            {
                if (c == null) continue;
                nint klass = IL2CPP.il2cpp_object_get_class(c.Pointer);
                if (klass == nint.Zero || IL2CPP.il2cpp_class_get_name_(klass) != "FastText") continue;
                if (!Memory.LooksLikeObject(c.Pointer)) continue;
                if (!list.Contains(c.Pointer)) list.Add(c.Pointer);
            }
        }
        catch (Exception e)
        {
            ModLog.WarnRelease("replay: the retry button's texts could not be read: " + ModLog.Describe(e));
        }
    }

    private static bool Active(nint text)
    {
        // Any failure while reading the object counts as inactive.
        try { return new Component(text).gameObject.activeInHierarchy; }
        catch (Exception) { return false; }
    }

    private static int _instanceOffset = -1;
    private static int _keyboardStateOffset = -1;

    private static nint _getText;
    private static nint _inputClass;
}
