using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using HarmonyLib;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace CustomSong;

/// <summary>
/// The chart's own rating on the game's on-screen difficulty labels: the
/// large and small song cards, the difficulty buttons, the in-game HUD, the
/// transition, the results jacket and the pack screen's cards. Ratings come
/// from the song catalog; a chart it does not know keeps the game's label.
/// </summary>
internal static partial class LevelLabel
{
    // Field offsets on the song cards, the difficulty button, the HUD and the transition container.
    private const int CardLevels = 0xA8;
    private const int CardTitles = 0x90;
    private const int CardArtists = 0xA0;

    private const int ButtonLevels = 0x48;
    private const int HudLevels = 0x68;
    private const int HudTitle = 0x30;

    private const int TransitionLevels = 0x90;

    private const int SmallCardLevel = 0x98;

    private const int SmallCardTitle = 0x50;

    // Field offsets on the results jacket.
    private const int ResultsNode = 0x58;   // ResultsJacketContainer: jacket container
    private const int ResultsTexts = 0x68;

    private static bool _viewModelResolved;

    // Field offsets on a text: its font and its localization.
    private const int TextFont = 0x20;
    private const int TextLocalization = 0x120;

    private static nint _levelFamily;

    private static readonly Dictionary<nint, (nint Song, int Index)> Borrowed = new();
    private static readonly List<nint> Donors = new();
    private static readonly Dictionary<nint, int> DonorLocalization = new();

    private const int SelectedId = 0x19C;     // SongListItem: UShort _CId
    private const int SelectedDifficulty = 0x19E; // SongListItem: Byte _Flag

    // The pack screen's card fields.
    private const int PackCardRating = 0x38;
    private const int PackCardNames = 0x80;

    private static int _viewModelSong = -1;
    private static int _viewModelDifficulty = -1;

    private static int _diagnosed;
    private static int _errors;
    private static string? _said;

    private static bool ResolveViewModel()
    {
        if (_viewModelResolved) return true;
        _viewModelSong = FieldResolver.Field("_SH", "_WEb");
        _viewModelDifficulty = FieldResolver.Field("_SH", "_xEb");
        // Nothing is marked resolved, so both names are looked up again on the next call.
        if (_viewModelSong < 0 || _viewModelDifficulty < 0)
        {
            ModLog.WarnRelease("level labels: the song card's view model could not be read by name; the card and the strip keep their numbers");
            return false;
        }
        _viewModelResolved = true;
        return true;
    }

    private static void Say(string place, string id, int index, string label)
    {
        string line = $"{place}: {id} [{Name(index)}] -> '{label}'";
        // Only a repeat of the immediately previous line is suppressed; two lines that alternate
        // are each recorded.
        if (line == _said) return;
        _said = line;
    }

    private static string Name(int index) => index switch
    {
        0 => "MIN",
        1 => "EVO",
        2 => "ULT",
        3 => "FBD",
        _ => "?",
    };

    /// <summary>
    /// The catalog's difficulty index for a game difficulty flag.
    /// </summary>
    internal static int IndexOf(byte flag) => SongCatalog.DifficultyIndexOf(flag);

    /// <summary>The chart's special label for the difficulty, or null; rating receives the catalog's rating (0 when unknown).</summary>
    private static string? LabelOf(string baseName, int index, out int rating)
    {
        rating = 0;
        // A negative index or an empty name gives no label and a rating of 0.
        if (index < 0 || string.IsNullOrEmpty(baseName)) return null;
        if (!SongCatalog.TryByName(baseName, out var chart)) return null;
        // A missing level array reads as 0; an index past its end throws.
        int value = chart.Level?[index] ?? 0;
        // The rating comes back even when no special label is returned.
        rating = value;
        // A rating of 0 or below means no chart, so any special label is ignored.
        if (value <= 0) return null;
        string? special = chart.Special?[index];
        // A rated chart without a special label still returns null; its rating reaches the caller
        // through rating.
        if (!string.IsNullOrEmpty(special)) return special;
        return null;
    }

    /// <summary>
    /// The first live text in the array.
    /// </summary>
    private static nint FirstText(nint array)
    {
        int length = WidgetText.ArrayLength(array);
        for (int i = 0; i < length; i++)
        {
            nint text = WidgetText.Element(array, i);
            // Dead or empty slots are skipped; zero comes back when none is live.
            if (Memory.LooksLikeObject(text)) return text;
        }
        return IntPtr.Zero;
    }

    private static string Shorten(string text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        // Twenty-four characters are kept plus an ellipsis, so a 30-character text becomes 25
        // characters.
        return text.Length > 24 ? text.Substring(0, 24) + "…" : text;
    }

    /// <summary>A font donor for labels that carry more than ASCII.</summary>
    private static nint DonorFor(string label) =>
        NeedsMoreThanAscii(label) && Donors.Count > 0 ? Donors[0] : IntPtr.Zero;

    /// <summary>Whether the label carries characters beyond printable ASCII.</summary>
    private static bool NeedsMoreThanAscii(string label)
    {
        if (string.IsNullOrEmpty(label)) return false;
        foreach (char ch in label)
        {
            // Tilde is 126, so "~" does not count while "é" (233) does; control characters below
            // 32 never count.
            if (ch > 126) return true;
        }
        return false;
    }

    private static void Guard(string what, Exception e)
    {
        _errors++;
    }
}
