/*
 * Tests autoplay end to end and in parts. A game run toggles AUTO around two plays of one chart.
 * AutoSong.Lanes is checked for each note type and time. Chart.Read is fed a hand-built native
 * array, and AutoSwitch is checked to follow a panel's active state and its destruction.
 */
using System.Text.RegularExpressions;
using CustomSong.Auto;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppInterop.Runtime.Runtime;
using UnityEngine;
using Xunit;

namespace CustomSong.Tests;

/// <summary>
/// Tests in the registry collection do not run in parallel with each other, as they share the
/// IL2CPP registry.
/// </summary>
[Collection("registry")]
public class AutoTests
{
    [Fact]
    public void TheAutoRowTogglesAutoplayAndAutoplayPlaysTheChart()
    {
        string game = GameProcess.NewFolder();
        SongsTests.WritePack(game, """{"name": "P", "songs": [{"id": "auto", "title": "Auto", "levels": [1, 0, 0, 0], "audio": "a.ogg"}]}""",
            ("a.ogg", "OggS"), ("auto0.spc", "chart(120, 4)\ntap(500, 1, 2)\nhold(800, 1, 1, 400)\nflick(1300, 1, 4, 1, 1)\n" +
                "skyarea(1600, 1, 4, 2, 3, 4, 2, 0, 0, 400)\n"));

        (int exit, string output) = GameProcess.Run(game, "style", "press AUTO", "play auto 0", "press AUTO", "play auto 0");

        Assert.Equal(0, exit);
        string[] shown = Regex.Matches(output, @"AUTO: (ON|OFF)").Select(m => m.Groups[1].Value).ToArray();
        // AUTO shows OFF at first, ON after the first press and OFF after the second.
        Assert.Equal(new[] { "OFF", "ON", "OFF" }, shown);
        string[] results = Regex.Matches(output, @"RESULTS: .*").Select(m => m.Value).ToArray();
        // The chart holds four notes: tap, hold, flick and skyarea. With autoplay all four are
        // pure, and without it all four are lost.
        Assert.Equal(new[] { "RESULTS: AUTO PLAY | PURE 4 FAR 0 LOST 0 | particles off",
            "RESULTS: TRACK LOST | PURE 0 FAR 0 LOST 4 | particles off" }, results);
        Assert.Contains("judgement point shown in 0 frames", output);
    }

    [Theory]
    [InlineData(1, 1, 1000, 1000, 0.5f, 0.5f, 990, 1005, 2)]       // a tap in its first pass
    [InlineData(1, 1, 1000, 1000, 0.5f, 0.5f, 1000, 1016, -1)]     // and not again
    [InlineData(1, 1, 1000, 1000, 0.5f, 0.5f, 980, 995, -1)]       // nor before its time
    [InlineData(4, 4, 2000, 2000, 0.25f, 0.25f, 1990, 2010, 5)]    // a flick as a tap, in the sky
    [InlineData(2, 1, 1500, 2000, 0.25f, 0.25f, 1700, 1716, 1)]    // a hold through its length
    [InlineData(2, 1, 1500, 2000, 0.25f, 0.25f, 2000, 2016, -1)]   // let go at its end
    [InlineData(5, 4, 3000, 3500, 0.25f, 0.75f, 3240, 3250, 6)]    // a sky area under its centre
    [InlineData(5, 4, 3000, 3500, 0.25f, 0.75f, 3490, 3510, 7)]    // at its end
    [InlineData(3, 0, 1000, 1000, 0.5f, 0.5f, 990, 1005, -1)]      // a carrier is no note to touch
    public void AutoplayHoldsEachNoteTypesLane(int type, int side, int start, int end, float from, float to,
        double floor, double ms, int lane)
    {
        var note = new Chart.Note { Type = type, Side = side, StartMs = start, EndMs = end, StartCenter = from, EndCenter = to };
        // A lane index becomes one bit of the mask, so lane 2 gives 1UL << 2 = 4 and -1 gives 0.
        // By the tap rows, a note counts when its time lies after floor and at or before ms: 990 <
        // 1000 <= 1005 fires, while a floor of 1000 does not.
        Assert.Equal(lane < 0 ? 0UL : 1UL << lane, AutoSong.Lanes([note], floor, ms));
    }

    [Fact]
    public unsafe void TheChartIsReadInStartOrder()
    {
        // Elements are 128 bytes apart; only the id at 0, the start at 0x18 and the start centre
        // at 0x28 are filled.
        nint notes = Il2CppArrayBase.New(0, 2, 128);
        foreach ((int i, long id, int start) in new[] { (0, 7L, 900), (1, 8L, 300) })
        {
            nint n = notes + Il2CppArrayBase.Elements + i * 128;
            *(long*)n = id;
            *(int*)(n + 0x18) = start;
            *(float*)(n + 0x28) = 0.5f;
        }
        Chart chart = Chart.Read(notes);
        Assert.True(chart.Loaded);
        // The array holds 900 before 300, and Read hands them back sorted by start.
        Assert.Equal(new[] { (8L, 300), (7L, 900) }, chart.Notes.Select(n => (n.NoteId, n.StartMs)));
        Assert.Equal(0.5f, chart.Notes[0].StartCenter);
    }

    [Fact]
    public void ThePageIsOpenWhileThePanelIsActive()
    {
        nint klass = Il2CppRegistry.DefineClass(Il2CppRegistry.DefineImage("Tests.dll"), "Tests", "Panel", 0x20);
        GameObject go = new GameObject("panel");
        AutoSwitch.Attach(go.AddComponent(klass));
        Assert.True(AutoSwitch.PageIsOpen);

        // What is no object leaves the panel in place.
        AutoSwitch.Attach(0x12345);
        Assert.True(AutoSwitch.PageIsOpen);

        // Hiding the panel closes the page at once.
        go.SetActive(false);
        Assert.False(AutoSwitch.PageIsOpen);
        go.SetActive(true);
        // The panel is active again when destroyed, so only running a frame to complete the
        // destruction closes the page.
        UnityEngine.Object.Destroy(go);
        PlayerLoop.RunFrame();
        Assert.False(AutoSwitch.PageIsOpen);
    }
}
