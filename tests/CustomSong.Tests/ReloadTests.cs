using System.Reflection;
using Xunit;

namespace CustomSong.Tests;

public class ReloadTests
{
    private const string Chart = "chart(120, 4)\ntap(1000, 1, 2)\n";

    private static string Pack(params string[] songs) =>
        $$"""{"names": ["样本", "樣本", "Sample Pack", "サンプル", "샘플"], "songs": [{{string.Join(", ", songs)}}]}""";

    private static string Song(string id, string title) =>
        $$"""{"id": "{{id}}", "title": "{{title}}", "artist": "Ann", "levels": [3, 0, 0, 0], "audio": "a.ogg", "jacket": "j.png"}""";

    [Fact]
    public void SongSelectTakesInTheChangedFolderAndNothingStaysPatchedAtQuit()
    {
        string game = GameProcess.NewFolder();
        string pack = SongsTests.WritePack(game, Pack(Song("one", "First Light")), ("a.ogg", "OggS"), ("one0.spc", Chart));

        // The watcher is given a moment to notice each change before the next visit.
        File.WriteAllBytes(Path.Combine(pack, "j.png"), SongsTests.Png());
        (int exit, string output) = GameProcess.Run(game,
            "songselect",
            ("pack Sample Pack:", (Action)(() =>
            {
                SongsTests.WritePack(game, Pack(Song("one", "Morning Light"), Song("two", "Second")), ("two0.spc", Chart));
                Thread.Sleep(500);
            })),
            "songselect", "language 3", "songselect",
            ("pack サンプル:", (Action)(() => { Directory.Delete(pack, true); Thread.Sleep(500); })),
            "songselect", "quit");

        Assert.Equal(0, exit);
        string[] visits = output.Split("song select\n");
        Assert.Equal(5, visits.Length);
        Assert.Contains("First Light / Ann [Sample Pack]", visits[1]);
        // The reloaded songs wear their jackets again.
        Assert.Contains("Morning Light / Ann [Sample Pack] MIN 3 EVO - ULT - FBD - | jacket 4x2", visits[2]);
        Assert.Contains("Second / Ann [Sample Pack]", visits[2]);
        Assert.Contains("pack Sample Pack: 2 songs\n", visits[2]);
        Assert.DoesNotContain("First Light", visits[2]);
        // The game loads its own pack names again for the new language; the custom pack's is written again.
        Assert.Contains("Second / Ann [サンプル]", visits[3]);
        Assert.Contains("Opening / Kaede", visits[4]);
        Assert.DoesNotContain(" / Ann ", visits[4]);
        Assert.DoesNotContain("pack サンプル", visits[4]);
        Assert.Contains("patched after unload: none", output);
        Assert.Contains("detoured after unload: none", output);
    }

    private static FieldInfo Field(string name) => typeof(CustomSongCore).GetField(name, BindingFlags.NonPublic | BindingFlags.Static);

    [Fact]
    public void WithoutAWatcherTheFingerprintDecidesTheReload()
    {
        string game = GameProcess.NewFolder();
        string root = Path.Combine(game, "CustomSongs");
        Directory.CreateDirectory(root);
        Assert.Null(Field("_watcher").GetValue(null));
        Field("_root").SetValue(null, root);
        Field("_fingerprint").SetValue(null,
            typeof(CustomSongCore).GetMethod("Fingerprint", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, [root]));
        List<ChartPack> before = new List<ChartPack>();
        Field("_packs").SetValue(null, before);

        // An unchanged folder is not imported again; a changed one is, once.
        CustomSongCore.HotReloadIfChanged();
        Assert.Same(before, Field("_packs").GetValue(null));
        SongsTests.WritePack(game, Pack(Song("one", "First Light")), ("a.ogg", "OggS"), ("one0.spc", Chart));
        CustomSongCore.HotReloadIfChanged();
        object after = Field("_packs").GetValue(null);
        Assert.Single((List<ChartPack>)after);
        CustomSongCore.HotReloadIfChanged();
        Assert.Same(after, Field("_packs").GetValue(null));
    }
}
