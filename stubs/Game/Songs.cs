// Stand-in for the game's song data (namespace ifapp.Game.Data in Game.dll) and its song select
// screen. All tables are live but empty from frame 2 after boot and filled on frame 4.
//
// The song table: SongTable, its instance in the static field Instance (0x0).
//   Songs (0x10): array of SongInfo. List (0x18): the array song select shows, made by Refresh().
// SongInfo: Id (0x10, ushort), Pack (0x14, int pack id), Charts (0x18, array of ChartEntry, one per
//   difficulty 0..3 = MIN, EVO, ULT, FBD, 0x30 bytes each), BaseName (0x20), Title (0x28), Artist
//   (0x30), Jacket (0x38, a Material whose mainTexture is the jacket), Audio (0x40, the asset name of
//   its music), New (0x48, byte: the NEW tag, set by Refresh for a song the player has not seen).
// ChartEntry (a value type; offsets within the element): Level (0x00, int, 0 = no chart),
//   ActionFile (0x08, the asset name of the chart file, whose file name is "<base><d>.spc"; the game
//   reads it whole with Assets.ReadAll and hands it to ChartDecoder), Designer (0x10), Audio (0x18,
//   the difficulty's own music, or null for the song's), Background (0x20).
// A difficulty's flag (SongListItem._Flag) is 1 << difficulty.
// The pack table: PackTable.Instance; Packs (0x10): array of PackInfo { Id (0x10, int) };
//   Refresh() rebuilds its lookup by id. Pack names: PackNames.Names (static 0x0), an array by pack
//   id of string arrays, one a language; the language is GameSettings.Language (static 0x0, 0..4),
//   set by `language <n>`, and the game then loads its own pack names again.
// The pack visual table: PackVisuals.Instance; Rows (0x10): array by pack id of PackVisualRow
//   { Cover (0x10, Material), SongCount (0x18, int) }.
using System.Text;
using CustomSong;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Runtime;
using UnityEngine;

namespace StandInGame;

internal static partial class Game
{
    internal const string Data = "ifapp.Game.Data";

    private static readonly string[] DifficultyNames = { "MIN", "EVO", "ULT", "FBD" };
    private static readonly string[] Languages = { "简体中文", "繁體中文", "English", "日本語", "한국어" };
    private static int _frame;
    private static nint _songs, _packs, _visuals, _names, _settings, _songClass, _packClass, _rowClass;
    private static readonly Dictionary<int, int> PackLookup = new();

    private static unsafe void DefineSongData()
    {
        Mem.ArrayClass = Il2CppRegistry.DefineClass(Il2CppRegistry.DefineImage("mscorlib.dll"), "System", "Array", 0x20);
        _songs = Table("SongTable", "Songs", 0x28);
        Il2CppRegistry.AddField(*(nint*)_songs, "List", 0x18);
        Il2CppRegistry.AddMethod(*(nint*)_songs, "Refresh", 0, 0, (self, args) => RefreshSongs());
        _packs = Table("PackTable", "Packs", 0x18);
        Il2CppRegistry.AddMethod(*(nint*)_packs, "Refresh", 0, 0, (self, args) => RefreshPacks());
        _visuals = Table("PackVisuals", "Rows", 0x18);
        _songClass = Class("SongInfo", 0x50, ("Id", 0x10), ("Pack", 0x14), ("Charts", 0x18), ("BaseName", 0x20),
            ("Title", 0x28), ("Artist", 0x30), ("Jacket", 0x38), ("Audio", 0x40), ("New", 0x48));
        Class("ChartEntry", 0x30, ("Level", 0x00), ("ActionFile", 0x08), ("Designer", 0x10), ("Audio", 0x18), ("Background", 0x20));
        _packClass = Class("PackInfo", 0x18, ("Id", 0x10));
        _rowClass = Class("PackVisualRow", 0x20, ("Cover", 0x10), ("SongCount", 0x18));
        _names = Class("PackNames", 0x10, ("Names", 0x0));
        _settings = Class("GameSettings", 0x10, ("Language", 0x0));
        *(int*)Il2CppRegistry.ClassOf(_settings).Statics = 2;
        Assets.Define();
        Scores.Define();
        Texture2D.Define();
        Commands["songselect"] = _ => { ifapp.Game.Scenes.SceneManager.Enter("SongSelectScene"); SongSelect(); };
        Commands["language"] = words =>
        {
            ifapp.Game.Data.GameSettings.Language = Math.Clamp(int.Parse(words[1]), 0, Languages.Length - 1);
            Console.WriteLine("language: " + Languages[Language]);
        };
    }

    private static nint Class(string name, int size, params (string Name, int Offset)[] fields)
    {
        nint klass = Il2CppRegistry.DefineClass(Image, Data, name, size, valueType: name == "ChartEntry", staticSize: 8);
        foreach ((string field, int offset) in fields)
            Il2CppRegistry.AddField(klass, field, offset);
        return klass;
    }

