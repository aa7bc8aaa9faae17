using BepInEx;

namespace CustomSong;

/// <summary>
/// Finds the charts folder and imports its packs.
/// </summary>
internal static class ChartFolderLibrary
{
    /// <summary>The charts folder's name in the game folder.</summary>
    private const string FolderName = "CustomSongs";
    private const string PackFile = "pack.json";
    private const int Difficulties = 4;

    internal static string Locate() => Path.Combine(Paths.GameRootPath ?? Environment.CurrentDirectory, FolderName);

    /// <summary>
    /// Every sub-folder with a pack.json, in ordinal order of folder name, so the same folder gives
    /// the same list from run to run. A missing root gives no packs.
    /// </summary>
    internal static List<ChartPack> ImportPacks(string root, Func<ChartInfo, bool> validate)
    {
        List<ChartPack> packs = new List<ChartPack>();
        if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
            return packs;
        string[] folders = Directory.GetDirectories(root);
        Array.Sort(folders, StringComparer.Ordinal);
        int songs = 0;
        foreach (string folder in folders)
        {
            ChartPack pack = ReadPack(folder, validate);
            // A pack all of whose songs were left out is left out too.
            if (pack == null || pack.Charts.Count == 0)
                continue;
            packs.Add(pack);
            songs += pack.Charts.Count;
        }
        ModLog.Load($"imported {songs} songs in {packs.Count} packs from {root}");
        return packs;
    }

    /// <summary>Null when the folder is no pack or its pack.json lacks what a pack needs (logged).</summary>
    private static ChartPack ReadPack(string folder, Func<ChartInfo, bool> validate)
    {
        string file = Path.Combine(folder, PackFile);
        if (!File.Exists(file))
            return null;
        string label = Path.GetFileName(folder);
        Dictionary<string, object> map = Json.Object(Json.Parse(File.ReadAllText(file), out string reason));
        if (map == null)
        {
            ModLog.Error($"pack '{label}' was left out: its {PackFile} is not a JSON object" + (reason == null ? "" : ": " + reason));
            return null;
        }
        string[] names = Strings(Json.Field(map, "names"), 5);
        string name = Json.Field(map, "name") as string ?? names?.FirstOrDefault(n => n != null);
        List<object> songs = Json.Array(Json.Field(map, "songs"));
        string missing = name == null ? "name" : songs == null ? "songs" : null;
        if (missing != null)
        {
            ModLog.Error($"pack '{label}' was left out: its {PackFile} has no \"{missing}\"");
            return null;
        }
        ChartPack pack = new ChartPack { PackId = -1, Name = name, Names = names, Folder = folder, Charts = new List<ChartInfo>() };
        for (int i = 0; i < songs.Count; i++)
        {
            ChartInfo chart = ReadSong(folder, Json.Object(songs[i]), out missing);
            if (chart == null)
                ModLog.Error($"pack '{label}': song {i + 1} was left out: it has no \"{missing}\"");
            else if (validate(chart))
                pack.Charts.Add(chart);
        }
        return pack;
    }

    /// <summary>Null, with the first required field it lacks, when id, title, audio or levels is missing.</summary>
    private static ChartInfo ReadSong(string folder, Dictionary<string, object> song, out string missing)
    {
        string id = Json.Field(song, "id") as string;
        string title = Json.Field(song, "title") as string;
        string audio = Json.Field(song, "audio") as string;
        List<object> levels = Json.Array(Json.Field(song, "levels"));
        missing = id == null ? "id" : title == null ? "title" : audio == null ? "audio" : levels == null ? "levels" : null;
        if (missing != null)
            return null;
        ChartInfo chart = new ChartInfo
        {
            BaseName = id,
            Name = title,
            Artist = Json.Field(song, "artist") as string ?? "",
            Designer = Json.Field(song, "designer") as string ?? "",
            SongPath = Path.Combine(folder, audio),
            Songs = InFolder(folder, Strings(Json.Field(song, "audios"), Difficulties)),
            JacketPath = Json.Field(song, "jacket") is string jacket ? Path.Combine(folder, jacket) : null,
            BackgroundPaths = InFolder(folder, Strings(Json.Field(song, "backgrounds"), Difficulties)) ?? new string[Difficulties],
            Level = new int[Difficulties],
            Special = Strings(Json.Field(song, "special"), Difficulties),
            ChartPaths = new string[Difficulties],
        };
        for (int d = 0; d < Difficulties && d < levels.Count; d++)
        {
            chart.Level[d] = (int)Json.Scalar(levels[d]);
            // A difficulty rated 0 has no chart.
            if (chart.Level[d] > 0)
                chart.ChartPaths[d] = Path.Combine(folder, id + d + ".spc");
        }
        return chart;
    }

    /// <summary>A JSON array as exactly count strings (null where absent or not a string), or null.</summary>
    private static string[] Strings(object value, int count)
    {
        List<object> items = Json.Array(value);
        if (items == null)
            return null;
        string[] strings = new string[count];
        for (int i = 0; i < count && i < items.Count; i++)
            strings[i] = items[i] as string;
        return strings;
    }

    private static string[] InFolder(string folder, string[] names) =>
        names == null ? null : Array.ConvertAll(names, n => n == null ? null : Path.Combine(folder, n));
}
