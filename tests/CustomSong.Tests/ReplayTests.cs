using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using CustomSong.Auto;
using CustomSong.Replay;
using Xunit;

namespace CustomSong.Tests;

[Collection("registry")]
public class ReplayTests
{
    [Fact]
    public void AShiftRetryReplaysTheRecordedRunUntilTheResultsAreLeft()
    {
        string game = GameProcess.NewFolder();
        SongsTests.WritePack(game, """{"name": "P", "songs": [{"id": "rp", "title": "Rp", "levels": [1, 0, 0, 0], "audio": "a.ogg"}]}""",
            ("a.ogg", "OggS"), ("rp0.spc", "chart(120, 4)\ntap(500, 1, 0)\ntap(700, 1, 1)\nflick(900, 1, 4, 1, 1)\n" +
                string.Concat(Enumerable.Range(0, 7).Select(i => $"tap({1100 + 200 * i}, 1, {i % 4})\n"))));

        (int exit, string output) = GameProcess.Run(game, "play rp 0 manual", "shift down", "retry", "shift up", "leave", "retry");

        Assert.Equal(0, exit);
        string[] results = Regex.Matches(output, "RESULTS: .*").Select(m => m.Value).ToArray();
        Assert.Equal(Enumerable.Repeat("RESULTS: TRACK COMPLETE | PURE 6 FAR 2 LOST 2 | particles off", 3), results);
        Assert.Equal(new[] { "RETRY", "回放", "RETRY", "回放", "RETRY", "RETRY" },
            Regex.Matches(output, "retry button: (.*)").Select(m => m.Groups[1].Value));
        // The replay presses nothing itself, plays every frame of the run and skips the splash.
        Assert.Equal(new[] { "8", "0", "8" }, Regex.Matches(output, @"the player pressed (\d+) times").Select(m => m.Groups[1].Value));
        Assert.Equal(new[] { "3", "0", "3" }, Regex.Matches(output, @"results splash: (\d+) frames").Select(m => m.Groups[1].Value));
        Assert.DoesNotContain("corrected", output);
    }

    private static Chart Chart(params (int Ms, long Id)[] notes) => new()
    {
        Loaded = true,
        Notes = notes.Select((n, i) => new Chart.Note { StartMs = n.Ms, NoteId = n.Id, At = i }).ToArray(),
    };

    [Theory]
    [InlineData(true, 0, 1000, 2000)]
    [InlineData(false, 0, 1000)]           // a note fewer
    [InlineData(false, 10, 1000, 2000)]    // another first time
    [InlineData(false, 0, 1000, 2010)]     // another last time
    public void ARecordingMatchesOnlyItsChart(bool matches, params int[] times)
    {
        var data = new ReplayData { NoteCount = 3, FirstMs = 0, LastMs = 2000, Checksum = 1 ^ 2 ^ 3 };
        Assert.Equal(matches, data.Matches(Chart(times.Select((t, i) => (t, (long)i + 1)).ToArray())));
        Assert.False(data.Matches(Chart((0, 1), (1000, 2), (2000, 4))));      // other ids
        Assert.True(new ReplayData().Matches(Chart()));
        Assert.False(new ReplayData().Matches(new Chart()));                 // not read
    }

    [Theory]
    [InlineData(-1, -1)]
    [InlineData(0, 0)]
    [InlineData(20, 1)]
    [InlineData(33, 2)]
    [InlineData(500, 2)]
    public void TickAtIsTheLastTickAtOrBefore(double ms, int tick)
    {
        var data = new ReplayData();
        Assert.Equal(-1, data.TickAt(ms));
        foreach (double at in new[] { 0, 16, 33 }) data.Ticks.Add(new ReplayData.Tick { Ms = at });
        Assert.Equal(tick, data.TickAt(ms));
    }

    [Fact]
    public unsafe void TheRecorderTakesTheJudgedNotesOfItsWindow()
    {
        Chart chart = Chart((0, 10), (1000, 11), (2000, 12));
        chart.Records = Marshal.AllocHGlobal(0x20 + 3 * 128);
        for (int i = 0; i < 3; i++) chart.Judged(chart.Notes[i]) = 1;
        var recorder = new ReplayRecorder(chart);
        try
        {
            recorder.Hb(1000);
            recorder.Hb(1000);               // the render pass
            Assert.Equal(new long[] { 11 }, recorder.Finish().Points.Keys);
            recorder.Hb(1700);               // 300 ms ahead: not yet
            Assert.Single(recorder.Finish().Points);
            recorder.Hb(1760);
            Assert.Equal(new long[] { 11, 12 }, recorder.Finish().Points.Keys.Order());
            Assert.Equal(3, recorder.Finish().Ticks.Count);
            Assert.Equal(2, recorder.Finish().Recorded);
        }
        finally { Marshal.FreeHGlobal(chart.Records); }
    }

    [Theory]
    [InlineData("ResultsScene", "GameScene", false, true)]       // a retry keeps the recording
    [InlineData("ResultsScene", "SongSelectScene", false, false)]
    [InlineData("GameScene", "GameScene", true, true)]           // a replay restarting
    [InlineData("GameScene", "GameScene", false, false)]         // a manual reload
    [InlineData("GameScene", "SongSelectScene", true, false)]
    public void TheSessionFollowsTheScenes(string from, string to, bool playing, bool kept)
    {
        var data = new ReplayData { Recorded = 1 };
        ReplayCore.Data = data;
        ReplayCore.Playing = playing;
        ReplayCore.OnTransition(from, to);
        Assert.Equal(kept, ReplayCore.HasRecording);
        ReplayCore.Data = null;
        ReplayCore.Playing = false;
    }
}