    /// <summary>A table class with its Instance static and one array field at 0x10; the instance, its array still null.</summary>
    private static nint Table(string name, string array, int size)
    {
        nint klass = Class(name, size, (array, 0x10));
        Il2CppRegistry.AddField(klass, "Instance", 0x0);
        return Il2CppRegistry.New(klass);
    }

    /// <summary>The game's frame: its tables go live on frame 2 and are filled on frame 4.</summary>
    private static unsafe void GameFrame()
    {
        _frame++;
        if (_frame == 2)
            foreach (nint table in new[] { _songs, _packs, _visuals })
            {
                *(nint*)(table + 0x10) = Mem.Array(0, 8);
                *(nint*)Il2CppRegistry.ClassOf(*(nint*)table).Statics = table;
            }
        if (_frame == 4)
            FillSongData();
    }

    private static readonly (string Base, string Title, string Artist, int[] Levels)[] OwnSongs =
    {
        ("opening", "Opening", "Kaede", new[] { 2, 5, 8, 0 }),
        ("secondwind", "Second Wind", "Mori", new[] { 3, 6, 9, 11 }),
        ("lastlight", "Last Light", "Sora", new[] { 4, 7, 10, 0 }),
    };

    private static unsafe void FillSongData()
    {
        List<(string, byte[], int)> files = new();
        // The game's own charts: a few notes, written as ICP1 under each chart's own key (its ActionFile).
        TextChart.TryParse("chart(120, 4)\ntap(1000, 1, 2)\ntap(1500, 1, 3)\n", out TextChart notes, out _);
        nint songs = Mem.Array(OwnSongs.Length, 8);
        for (int i = 0; i < OwnSongs.Length; i++)
        {
            var own = OwnSongs[i];
            nint song = Il2CppRegistry.New(_songClass);
            *(ushort*)(song + 0x10) = (ushort)(i + 1);
            nint charts = Mem.Array(4, 0x30);
            for (int d = 0; d < 4; d++)
            {
                *(int*)Mem.At(charts, d, 0x30) = own.Levels[d];
                if (own.Levels[d] == 0)
                    continue;
                string file = $"charts/{own.Base}{d}.spc";
                Mem.SetStr(Mem.At(charts, d, 0x30) + 0x08, file);
                Mem.SetStr(Mem.At(charts, d, 0x30) + 0x10, "Studio");
                files.Add((file, Icp1Writer.Build(notes, file), 0));
            }
            *(nint*)(song + 0x18) = charts;
            Mem.SetStr(song + 0x20, own.Base);
            Mem.SetStr(song + 0x28, own.Title);
            Mem.SetStr(song + 0x30, own.Artist);
            Material jacket = new Material("Jacket");
            SetTexture(jacket, new Texture2D(256, 256));
            *(nint*)(song + 0x38) = jacket.Pointer;
            Mem.SetStr(song + 0x40, $"music/{own.Base}.ogg");
            files.Add(($"music/{own.Base}.ogg", Encoding.ASCII.GetBytes("OggS" + new string('\0', 60)), Assets.Music));
            Mem.SetElement(songs, i, song);
        }
        Assets.Pack(files.ToArray());
        *(nint*)(_songs + 0x10) = songs;

        nint pack = Il2CppRegistry.New(_packClass);
        nint packs = Mem.Array(1, 8);
        Mem.SetElement(packs, 0, pack);
        *(nint*)(_packs + 0x10) = packs;
        LoadPackNames();
        nint row = Il2CppRegistry.New(_rowClass);
        *(nint*)(row + 0x10) = new Material("PackCover").Pointer;
        *(int*)(row + 0x18) = OwnSongs.Length;
        nint rows = Mem.Array(1, 8);
        Mem.SetElement(rows, 0, row);
        *(nint*)(_visuals + 0x10) = rows;
        Scores.Load();
        RefreshSongs();
        RefreshPacks();
    }

    /// <summary>The game's own pack names, one a language; they are loaded again when the language changes.</summary>
    private static unsafe void LoadPackNames()
    {
        nint names = Mem.Array(1, 8);
        Mem.SetElement(names, 0, Strings("主线", "主線", "Main Story", "メインストーリー", "메인 스토리"));
        *(nint*)Il2CppRegistry.ClassOf(_names).Statics = names;
    }

    internal static unsafe int Language
    {
        get => *(int*)Il2CppRegistry.ClassOf(_settings).Statics;
        set
        {
            *(int*)Il2CppRegistry.ClassOf(_settings).Statics = value;
            LoadPackNames();
        }
    }

