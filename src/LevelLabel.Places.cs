using System.Globalization;
using Il2CppInterop.Runtime;

namespace CustomSong;

internal static unsafe partial class LevelLabel
{
    private const int SongBase = 0x20;      // SongInfo: the song's base name
    private const string ViewModel = "_SH"; // song select's view model: the selected song and difficulty

    /// <summary>The large song card: its song at the selected difficulty.</summary>
    internal static void Card(nint self, nint current)
    {
        Donate(FirstText(Memory.Ptr(self + CardTitles)));
        if (!Selected(out _, out int index)) return;
        Label("card", Memory.Ptr(self + CardLevels), current, ItemName(current), index);
    }

    /// <summary>The difficulty button: the selected song at the selected difficulty.</summary>
    internal static void Button(nint self, int level)
    {
        if (!Selected(out ushort id, out int index)) return;
        Label("button", Memory.Ptr(self + ButtonLevels), IntPtr.Zero, SongCatalog.BaseNameOf(id), index);
    }

    /// <summary>The in-game HUD.</summary>
    internal static void Hud(nint self, nint songInfo, byte difficulty)
    {
        Donate(Memory.Ptr(self + HudTitle));
        Label("hud", Memory.Ptr(self + HudLevels), songInfo, SongName(songInfo), IndexOf(difficulty));
    }

    /// <summary>The song strip's small card: its song at the selected difficulty.</summary>
    internal static void SmallCard(nint self, nint current)
    {
        Donate(Memory.Ptr(self + SmallCardTitle));
        if (!Selected(out _, out int index)) return;
        LabelOne("strip", Memory.Ptr(self + SmallCardLevel), current, ItemName(current), index);
    }

    /// <summary>The results jacket.</summary>
    internal static void Results(nint self, nint songInfo, byte difficulty)
    {
        nint node = Memory.Ptr(self + ResultsNode);
        if (!Memory.LooksLikeObject(node)) return;
        Label("results", Memory.Ptr(node + ResultsTexts), songInfo, SongName(songInfo), IndexOf(difficulty));
    }

    /// <summary>The pack screen's card: its item's song and difficulty.</summary>
    internal static void PackCard(nint self, nint current)
    {
        if (!Memory.LooksLikeObject(current)) return;
        Donate(FirstText(Memory.Ptr(self + PackCardNames)));
        LabelOne("pack", Memory.Ptr(self + PackCardRating), current, ItemName(current), IndexOf(*(byte*)(current + SelectedDifficulty)));
    }

    /// <summary>The transition.</summary>
    internal static void Transition(nint self, nint songInfo, byte difficulty, string place) =>
        Label(place, Memory.Ptr(self + TransitionLevels), songInfo, SongName(songInfo), IndexOf(difficulty));

    /// <summary>Gives the text its own font back; true when it had a borrowed one.</summary>
    internal static bool ReleaseFont(nint text)
    {
        if (!Borrowed.Remove(text)) return false;
        *(nint*)(text + TextFont) = _levelFamily;
        return true;
    }

    /// <summary>
    /// Every text of the array shows the chart's special label; without one its rating's digits
    /// come back, and a chart the catalog does not know keeps the game's label.
    /// </summary>
    private static void Label(string place, nint texts, nint song, string baseName, int index)
    {
        string? special = LabelOf(baseName, index, out int rating);
        if (special == null)
        {
            if (WidgetText.RestoreTexts(texts, rating) > 0)
                Say(place, baseName, index, rating.ToString(CultureInfo.InvariantCulture));
            return;
        }
        int length = WidgetText.ArrayLength(texts);
        for (int i = 0; i < length; i++)
            Put(WidgetText.Element(texts, i), special, song, index);
        Say(place, baseName, index, special);
    }

    /// <summary>One text: the special label, else the rating's digits, else the game's label.</summary>
    private static void LabelOne(string place, nint text, nint song, string baseName, int index)
    {
        if (!Memory.LooksLikeObject(text)) return;
        string? label = LabelOf(baseName, index, out int rating) ??
            (rating > 0 ? rating.ToString(CultureInfo.InvariantCulture) : null);
        if (label == null)
        {
            ReleaseFont(text);
            return;
        }
        Put(text, label, song, index);
        Say(place, baseName, index, label);
    }

    // A label beyond ASCII borrows a donor's font; any other gives a borrowed font back.
    private static void Put(nint text, string label, nint song, int index)
    {
        if (!Memory.LooksLikeObject(text)) return;
        nint donor = DonorFor(label);
        if (Memory.LooksLikeObject(donor))
        {
            if (!Borrowed.ContainsKey(text))
                _levelFamily = Memory.Ptr(text + TextFont);
            *(nint*)(text + TextFont) = Memory.Ptr(donor + TextFont);
            Borrowed[text] = (song, index);
            WidgetText.Write(text, label);
            return;
        }
        if (ReleaseFont(text) || !WidgetText.Shows(text, label))
            WidgetText.Write(text, label);
    }

    // Title texts carry the song's own script, so their font is the donor.
    private static void Donate(nint text)
    {
        if (Donors.Count == 0 && Memory.LooksLikeObject(text))
            Donors.Add(text);
    }

    /// <summary>The view model's selected song id and difficulty index.</summary>
    private static bool Selected(out ushort id, out int index)
    {
        id = 0;
        index = -1;
        if (!ResolveViewModel()) return false;
        nint statics = FieldResolver.Statics(FieldResolver.ClassPointer(ViewModel));
        if (statics == IntPtr.Zero) return false;
        id = *(ushort*)(statics + _viewModelSong);
        index = IndexOf(*(byte*)(statics + _viewModelDifficulty));
        return true;
    }

    private static string? ItemName(nint item) =>
        Memory.LooksLikeObject(item) ? SongCatalog.BaseNameOf(*(ushort*)(item + SelectedId)) : null;

    private static string? SongName(nint songInfo) =>
        Memory.LooksLikeObject(songInfo) ? IL2CPP.Il2CppStringToManaged(Memory.Ptr(songInfo + SongBase)) : null;
}
