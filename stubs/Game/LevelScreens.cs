// The game's places that show a chart's level, each a native method the game calls through the
// detour table, which writes the level's digits into its FastTexts (arrays of texts where the
// offset names more than one):
// - song select: its view model _SH keeps the selected song id (_WEb, static 0x0) and difficulty
//   flag (_xEb, static 0x2); a SongListItem carries a song id (_CId, 0x19C) and a difficulty flag
//   (_Flag, 0x19E). The large song card (LargeSongCard._OS: titles 0x90, artists 0xA0, levels
//   0xA8) and the difficulty button (SongSelectDifficultyButton._Sp: levels 0x48) show the
//   selected chart, the strip's small cards (SmallSongCard._tS: title 0x50, level 0x98) each song
//   at the selected difficulty, the pack screen's cards (PackSongCardMember._pc: rating 0x38,
//   names 0x80) each song of the selected song's pack.
// - the transition when a song is opened (SongSelectScene._dk at image base + 0x47AE10: levels
//   0x90; its preview layer's illustration block at 0x2B0, a Constrained2D under the layer's row,
//   with a caption and the illustrator's name).
// - the play HUD (SongInfoContainer._qCA: title 0x30, levels 0x68).
// `songselect <song> <difficulty>` selects that chart after the list and prints these places.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.Runtime;
using UnityEngine;

namespace StandInGame;

internal static partial class Game
{
    private static void LevelCommands()
    {
        LevelScreens.Define();
        ResultsJacket.Define();
        Action<string[]> list = Commands["songselect"];
        Commands["songselect"] = words =>
        {
            list(words);
            if (words.Length > 2)
                LevelScreens.Select(words[1], words[2]);
        };
    }

    internal static unsafe nint SongInfo(Func<nint, bool> match)
    {
        nint all = _songs == 0 ? 0 : *(nint*)(_songs + 0x10);
        for (int i = 0; i < Mem.Length(all); i++)
            if (match(Mem.Element(all, i)))
                return Mem.Element(all, i);
        return 0;
    }

    internal static unsafe nint ShownSongs => *(nint*)(_songs + 0x18);

    internal static string DifficultyName(int d) => DifficultyNames[d];

    internal static string PackNameOf(int id) => PackName(id);
}

internal static unsafe class LevelScreens
{
    private const int RvaTransition = 0x47AE10;
    private const string SongSelect = "ifapp.Game.Scenes.SongSelect", Scenes = "ifapp.Game.Scenes";
    private const int ItemId = 0x19C, ItemFlag = 0x19E;
    private const int CardTitles = 0x90, CardArtists = 0xA0, CardLevels = 0xA8, ButtonLevels = 0x48;
    private const int SmallTitle = 0x50, SmallLevel = 0x98, PackRating = 0x38, PackNames = 0x80;
    private const int TransitionLevels = 0x90, LayerIllustrator = 0x2B0, HudTitle = 0x30, HudLevels = 0x68;
    private const int C2dText = 0x170, TextBuffer = 0x118;

    private static nint _viewModel, _itemClass, _cardClass, _buttonClass, _smallClass, _packCardClass, _sceneClass, _hudClass;
    private static nint _os, _sp, _ts, _pc, _qca;
    private static GameObject _ui, _row;
    private static nint _card, _button, _scene, _hud, _caption, _illustrator;

    /// <summary>The chart the player opened: its song and difficulty flag.</summary>
    internal static nint OpenSong;
    internal static byte OpenFlag;

