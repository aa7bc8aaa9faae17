namespace CustomSong;

/// <summary>
/// The custom songs' jackets.
/// </summary>
internal static class JacketCatalog
{
    /// <summary>Raised by Reset, so a warm-up still running for the previous songs stops.</summary>
    private static int _generation;

    /// <summary>
    /// Each injected song's jacket is decoded on a worker and built on the main thread, one at a
    /// time, so the game never waits for a decode.
    /// </summary>
    internal static void WarmAll()
    {
        int generation = _generation;
        var songs = SongCatalog.Injected.Where(s => s.Chart.JacketPath != null).ToList();
        if (songs.Count == 0)
            return;
        nint template = SongCatalog.JacketTemplate;
        Task.Run(() =>
        {
            foreach ((ChartInfo chart, nint song) in songs)
            {
                if (generation != _generation)
                    return;
                MainThread.DecodeAndBuild(() => Decode(chart), image => Build(chart, song, template, image));
            }
        });
    }

    private static Png.Image Decode(ChartInfo chart)
    {
        Png.Image image = Png.Decode(chart.JacketPath, out string reason);
        if (image == null)
            ModLog.Error($"'{chart.Name}' shows no jacket: {reason}");
        return image;
    }

    private static void Build(ChartInfo chart, nint song, nint template, Png.Image image)
    {
        string reason;
        nint texture = JacketFactory.Texture(image, out reason);
        nint material = texture == IntPtr.Zero ? IntPtr.Zero : JacketFactory.CloneFrom(template, out reason);
        if (material == IntPtr.Zero || !JacketFactory.SetMainTexture(material, texture, out reason))
        {
            ModLog.Error($"'{chart.Name}' shows no jacket: {reason}");
            return;
        }
        SongCatalog.SetJacket(song, material);
    }

    internal static void Reset() => Interlocked.Increment(ref _generation);
}
