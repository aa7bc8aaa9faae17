/*
 * Plays two charts of one song, clears one chart's scores through the settings sheet, and checks
 * the saved scores. Confirming removes that chart's results and high score, cancelling keeps them,
 * and the other chart's are untouched either way.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace CustomSong.Tests;

public class ClearScoreTests
{
    [Theory]
    [InlineData("confirm", 0, 0)]
    [InlineData("cancel", 2, 1)]
    public void TheSettingsRowClearsThePickedChartsScoresOnceConfirmed(string answer, int results, int highscores)
    {
        string game = GameProcess.NewFolder();
        SongsTests.WritePack(game, """
            {"name": "P", "songs": [{"id": "one", "title": "One", "levels": [3, 0, 9, 0], "audio": "a.ogg"}]}
            """, ("a.ogg", "OggS"), ("one0.spc", "chart(120, 4)\ntap(1000, 1, 2)\n"), ("one2.spc", "chart(120, 4)\ntap(1000, 1, 2)\n"));

        (int exit, string output) = GameProcess.Run(game,
            "play one 2 press", "play one 0 press", "play one 0", "settings", "press 清除成绩", answer, "scores");

        Assert.Equal(0, exit);
        Assert.Contains("sheet: 清除成绩 / 确定删除该谱成绩？ [确定] [取消]", output);
        // Only the output after the last scores command is checked.
        string saved = output[output.LastIndexOf("scores\n")..];
        // The chart played twice keeps two results and one high score when the clear is cancelled,
        // and none when it is confirmed. The once-played chart keeps its single score of 10000000.
        Assert.Equal(results, Regex.Matches(saved, @"result \d+ 1 ").Count);
        Assert.Equal(highscores, Regex.Matches(saved, @"highscore [0-9A-F]{4}01 ").Count);
        Assert.Single(Regex.Matches(saved, @"result \d+ 4 10000000"));
        Assert.Single(Regex.Matches(saved, @"highscore [0-9A-F]{4}04 10000000"));
    }
}