    internal static void Define()
    {
        _viewModel = Class(SongSelect, "_SH", 0x10, ("_WEb", 0x0), ("_xEb", 0x2));
        _itemClass = Class(SongSelect, "SongListItem", 0x1A0, ("_CId", ItemId), ("_Flag", ItemFlag));
        _cardClass = Class(SongSelect, "LargeSongCard", 0xB0, ("_titles", CardTitles), ("_artists", CardArtists), ("_levels", CardLevels));
        _os = Method(_cardClass, "_OS", 2, (nint)(delegate* unmanaged[Cdecl]<nint, nint, nint, void>)&Os);
        _buttonClass = Class(Scenes, "SongSelectDifficultyButton", 0x50, ("_levels", ButtonLevels));
        _sp = Method(_buttonClass, "_Sp", 5, (nint)(delegate* unmanaged[Cdecl]<nint, byte, byte, int, byte, byte, void>)&Sp);
        _smallClass = Class(SongSelect, "SmallSongCard", 0xA0, ("_title", SmallTitle), ("_level", SmallLevel));
        _ts = Method(_smallClass, "_tS", 2, (nint)(delegate* unmanaged[Cdecl]<nint, int, nint, void>)&Ts);
        _packCardClass = Class("ifapp.Game", "PackSongCardMember", 0x88, ("_rating", PackRating), ("_names", PackNames));
        _pc = Method(_packCardClass, "_pc", 2, (nint)(delegate* unmanaged[Cdecl]<nint, nint, nint, void>)&Pc);
        _sceneClass = Class(Scenes, "SongSelectScene", LayerIllustrator + 8, ("_levels", TransitionLevels), ("_illustrator", LayerIllustrator));
        DetourTable.Register(Native.ImageBase + RvaTransition, (nint)(delegate* unmanaged[Cdecl]<nint, nint, byte, nint, byte, void>)&Dk);
        _hudClass = Class("ifapp.Game.Scenes.Game.UI", "SongInfoContainer", 0x70, ("_title", HudTitle), ("_levels", HudLevels));
        _qca = Method(_hudClass, "_qCA", 3, (nint)(delegate* unmanaged[Cdecl]<nint, nint, byte, nint, void>)&Qca);
    }

    internal static nint Class(string namespaze, string name, int size, params (string Name, int Offset)[] fields)
    {
        nint klass = Il2CppRegistry.DefineClass(Game.Image, namespaze, name, size, staticSize: 8);
        foreach ((string field, int offset) in fields)
            Il2CppRegistry.AddField(klass, field, offset);
        return klass;
    }

    private static nint Method(nint klass, string name, int parameters, nint code)
    {
        Il2CppRegistry.AddMethod(klass, name, parameters, code);
        return code;
    }

    // ---- the widgets and their texts ----------------------------------------------------------

    /// <summary>A FastText on a new node under the parent; it shows the string in its buffer.</summary>
    internal static nint Text(GameObject parent, string name)
    {
        GameObject go = new GameObject(name);
        go.transform.parent = parent.transform;
        return *(nint*)(StyleScene.TextBox(go, "") + C2dText);
    }

    internal static nint Texts(GameObject parent, string name)
    {
        nint array = Mem.Array(1, 8);
        Mem.SetElement(array, 0, Text(parent, name));
        return array;
    }

    internal static void Show(nint text, string words) => *(nint*)(text + TextBuffer) = IL2CPP.ManagedStringToIl2Cpp(words);

    internal static void ShowAll(nint texts, string words)
    {
        for (int i = 0; i < Mem.Length(texts); i++)
            Show(Mem.Element(texts, i), words);
    }

    internal static string Shown(nint text) => IL2CPP.Il2CppStringToManaged(*(nint*)(text + TextBuffer));

    internal static string First(nint texts) => Shown(Mem.Element(texts, 0));

    /// <summary>The game's own label: the chart's level, or "-".</summary>
    internal static string Level(nint song, int d)
    {
        nint charts = *(nint*)(song + 0x18);
        int level = d >= 0 && d < Mem.Length(charts) ? *(int*)Mem.At(charts, d, 0x30) : 0;
        return level > 0 ? level.ToString() : "-";
    }

    internal static int Index(byte flag) => flag == 0 ? -1 : System.Numerics.BitOperations.Log2(flag);

    private static nint SongById(ushort id) => Game.SongInfo(s => *(ushort*)(s + 0x10) == id);

    private static nint Item(nint song, int d)
    {
        nint item = Il2CppRegistry.New(_itemClass);
        *(ushort*)(item + ItemId) = *(ushort*)(song + 0x10);
        *(byte*)(item + ItemFlag) = (byte)(1 << d);
        return item;
    }

