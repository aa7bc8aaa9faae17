namespace CustomSong;

/// <summary>
/// The custom songs' audio, registered with the game's asset manager.
/// </summary>
internal static class AudioCatalog
{
    internal static bool Add(string baseName, string path, int index, out string err)
    {
        err = default;
        return default; // TODO(#3)
    }

    internal static void Reset() { } // TODO(#3)
}
