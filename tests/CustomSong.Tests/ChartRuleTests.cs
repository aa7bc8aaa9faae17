/*
 * Covers the text and JSON chart readers and the ICP1 format. The cases are: broken rows naming
 * the rule they break, a skipped byte order mark, parallel skyarea lines keeping their numbers, a
 * write-then-read round trip, carrier notes becoming scene directives, sky visuals joining on a
 * shared span, and lyric end times being filled in.
 */
using Xunit;

namespace CustomSong.Tests;

/// <summary>
/// The SceneDirectives collection keeps these tests from running alongside others that change
/// SceneDirectives' static current state.
/// </summary>
[Collection("SceneDirectives")]
public class ChartRuleTests
{
    [Theory]
    [InlineData("tap(1000, 1)", "tap(ms, width, lane)")]
    [InlineData("hold(1000, 1, 1)", "hold(ms, lane, width, duration)")]
    [InlineData("skyarea(0, 1, 0, 2, 3, 4, 2, 0, 0, 500)", "skyarea with a zero split")]
    [InlineData("scenecontrol(0, spin)", "scenecontrol mode 'spin'")]
    [InlineData("trackmove(0, 0, 0, 0, 0, 0, 0, 5, 10)", "trackmove ease 0..3")]
    [InlineData("skyareapack(1)", "retired")]
    public void ABrokenRowNamesItsRule(string row, string rule)
    {
        // A broken row must fail both TryParse and Encoded; Encoded returns null and gives a
        // reason with its own prefix.
        Assert.False(TextChart.TryParse("chart(120, 4)\n" + row, out _, out string reason));
        Assert.Contains(rule, reason);
        Assert.Null(TextChart.Encoded(System.Text.Encoding.UTF8.GetBytes("chart(120, 4)\n" + row), "broken", out reason));
        Assert.StartsWith("text chart: expected", reason);
    }

    [Fact]
    public void AChartWithoutItsChartRowIsRefused()
    {
        Assert.False(TextChart.TryParse("tap(1000, 1, 2)", out _, out string reason));
        Assert.Contains("no chart(bpm, beats) row", reason);
    }

    [Theory]
    [InlineData("chart(120, 4)\ntap(1000, 1, 2)")]
    [InlineData("""{"notes": [{"type": 1, "timeMs": 1000, "fractions": [[1,2],[1,2],[1,4],[1,4]]}]}""")]
    public void AChartAfterAByteOrderMarkReads(string chart)
    {
        // The three leading bytes are the UTF-8 byte order mark; both the text and the JSON form
        // must read past it.
        byte[] encoded = TextChart.Encoded([0xEF, 0xBB, 0xBF, .. System.Text.Encoding.UTF8.GetBytes(chart)], "bom", out string reason);

        Assert.Null(reason);
        Assert.True(Icp1Reader.TryRead(encoded, "bom", out Icp1Reader read, out _));
        Assert.Equal(1000, read.Notes[0].Start);
    }

    [Fact]
    public void SkyareaLinesRunningSideBySideKeepTheirNumbers()
    {
        // Two lines of two areas, each second area continuing the first.
        Assert.True(TextChart.TryParse("chart(120, 4)\n" +
            "skyarea(0, 1, 4, 1, 1, 4, 1, 0, 0, 500)\nskyarea(500, 1, 4, 1, 1, 4, 1, 0, 0, 500)\n" +
            "skyarea(0, 3, 4, 1, 3, 4, 1, 0, 0, 500)\nskyarea(500, 3, 4, 1, 3, 4, 1, 0, 0, 500)", out TextChart chart, out _));

        // Notes come back ordered by start and then line: the two lines are numbered 1 and 2, and
        // each continuation at 500 keeps its line's number.
        Assert.Equal(new[] { (0, 1), (0, 2), (500, 1), (500, 2) }, chart.Notes.Select(n => (n.Start, n.Line)));
    }

    [Fact]
    public void JsonChartReadsAndEncodes()
    {
        const string json = """{"bpm": 150, "notes": [{"type": 1, "timeMs": 500, "fractions": [[2,4],[2,4],[1,4],[1,4]]}]}""";
        Assert.True(TextChart.TryParseJson(json, out TextChart chart, out _));
        Assert.Equal(150f, chart.Bpm);
        Assert.Single(chart.Notes);
        Assert.Equal(0, chart.Events[0].Type);
        byte[] encoded = TextChart.Encoded(System.Text.Encoding.UTF8.GetBytes(json), "json", out _);
        Assert.True(Icp1Reader.TryRead(encoded, "json", out Icp1Reader read, out _));
        Assert.Equal(500, read.Notes[0].Start);
        Assert.Null(TextChart.Encoded(System.Text.Encoding.UTF8.GetBytes("""{"bpm": 1}"""), "json", out string reason));
        Assert.Equal("json chart: the document has no notes array", reason);
    }