    private static void Build()
    {
        if (_ui != null)
            return;
        _ui = new GameObject("SongSelectUI");
        _card = Il2CppRegistry.New(_cardClass);
        *(nint*)(_card + CardTitles) = Texts(_ui, "CardTitle");
        *(nint*)(_card + CardArtists) = Texts(_ui, "CardArtist");
        *(nint*)(_card + CardLevels) = Texts(_ui, "CardLevel");
        _button = Il2CppRegistry.New(_buttonClass);
        *(nint*)(_button + ButtonLevels) = Texts(_ui, "ButtonLevel");
        GameObject scene = new GameObject("SongSelectScene");
        _scene = scene.AddComponent(_sceneClass);
        *(nint*)(_scene + TransitionLevels) = Texts(scene, "TransitionLevel");
        GameObject layer = new GameObject("PreviewLayer");
        layer.transform.parent = scene.transform;
        _row = new GameObject("Row");
        _row.transform.parent = layer.transform;
        GameObject block = new GameObject("IllustratorContainer");
        block.transform.parent = _row.transform;
        // The block is a Constrained2D holding no text of its own; its caption and name are below it.
        *(nint*)(_scene + LayerIllustrator) = block.AddComponent(IL2CPP.il2cpp_class_from_name(Game.Image.Pointer, "ifapp.Game.UI", "Constrained2D"));
        _caption = Text(block, "Caption");
        _illustrator = Text(block, "Name");
        _hud = Il2CppRegistry.New(_hudClass);
        *(nint*)(_hud + HudTitle) = Text(_ui, "HudTitle");
        *(nint*)(_hud + HudLevels) = Texts(_ui, "HudLevel");
    }

    // ---- what the player does and sees --------------------------------------------------------

    /// <summary>Song select selects the chart: the card, the button, the strip and the pack screen's cards are drawn.</summary>
    internal static void Select(string name, string difficulty)
    {
        nint song = Game.SongInfo(s => Mem.Str(s + 0x20) == name);
        if (song == 0 || !int.TryParse(difficulty, out int d) || d < 0 || d > 3)
        {
            Console.WriteLine($"no song {name} difficulty {difficulty}");
            return;
        }
        Build();
        nint statics = Il2CppRegistry.ClassOf(_viewModel).Statics;
        *(ushort*)statics = *(ushort*)(song + 0x10);
        *(byte*)(statics + 2) = (byte)(1 << d);
        string diff = Game.DifficultyName(d);
        ((delegate* unmanaged[Cdecl]<nint, nint, nint, void>)DetourTable.Resolve(_os))(_card, Item(song, d), 0);
        Console.WriteLine($"  card: {First(*(nint*)(_card + CardTitles))} / {First(*(nint*)(_card + CardArtists))} {diff} {First(*(nint*)(_card + CardLevels))}");
        int level = *(int*)Mem.At(*(nint*)(song + 0x18), d, 0x30);
        ((delegate* unmanaged[Cdecl]<nint, byte, byte, int, byte, byte, void>)DetourTable.Resolve(_sp))(_button, 1, 0, level, 0, 0);
        Console.WriteLine($"  button: {diff} {First(*(nint*)(_button + ButtonLevels))}");
        List<string> strip = new(), pack = new();
        nint shown = Game.ShownSongs;
        for (int i = 0; i < Mem.Length(shown); i++)
        {
            nint each = Mem.Element(shown, i);
            nint small = Il2CppRegistry.New(_smallClass);
            *(nint*)(small + SmallTitle) = Text(_ui, "SmallTitle");
            *(nint*)(small + SmallLevel) = Text(_ui, "SmallLevel");
            ((delegate* unmanaged[Cdecl]<nint, int, nint, void>)DetourTable.Resolve(_ts))(small, i, Item(each, d));
            strip.Add($"{Shown(*(nint*)(small + SmallTitle))} {Shown(*(nint*)(small + SmallLevel))}");
            if (*(int*)(each + 0x14) != *(int*)(song + 0x14))
                continue;
            nint member = Il2CppRegistry.New(_packCardClass);
            *(nint*)(member + PackRating) = Text(_ui, "PackRating");
            *(nint*)(member + PackNames) = Texts(_ui, "PackName");
            ((delegate* unmanaged[Cdecl]<nint, nint, nint, void>)DetourTable.Resolve(_pc))(member, 0, Item(each, d));
            pack.Add($"{First(*(nint*)(member + PackNames))} {Shown(*(nint*)(member + PackRating))}");
        }
        Console.WriteLine($"  strip {diff}: {string.Join(" | ", strip)}");
        Console.WriteLine($"  pack screen {Game.PackNameOf(*(int*)(song + 0x14))} {diff}: {string.Join(" | ", pack)}");
    }

