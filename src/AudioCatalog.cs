using BepInEx;

namespace CustomSong;

/// <summary>
/// The custom songs' audio, registered with the game's asset manager.
/// </summary>
internal static class AudioCatalog
{
    /// <summary>The asset manager's flag for music.</summary>
    private const int MusicFlag = 1;

    /// <summary>The asset name registered for a song's audio (index -1) or a difficulty's own.</summary>
    private static readonly Dictionary<(string, int), string> Entries = new();

    internal static bool Add(string baseName, string path, int index, out string err)
    {
        err = null;
        if (!File.Exists(path))
        {
            err = Missing(path);
            return false;
        }
        string entry = path;
        // An .ogg that also carries a film is played from a copy holding only its Vorbis stream.
        if (OggDemux.LooksMuxed(path))
        {
            byte[] vorbis = OggDemux.VorbisOnly(File.ReadAllBytes(path), out err);
            if (vorbis == null)
                return false;
            string cache = Path.Combine(Paths.CachePath, "CustomSong");
            Directory.CreateDirectory(cache);
            entry = Path.Combine(cache, index < 0 ? baseName + ".ogg" : $"{baseName}.{index}.ogg");
            File.WriteAllBytes(entry, vorbis);
        }
        if (!StreamingAssets.Register(entry, MusicFlag, out err))
            return false;
        Entries[(baseName, index)] = entry;
        return true;
    }

    /// <summary>The asset name to read, or null when that audio was not registered.</summary>
    internal static string Entry(string baseName, int index) =>
        Entries.TryGetValue((baseName, index), out string entry) ? entry : null;

    internal static string Missing(string path) => $"the audio file '{Path.GetFileName(path)}' is missing";

    internal static void Reset() => Entries.Clear();
}
