using System.Reflection;

namespace CustomSong;

/// <summary>
/// The glyphs the custom songs' text needs that the game's font lacks.
/// </summary>
internal static class SongFont
{
    /// The font a pack ships sits in its folder under this name.
    private const string FontFile = "font.ttf";

    /// The game's method that hands out its font's TrueType bytes.
    internal const string GameFontClass = "GameFont";
    internal const string GameFontMethod = "TrueType";
    internal const string GameFontNamespace = "ifapp.Game.UI";

    /// The pack fonts whose glyphs the game's font is given when it loads.
    private static readonly List<byte[]> _fonts = new();

    /// <summary>True when any pack needs glyphs the game's font lacks.</summary>
    internal static bool Detect(List<ChartPack> packs)
    {
        _fonts.Clear();
        ICollection<int>? game = null;
        foreach (ChartPack pack in packs)
        {
            // Only a pack that ships a font costs a look at the game's.
            string? path = pack.Folder == null ? null : Path.Combine(pack.Folder, FontFile);
            if (path == null || !File.Exists(path))
                continue;
            game ??= FontMerge.Characters(GameFont() ?? Array.Empty<byte>());
            byte[] font = File.ReadAllBytes(path);
            ICollection<int> ships = FontMerge.Characters(font);
            foreach (int code in Codes(pack))
            {
                if (!game.Contains(code) && ships.Contains(code))
                {
                    _fonts.Add(font);
                    break;
                }
            }
        }
        return _fonts.Count > 0;
    }

    /// <summary>Postfix on the game's font load: the pack fonts' glyphs are merged into it.</summary>
    private static void Merge(ref byte[] __result)
    {
        foreach (byte[] font in _fonts)
            __result = FontMerge.Append(__result, font) ?? __result;
    }

    // The game's own font, read through the method the hook patches before the hook is in.
    private static byte[]? GameFont()
        => HarmonyHooks.Target(GameFontClass, GameFontMethod, GameFontNamespace)?.Invoke(null, null) as byte[];

    internal static MethodInfo? Handler => HarmonyHooks.Handler(typeof(SongFont), nameof(Merge));

    // The pack's names and its songs' titles, artists, designers and special labels, as code points.
    private static IEnumerable<int> Codes(ChartPack pack)
    {
        var text = new List<string> { pack.Name };
        if (pack.Names != null) text.AddRange(pack.Names);
        if (pack.Charts != null)
            text.AddRange(pack.Charts.SelectMany(chart =>
                new[] { chart.Name, chart.Artist, chart.Designer }.Concat(chart.Special ?? [])));
        foreach (string line in text)
        {
            foreach (System.Text.Rune rune in (line ?? "").EnumerateRunes())
                yield return rune.Value;
        }
    }
}