    private static unsafe void SetTexture(Material material, Texture2D texture)
    {
        nint set = IL2CPP.il2cpp_class_get_method_from_name(IL2CPP.il2cpp_object_get_class(material.Pointer), "set_mainTexture", 1);
        nint arg = texture.Pointer;
        nint exc = 0;
        IL2CPP.il2cpp_runtime_invoke(set, material.Pointer, (void**)&arg, ref exc);
    }

    private static nint Strings(params string[] values)
    {
        nint array = Mem.Array(values.Length, 8);
        for (int i = 0; i < values.Length; i++)
            Mem.SetElement(array, i, IL2CPP.ManagedStringToIl2Cpp(values[i]));
        return array;
    }

    /// <summary>The shown list: the table's songs by id; a song is NEW unless the player has seen it (the game's own).</summary>
    private static unsafe nint RefreshSongs()
    {
        nint all = *(nint*)(_songs + 0x10);
        List<nint> list = new();
        for (int i = 0; i < Mem.Length(all); i++)
            list.Add(Mem.Element(all, i));
        list.Sort((a, b) => (*(ushort*)(a + 0x10)).CompareTo(*(ushort*)(b + 0x10)));
        nint shown = Mem.Array(list.Count, 8);
        for (int i = 0; i < list.Count; i++)
        {
            Mem.SetElement(shown, i, list[i]);
            *(byte*)(list[i] + 0x48) = (byte)(*(ushort*)(list[i] + 0x10) > OwnSongs.Length ? 1 : 0);
        }
        *(nint*)(_songs + 0x18) = shown;
        return 0;
    }

    private static unsafe nint RefreshPacks()
    {
        PackLookup.Clear();
        nint packs = *(nint*)(_packs + 0x10);
        for (int i = 0; i < Mem.Length(packs); i++)
            PackLookup[*(int*)(Mem.Element(packs, i) + 0x10)] = i;
        return 0;
    }

    private static unsafe string PackName(int id)
    {
        nint names = *(nint*)Il2CppRegistry.ClassOf(_names).Statics;
        if (!PackLookup.ContainsKey(id) || id >= Mem.Length(names) || Mem.Element(names, id) == 0)
            return "?";
        return IL2CPP.Il2CppStringToManaged(Mem.Element(Mem.Element(names, id), *(int*)Il2CppRegistry.ClassOf(_settings).Statics));
    }

    /// <summary>The ActionFile of the song (by its internal name) for that difficulty, or null.</summary>
    private static unsafe string ActionFile(string song, int difficulty)
    {
        nint all = _songs == 0 ? 0 : *(nint*)(_songs + 0x10);
        for (int i = 0; i < Mem.Length(all); i++)
        {
            nint info = Mem.Element(all, i);
            nint charts = *(nint*)(info + 0x18);
            if (Mem.Str(info + 0x20) == song && difficulty >= 0 && difficulty < Mem.Length(charts))
                return Mem.Str(Mem.At(charts, difficulty, 0x30) + 0x08);
        }
        return null;
    }

    /// <summary>The song select screen: each song of the shown list, then the pack cards.</summary>
    private static unsafe void SongSelect()
    {
        Frames(30);
        Console.WriteLine("song select");
        nint shown = *(nint*)(_songs + 0x18);
        for (int i = 0; i < Mem.Length(shown); i++)
        {
            nint song = Mem.Element(shown, i);
            StringBuilder line = new StringBuilder(*(byte*)(song + 0x48) != 0 ? "  NEW " : "  ");
            line.Append($"{Mem.Str(song + 0x28)} / {Mem.Str(song + 0x30)} [{PackName(*(int*)(song + 0x14))}]");
            nint charts = *(nint*)(song + 0x18);
            for (int d = 0; d < 4; d++)
            {
                int level = d < Mem.Length(charts) ? *(int*)Mem.At(charts, d, 0x30) : 0;
                line.Append($" {DifficultyNames[d]} {(level > 0 ? level.ToString() : "-")}");
            }
            nint jacket = *(nint*)(song + 0x38);
            Texture2D texture = jacket == 0 ? null : Texture2D.MainTextureOf(new Material(jacket));
            line.Append(texture == null ? " | no jacket" : $" | jacket {texture.width}x{texture.height}");
            line.Append(Assets.ReadAll(Mem.Str(song + 0x40)) != null ? " | audio reads" : " | audio missing");
            Console.WriteLine(line);
        }
        nint rows = *(nint*)(_visuals + 0x10);
        foreach (int id in PackLookup.Keys.Order())
        {
            nint row = id < Mem.Length(rows) ? Mem.Element(rows, id) : 0;
            Console.WriteLine(row == 0 ? $"  pack {PackName(id)}: no card" :
                $"  pack {PackName(id)}: {*(int*)(row + 0x18)} songs" + (*(nint*)(row + 0x10) == 0 || new Material(*(nint*)(row + 0x10)) == null ? ", no cover" : ""));
        }
    }
}
