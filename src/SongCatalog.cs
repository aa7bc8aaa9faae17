using System.Numerics;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace CustomSong;

/// <summary>
/// The game's song and pack tables: custom songs are settled and injected into them, and the
/// game's own entries are kept so a hot reload can put them back.
/// </summary>
internal static unsafe class SongCatalog
{
    /// <summary>True once the tables are known not to be usable.</summary>
    internal static bool Unusable;

    // The tables' classes; each keeps its instance in the static field Instance.
    private const string SongTable = "SongTable";
    private const string PackTable = "PackTable";
    private const string Instance = "Instance";

    // Field offsets of the song table, a song, one difficulty's chart entry, the pack table and a pack.
    private const int TableSongs = 0x10;
    private const int TablePacks = 0x10;
    private const int SongId = 0x10;
    private const int SongPack = 0x14;
    private const int SongCharts = 0x18;
    private const int SongBase = 0x20;
    private const int SongTitle = 0x28;
    private const int SongArtist = 0x30;
    private const int SongJacket = 0x38;
    private const int SongAudio = 0x40;
    internal const int SongNew = 0x48;
    private const int ChartStride = 0x30;
    private const int ChartLevel = 0x00;
    private const int ChartFile = 0x08;
    private const int ChartDesigner = 0x10;
    private const int ChartAudio = 0x18;
    private const int ChartBackground = 0x20;
    private const int PackId = 0x10;

    /// <summary>
    /// Custom song ids are hashed from the base name into 0x4000..0xFFFE, so a song keeps its id from
    /// run to run whatever else the folder holds; a taken id moves to the next free one.
    /// </summary>
    private const int FirstCustomId = 0x4000;
    private const int CustomIds = 0xFFFF - FirstCustomId;

    private static nint _baseSongs;
    private static nint _basePacks;
    private static readonly Dictionary<string, ChartInfo> ByName = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, ushort> Ids = new(StringComparer.Ordinal);

    /// <summary>The injected songs: each chart with the game's song object made for it.</summary>
    internal static readonly List<(ChartInfo Chart, nint Song)> Injected = new();

    /// <summary>A game song's jacket material, which custom jackets are made from.</summary>
    internal static nint JacketTemplate;

    internal static bool TryGetAssets(out nint songData, out nint packData)
    {
        songData = Table(SongTable);
        packData = Table(PackTable);
        if (Unusable)
            return false;
        // the tables are live a frame or two before they fill
        return songData != IntPtr.Zero && packData != IntPtr.Zero &&
               NativeArray.Length(Memory.Ptr(songData + TableSongs)) > 0 && NativeArray.Length(Memory.Ptr(packData + TablePacks)) > 0;
    }

    private static nint Table(string name)
    {
        int field = FieldResolver.Field(name, Instance);
        if (field < 0)
        {
            if (!Unusable)
                ModLog.Error($"the game's {name} could not be found; the custom songs cannot be listed");
            Unusable = true;
            return IntPtr.Zero;
        }
        return Memory.Ptr(FieldResolver.Statics(FieldResolver.ClassPointer(name)) + field);
    }

    /// <summary>The game's own arrays, recorded once, before anything is added.</summary>
    internal static void CaptureBaseline(nint songData, nint packData)
    {
        if (_baseSongs != IntPtr.Zero)
            return;
        _baseSongs = Memory.Ptr(songData + TableSongs);
        _basePacks = Memory.Ptr(packData + TablePacks);
        JacketTemplate = Memory.Ptr(NativeArray.Get(_baseSongs, 0) + SongJacket);
    }

    internal static void RestoreBaseline(nint songData, nint packData)
    {
        if (_baseSongs == IntPtr.Zero)
            return;
        *(nint*)(songData + TableSongs) = _baseSongs;
        *(nint*)(packData + TablePacks) = _basePacks;
        ByName.Clear();
        Injected.Clear();
    }

    /// <summary>
    /// Pack ids follow the game's highest; song ids come from the base name. A song whose base name
    /// the game or an earlier pack already uses is left out, and so is a pack left with no songs.
    /// </summary>
    internal static List<ChartPack> SettlePacks(List<ChartPack> packs, nint songData)
    {
        HashSet<int> taken = new HashSet<int>();
        HashSet<string> names = new HashSet<string>(StringComparer.Ordinal);
        int packId = 0;
        nint songs = Memory.Ptr(songData + TableSongs);
        for (int i = 0; i < NativeArray.Length(songs); i++)
        {
            nint song = NativeArray.Get(songs, i);
            taken.Add(*(ushort*)(song + SongId));
            names.Add(IL2CPP.Il2CppStringToManaged(Memory.Ptr(song + SongBase)));
            packId = Math.Max(packId, *(int*)(song + SongPack));
        }
        Ids.Clear();
        List<ChartPack> settled = new List<ChartPack>();
        foreach (ChartPack pack in packs)
        {
            List<ChartInfo> kept = new List<ChartInfo>();
            foreach (ChartInfo chart in pack.Charts)
            {
                if (!names.Add(chart.BaseName))
                {
                    ModLog.Error($"'{chart.Name}' was left out: its id '{chart.BaseName}' is already used");
                    continue;
                }
                int id = FirstCustomId + (int)(Hash(chart.BaseName) % CustomIds);
                while (!taken.Add(id))
                    id = id == 0xFFFE ? FirstCustomId : id + 1;
                Ids[chart.BaseName] = (ushort)id;
                kept.Add(chart);
            }
            if (kept.Count > 0)
                settled.Add(new ChartPack { PackId = ++packId, Name = pack.Name, Names = pack.Names, Charts = kept });
        }
        return settled;
    }

