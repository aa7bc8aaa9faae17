using Xunit;

namespace CustomSong.Tests;

public class PlayTests
{
    [Fact]
    public void TextChartPlaysWithItsDirectives()
    {
        string folder = GameProcess.NewFolder();
        string song = Path.Combine(folder, "CustomSongs", "demo");
        Directory.CreateDirectory(song);
        File.WriteAllText(Path.Combine(song, "pack.json"),
            """{"name": "Demo", "songs": [{"id": "demo", "title": "Demo", "levels": [0, 0, 5, 0], "audio": "demo.ogg"}]}""");
        File.WriteAllBytes(Path.Combine(song, "demo.ogg"), "OggS"u8.ToArray());
        File.WriteAllText(Path.Combine(song, "demo2.spc"), """
            chart(120, 4)
            tap(1000, 1, 2)
            tap(1500, 1, 3)
            hold(2000, 1, 1, 500)
            flick(2600, 1, 4, 1, 1)
            skyarea(3000, 1, 4, 2, 3, 4, 2, 0, 0, 500)
            bpm(2000, 180)
            scenecontrol(1000, trackdisplay, 200, 128)
            setcolor(1500, 0, #FF8000)
            showtext(1200, 7)
            """);
        File.WriteAllText(Path.Combine(song, "demo2.showtext.json"), """[{"id": 7, "text": "seven"}]""");

        (int exit, string output) = GameProcess.Run(folder, "play demo 2 press", "play opening 1 press");

        Assert.Equal(0, exit);
        Assert.Contains("demo2.spc: 5 notes, 2 events, bpm 120", output);
        Assert.Contains("event: type 1 at 2000 value 180", output);
        Assert.Contains("directive: Kind=TrackDisplay Time=1000 Value=200 Mode=128", output);
        Assert.Contains("directive: Kind=SetColor Time=1500 Rgba=4286578943 EdgeGlow=True", output);
        Assert.Contains("directive: Value=seven Start=1200", output);
        Assert.Contains("results: pure 5, far 0, lost 0", output);
        // The game's own chart plays as well.
        Assert.Contains("results: pure 2, far 0, lost 0", output[output.IndexOf("charts/opening1.spc: 2 notes")..]);
    }
}