    /// <summary>A song is opened: the transition to it is shown.</summary>
    internal static void Open(string name, int d)
    {
        Build();
        OpenSong = Game.SongInfo(s => Mem.Str(s + 0x20) == name);
        OpenFlag = (byte)(1 << d);
        ((delegate* unmanaged[Cdecl]<nint, nint, byte, nint, byte, void>)DetourTable.Resolve(Native.ImageBase + RvaTransition))(
            _scene, OpenSong, OpenFlag, 0, 0);
        Console.WriteLine($"transition: {Mem.Str(OpenSong + 0x28)} {Game.DifficultyName(d)} {First(*(nint*)(_scene + TransitionLevels))}");
        for (int i = 0; i < _row.transform.childCount; i++)
        {
            GameObject block = _row.transform.GetChild(i).gameObject;
            Console.WriteLine($"  {block.name}: {string.Join(" ", TextsUnder(block))}");
        }
    }

    /// <summary>Every shown text under the node, in order.</summary>
    internal static List<string> TextsUnder(GameObject node)
    {
        List<string> texts = new();
        foreach (Component c in node.GetComponentsInChildren<Component>(true))
        {
            nint text = IL2CPP.il2cpp_class_get_name_(IL2CPP.il2cpp_object_get_class(c.Pointer)) == "Constrained2D" ? *(nint*)(c.Pointer + C2dText) : 0;
            if (text != 0)
                texts.Add(Shown(text));
        }
        return texts;
    }

    /// <summary>The play scene's HUD shows the opened chart.</summary>
    internal static void ShowHud()
    {
        ((delegate* unmanaged[Cdecl]<nint, nint, byte, nint, void>)DetourTable.Resolve(_qca))(_hud, OpenSong, OpenFlag, 0);
        Console.WriteLine($"hud: {Shown(*(nint*)(_hud + HudTitle))} {Game.DifficultyName(Index(OpenFlag))} {First(*(nint*)(_hud + HudLevels))}");
    }

    // ---- the game's native code ---------------------------------------------------------------

    private static int Selected => Index(*(byte*)(Il2CppRegistry.ClassOf(_viewModel).Statics + 2));

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void Os(nint card, nint item, nint animation)
    {
        nint song = SongById(*(ushort*)(item + ItemId));
        ShowAll(*(nint*)(card + CardTitles), Mem.Str(song + 0x28));
        ShowAll(*(nint*)(card + CardArtists), Mem.Str(song + 0x30));
        ShowAll(*(nint*)(card + CardLevels), Level(song, Selected));
    }

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void Sp(nint button, byte selected, byte locked, int level, byte a, byte b) =>
        ShowAll(*(nint*)(button + ButtonLevels), level > 0 ? level.ToString() : "-");

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void Ts(nint small, int position, nint item)
    {
        nint song = SongById(*(ushort*)(item + ItemId));
        Show(*(nint*)(small + SmallTitle), Mem.Str(song + 0x28));
        Show(*(nint*)(small + SmallLevel), Level(song, Selected));
    }

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void Pc(nint member, nint dataAccess, nint item)
    {
        nint song = SongById(*(ushort*)(item + ItemId));
        ShowAll(*(nint*)(member + PackNames), Mem.Str(song + 0x28));
        Show(*(nint*)(member + PackRating), Level(song, Index(*(byte*)(item + ItemFlag))));
    }

    // The transition: the level, and the illustration block's caption and name.
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void Dk(nint scene, nint song, byte flag, nint result, byte k)
    {
        ShowAll(*(nint*)(scene + TransitionLevels), Level(song, Index(flag)));
        Show(_caption, "ILLUST");
        Show(_illustrator, Mem.Str(song + 0x30));
    }

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void Qca(nint hud, nint song, byte flag, nint extra)
    {
        Show(*(nint*)(hud + HudTitle), Mem.Str(song + 0x28));
        ShowAll(*(nint*)(hud + HudLevels), Level(song, Index(flag)));
    }
}