    /// <summary>FNV-1a over the name's UTF-16 units: the same on every run.</summary>
    private static uint Hash(string name)
    {
        uint hash = 2166136261;
        foreach (char c in name)
            hash = (hash ^ c) * 16777619;
        return hash;
    }

    internal static ushort? IdOf(string baseName) => Ids.TryGetValue(baseName, out ushort id) ? id : null;

    internal static string BaseNameOf(ushort id)
    {
        foreach (KeyValuePair<string, ushort> kv in Ids)
            if (kv.Value == id)
                return kv.Key;
        return null;
    }

    /// <summary>Adds a song object per settled chart and a pack object per pack; the number of songs added.</summary>
    internal static int InjectPacks(nint songData, nint packData, List<ChartPack> packs)
    {
        nint songs = Memory.Ptr(songData + TableSongs);
        nint gameSong = NativeArray.Get(songs, 0);
        nint songClass = IL2CPP.il2cpp_object_get_class(gameSong);
        nint chartsClass = IL2CPP.il2cpp_object_get_class(Memory.Ptr(gameSong + SongCharts));
        int count = NativeArray.Length(songs);
        songs = NativeArray.Grow(songs, count + packs.Sum(p => p.Charts.Count));
        foreach (ChartPack pack in packs)
        {
            foreach (ChartInfo chart in pack.Charts)
            {
                nint song = IL2CPP.il2cpp_object_new(songClass);
                *(ushort*)(song + SongId) = Ids[chart.BaseName];
                *(int*)(song + SongPack) = pack.PackId;
                *(nint*)(song + SongBase) = IL2CPP.ManagedStringToIl2Cpp(chart.BaseName);
                *(nint*)(song + SongTitle) = IL2CPP.ManagedStringToIl2Cpp(chart.Name);
                *(nint*)(song + SongArtist) = IL2CPP.ManagedStringToIl2Cpp(chart.Artist);
                *(nint*)(song + SongAudio) = IL2CPP.ManagedStringToIl2Cpp(AudioCatalog.Entry(chart.BaseName, -1));
                nint charts = Il2CppArrayBase.New(chartsClass, chart.Level.Length, ChartStride);
                for (int d = 0; d < chart.Level.Length; d++)
                    WriteChart(NativeArray.At(charts, d, ChartStride), chart, d);
                *(nint*)(song + SongCharts) = charts;
                NativeArray.Set(songs, count++, song);
                ByName[chart.BaseName] = chart;
                Injected.Add((chart, song));
                ChartCatalog.Adopt(chart);
                if (!BackgroundCatalog.Add(chart, out string reason))
                    ModLog.Error($"'{chart.Name}' keeps the game's background: {reason}");
            }
        }
        *(nint*)(songData + TableSongs) = songs;

        nint packTable = Memory.Ptr(packData + TablePacks);
        nint packClass = IL2CPP.il2cpp_object_get_class(NativeArray.Get(packTable, 0));
        int packCount = NativeArray.Length(packTable);
        packTable = NativeArray.Grow(packTable, packCount + packs.Count);
        foreach (ChartPack pack in packs)
        {
            nint entry = IL2CPP.il2cpp_object_new(packClass);
            *(int*)(entry + PackId) = pack.PackId;
            NativeArray.Set(packTable, packCount++, entry);
        }
        *(nint*)(packData + TablePacks) = packTable;
        RefreshList(songData);
        return Injected.Count;
    }

    /// <summary>One difficulty's entry: its chart file is registered with the asset manager so the game reads it.</summary>
    private static void WriteChart(nint entry, ChartInfo chart, int d)
    {
        string file = chart.ChartPaths[d];
        if (file == null || !StreamingAssets.Register(file, 0, out _))
            return;
        *(int*)(entry + ChartLevel) = chart.Level[d];
        *(nint*)(entry + ChartFile) = IL2CPP.ManagedStringToIl2Cpp(file);
        *(nint*)(entry + ChartDesigner) = IL2CPP.ManagedStringToIl2Cpp(chart.Designer);
        *(nint*)(entry + ChartAudio) = IL2CPP.ManagedStringToIl2Cpp(AudioCatalog.Entry(chart.BaseName, d));
        *(nint*)(entry + ChartBackground) = IL2CPP.ManagedStringToIl2Cpp(chart.BackgroundPaths?[d]);
    }

    internal static void SetJacket(nint song, nint material) => *(nint*)(song + SongJacket) = material;

    /// <summary>The game rebuilds the list song select shows from its table.</summary>
    internal static void RefreshList(nint songData)
    {
        NativeArray.Invoke(songData, "Refresh", out string reason);
        if (reason != null)
            ModLog.Error("the song list could not be refreshed: " + reason);
    }

    /// <summary>A game difficulty flag (1 &lt;&lt; index) as the catalog's index 0..3; -1 for any other.</summary>
    internal static int DifficultyIndexOf(byte flag) =>
        flag != 0 && BitOperations.IsPow2(flag) && flag <= 8 ? BitOperations.Log2(flag) : -1;

    internal static bool TryByName(string baseName, out ChartInfo chart) => ByName.TryGetValue(baseName, out chart);
}