    [Fact]
    public void Icp1RoundTripGivesTheNotesBack()
    {
        Assert.True(TextChart.TryParse("chart(140, 4)\ntap(1000, 1, 2)\nhold(2000, 3, 2, 500)\nflick(2600, 3, 8, 1, 2)", out TextChart chart, out _));
        // Build and TryRead are given the same key string.
        byte[] file = Icp1Writer.Build(chart, "key");

        Assert.True(Icp1Reader.TryRead(file, "key", out Icp1Reader read, out _));
        Assert.Equal(140f, read.Bpm);
        // Types 1, 2 and 4 are the tap, hold and flick in their written order.
        Assert.Equal(new[] { 1, 2, 4 }, read.Notes.Select(n => n.Type));
        Assert.Equal(new[] { 1000, 2000, 2600 }, read.Notes.Select(n => n.Start));
        // A hold's end is its start plus its duration: 2000 + 500 = 2500.
        Assert.Equal(2500, read.Notes[1].End);
        Assert.Equal((3, 8), (read.Notes[2].Num[0], read.Notes[2].Den[0]));
        // Flags of 2 << 8 is 512.
        Assert.Equal(2 << 8, read.Notes[2].Flags);

        // A note on a negative line leaves the notes after it readable.
        chart.Notes.Insert(0, new TextChart.Note { Type = 3, Line = -50, Plains = new int[8] });
        Assert.True(Icp1Reader.TryRead(Icp1Writer.Build(chart, "key"), "key", out read, out _));
        Assert.Equal(new long[] { -50, 0, 1, 2 }, read.Notes.Select(n => n.Line));
        Assert.Equal(new[] { 0, 1000, 2000, 2600 }, read.Notes.Select(n => n.Start));

        // Dropping the last byte breaks the length check, and changing byte 3 spoils the last
        // character of the ICP1 mark.
        Assert.False(Icp1Reader.TryRead(file[..^1], "key", out _, out string reason));
        Assert.Equal("the counts do not match the file length", reason);
        file[3] = (byte)'2';
        Assert.False(Icp1Reader.TryRead(file, "key", out _, out reason));
        Assert.Equal("it does not start with ICP1", reason);
    }

    [Fact]
    public void BinaryCarrierPublishesItsContainers()
    {
        var chart = new TextChart();
        // A carrier is a type 3 note whose Flags hold the magic above the low eight bits and the
        // sub-mode below them.
        void Carrier(int magic, int sub, int line, int start, int end, int num) => chart.Notes.Add(new TextChart.Note
        {
            Type = 3, Flags = magic << 8 | sub, Line = line, Start = start, End = end,
            Plains = new[] { num, 1, 0, 1, 0, 1, 0, 1 },
        });
        Carrier(0x53434E, 1, 5, 100, 200, 128);  // SCN trackdisplay
        Carrier(0x53434E, 2, 6, 300, 1, 0);      // SCN hidegroup
        Carrier(0x53434E, 3, 7, 400, 1, 0);      // SCN sub-mode 3: dropped
        Carrier(0x414F46, 0, 40, 0, 0, 0);       // AOF
        Carrier(0x545854, 0, 9, 500, 0, 24);     // TXT, size 24/1
        BinaryReadback.Publish(0, "carrier", Icp1Writer.Build(chart, "carrier"));

        SceneDirectives.Activate("carrier");
        var current = SceneDirectives.Current;
        // Four of the five carriers become directives.
        Assert.Equal(4, current.Length);
        // The trackdisplay directive takes its group from the line (5), its value from the end
        // (200) and its mode from the first numerator (128).
        Assert.Contains(current, e => e.Kind == SceneDirectives.Kind.TrackDisplay && e.Group == 5 && e.Value == 200 && e.Mode == 128);
        Assert.Contains(current, e => e.Kind == SceneDirectives.Kind.HideGroup && e.Group == 6 && e.Time == 300);
        Assert.Contains(current, e => e.Kind == SceneDirectives.Kind.AudioOffset && e.Value == 40);
        Assert.Contains(current, e => e.Kind == SceneDirectives.Kind.ShowText && e.Value == 9 && e.Size == 24);
    }

    [Fact]
    public void JoinVisualsLinksAContinuationBySharedSpan()
    {
        var visuals = new List<SceneDirectives.SkyVisual>
        {
            new() { Group = 1, Start = 0, End = 500, EndCenter = 0.5f, EndWidth = 0.5f, IsFirst = true, IsLast = true },
            new() { Group = 1, Start = 501, End = 900, StartCenter = 0.75f, StartWidth = 0.5f, IsFirst = true, IsLast = true },
            new() { Group = 2, Start = 500, End = 900, StartCenter = 0.75f, StartWidth = 0.5f, IsFirst = true, IsLast = true },
        };
        // Visuals 0 and 1 are in the same group, and visual 1 starts 1 ms after visual 0 ends.
        TextChart.JoinVisuals(visuals);

        // The shared span is where the two extents overlap: centre 0.5 width 0.5 covers 0.25 to
        // 0.75, and centre 0.75 covers 0.5 to 1.0, so they share 0.5 to 0.75.
        Assert.Equal((0.5f, 0.75f, false), (visuals[0].NextLo, visuals[0].NextHi, visuals[0].IsLast));
        Assert.Equal((0.5f, 0.75f, false), (visuals[1].PrevLo, visuals[1].PrevHi, visuals[1].IsFirst));
        // Visual 2, in group 2, stays a first piece.
        Assert.True(visuals[2].IsFirst);
    }

    [Fact]
    public void LyricsRunToTheNextLineOrTheirEnd()
    {
        Assert.True(TextChart.TryParse("chart(120, 4)\ntext(4000, \"b\")\ntext(1000, \"a, too\", end=2500)\ntext(4:18.400, \"c\")", out TextChart chart, out _));

        // Lyrics come back sorted by start, and one with no end runs to the next lyric's start.
        // 4:18.400 reads as 4 × 60000 + 18400 = 258400 ms, and the last lyric here ends 6000 ms
        // after its start.
        Assert.Equal(new[] { ("a, too", 1000, 2500), ("b", 4000, 258400), ("c", 258400, 264400) },
            chart.Lyrics.Select(l => (l.Value, l.Start, l.End)));
    }
}
