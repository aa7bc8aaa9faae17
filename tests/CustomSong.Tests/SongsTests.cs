using System.IO.Compression;
using System.Reflection;
using Xunit;

namespace CustomSong.Tests;

public class SongsTests
{
    /// <summary>A pack folder under the game folder's charts folder with pack.json and the given files.</summary>
    internal static string WritePack(string game, string json, params (string Name, string Text)[] files)
    {
        string pack = Path.Combine(game, "CustomSongs", "sample");
        Directory.CreateDirectory(pack);
        File.WriteAllText(Path.Combine(pack, "pack.json"), json);
        foreach ((string name, string text) in files)
            File.WriteAllText(Path.Combine(pack, name), text);
        return pack;
    }

    /// <summary>A 4x2 PNG (stb_image does not check the chunks' CRCs, so they are left zero).</summary>
    internal static byte[] Png()
    {
        static byte[] Chunk(string type, byte[] data) =>
            [.. BitConverter.GetBytes(data.Length).Reverse(), .. type.Select(c => (byte)c), .. data, 0, 0, 0, 0];
        MemoryStream raw = new MemoryStream();
        using (ZLibStream z = new ZLibStream(raw, CompressionLevel.Fastest, true))
            z.Write(new byte[2 * 17]);    // two rows: a filter byte and four RGBA pixels each
        return [0x89, .. "PNG\r\n\x1a\n".Select(c => (byte)c),
            .. Chunk("IHDR", [0, 0, 0, 4, 0, 0, 0, 2, 8, 6, 0, 0, 0]), .. Chunk("IDAT", raw.ToArray()), .. Chunk("IEND", [])];
    }

    [Fact]
    public void SongSelectListsImportedSongsAndTheLogNamesTheBrokenOne()
    {
        string game = GameProcess.NewFolder();
        string pack = WritePack(game, """
            {"name": "Sample Pack", "songs": [
              {"id": "one", "title": "First Light", "artist": "Ann", "levels": [3, 0, 9, 0], "audio": "a.ogg", "jacket": "j.png"},
              {"id": "two", "title": "Second", "artist": "Cy", "levels": [0, 6, 0, 0], "audio": "a.ogg"},
              {"id": "three", "title": "Broken Song", "levels": [5, 0, 0, 0], "audio": "a.ogg"}]}
            """,
            ("a.ogg", "OggS"), ("one0.spc", "chart(120, 4)\ntap(1000, 1, 2)\n"), ("one2.spc", "chart(120, 4)\n"),
            ("two1.spc", """{"notes": [{"type": 1, "timeMs": 1000, "fractions": [[1,2],[1,2],[1,4],[1,4]]}]}"""),
            ("three0.spc", "chart(120, 4)\ntap(1000, x, 2)\n"));
        File.WriteAllBytes(Path.Combine(pack, "j.png"), Png());

        (int exit, string output) = GameProcess.Run(game, "songselect");

        Assert.Equal(0, exit);
        Assert.Contains("First Light / Ann [Sample Pack] MIN 3 EVO - ULT 9 FBD - | jacket 4x2 | audio reads", output);
        Assert.Contains("Second / Cy [Sample Pack] MIN - EVO 6 ULT - FBD - | no jacket | audio reads", output);
        Assert.Contains("Opening / Kaede [Main Story]", output);
        Assert.DoesNotContain("Broken Song /", output);
        Assert.Contains("'Broken Song' was left out: three0.spc: text chart: expected tap(ms, width, lane)", output);
    }

    [Theory]
    [InlineData("""{"songs": []}""", "pack 'sample' was left out: its pack.json has no \"name\"")]
    [InlineData("""{"name": "P", "songs": [{"id": "s", "title": "S", "levels": [1]}]}""", "song 1 was left out: it has no \"audio\"")]
    [InlineData("""{"name": "P", "songs": [{"id": "s", "title": "S", "levels": [1], "audio": "gone.ogg"}]}""",
        "'S' was left out: the audio file 'gone.ogg' is missing")]
    [InlineData("""{"name": "P", "songs": [{"id": "s", "title": "S", "levels": [1], "audio": "a.ogg"}]}""",
        "'S' was left out: its chart 's0.spc' is missing")]
    public void ImportLeavesOutWhatIsIncomplete(string json, string logged)
    {
        string game = GameProcess.NewFolder();
        WritePack(game, json, ("a.ogg", "OggS"));
        var validate = (Func<ChartInfo, bool>)Delegate.CreateDelegate(typeof(Func<ChartInfo, bool>),
            typeof(CustomSongCore).GetMethod("Validate", BindingFlags.NonPublic | BindingFlags.Static));
        StringWriter log = new StringWriter();
        TextWriter console = Console.Out;
        Console.SetOut(log);
        try
        {
            Assert.Empty(ChartFolderLibrary.ImportPacks(Path.Combine(game, "CustomSongs"), validate));
        }
        finally { Console.SetOut(console); }
        Assert.Contains(logged, log.ToString());
    }
}
