using System.Text;
using Xunit;

namespace CustomSong.Tests;

public class FontPoolTests
{
    private const string Pack = """{"name": "P", "songs": [{"id": "s", "title": "Plain", "artist": "דנה", "designer": "עמית", "levels": [1, 0, 0, 0], "audio": "a.ogg"}]}""";

    [Fact]
    public void APacksFontGivesTheGameTheGlyphsItsSongTextNeeds()
    {
        string game = GameProcess.NewFolder();
        string pack = SongsTests.WritePack(game, Pack, ("a.ogg", "OggS"), ("s0.spc", "chart(120, 4)\n"));
        File.Copy("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf", Path.Combine(pack, "font.ttf"));
        string without = GameProcess.NewFolder();
        SongsTests.WritePack(without, Pack, ("a.ogg", "OggS"), ("s0.spc", "chart(120, 4)\n"));

        Assert.Contains("font maps: דנה עמית", GameProcess.Run(game, "font דנה עמית").Output);
        Assert.Contains("font lacks: דנהעמית", GameProcess.Run(without, "font דנה עמית").Output);
    }

    [Fact]
    public void AChartPastThePointsCeilingPlaysAfterTheLift()
    {
        StringBuilder chart = new StringBuilder("chart(120, 4)\n");
        for (int i = 0; i < 16200; i++)
            chart.Append("tap(1000, 1, 2)\n");
        string game = GameProcess.NewFolder();
        SongsTests.WritePack(game, Pack, ("a.ogg", "OggS"), ("s0.spc", chart.ToString()));

        string output = GameProcess.Run(game, "play s 0").Output;

        Assert.DoesNotContain("could not be loaded", output);
        Assert.Contains("s0.spc: 16200 notes", output);
    }
}
