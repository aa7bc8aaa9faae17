/*
 * Checks the song effect directives two ways: one test plays a chart in a separate game process
 * and matches the lines it prints at given times, and the rest set the static Current or
 * CurrentTexts lists and then call the effect classes, through reflection where their members are
 * private. The order matters: a timeline is built or synced only after its entries are set.
 */
using System.Reflection;
using Xunit;
using static CustomSong.SceneDirectives;

namespace CustomSong.Tests;

/// <summary>
/// xUnit runs the tests of one collection one after another, which these need because they all
/// assign the same static lists.
/// </summary>
[Collection("SceneDirectives")]
public class EffectsTests
{
    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static;

    [Fact]
    public void PlayShowsEachEffectAtItsTime()
    {
        string game = GameProcess.NewFolder();
        SongsTests.WritePack(game, """
            {"name": "Fx", "songs": [{"id": "fx", "title": "Fx", "levels": [0, 0, 5, 0], "audio": "a.ogg"}]}
            """, ("a.ogg", "OggS"), ("fx2.spc", """
            chart(120, 4)
            tap(1000, 1, 2)
            tap(1500, 1, 3)
            scenecontrol(500, trackdisplay, 500, 0)
            trackmove(1000, 2, 0, 0, 90, 0, 0, 0, 110)
            trackmove(1110, 2, 0, 0, 90, 0, 0, 0, 1000)
            setcolor(1250, 0, #FF8000)
            timinggroup(1)
            tap(2500, 1, 1)
            hidegroup(2000, 1)
            }
            timinggroup(2, noinput)
            skyarea(2500, 1, 4, 2, 3, 4, 2, 0, 0, 500)
            }
            text(1200, "hello")
            """));

        (int exit, string output) = GameProcess.Run(game, "play fx 2");

        Assert.Equal(0, exit);
        Assert.Contains("at 250: track alpha 1.00, position (0.00, 0.00, 0.00), rotation (0.00000, 0.00000, 0.00000, 1.00000)", output);
        Assert.Contains("at 750: track alpha 0.50", output);
        // The quaternion (0, -0.70711, 0, 0.70711) is a turn of -90 degrees about Y, as sin 45° =
        // cos 45° = 0.70711.
        Assert.Contains("at 1250: track alpha 0.00, position (2.00, 0.00, 0.00), rotation (0.00000, -0.70711, 0.00000, 0.70711)", output);
        // No notes line is expected before the setcolor at 1250, nor a captions line before the
        // text at 1200.
        Assert.DoesNotContain("at 1000: notes", output);
        // #FF8000 gives green 0x80 = 128, and 128 / 255 = 0.502.
        Assert.Contains("at 1250: notes 1 RGBA(1.000, 0.502, 0.000, 1.000)\n", output);
        Assert.Contains("at 2000: notes 2 hidden\n", output);
        Assert.DoesNotContain("at 1250: noinput", output);
        Assert.Contains("at 1500: noinput noinput 2500-3000 at (-2.00, 0.00, 9.", output);
        Assert.DoesNotContain("at 1000: captions", output);
        Assert.Contains("at 1250: captions \"hello\" alpha 0.90", output);
    }

    [Theory]
    [InlineData(-1, 1f)]
    [InlineData(250, 0.75f)]
    [InlineData(500, 0.5f)]     // the second fade starts where the first was cut off
    [InlineData(1000, 0.75f)]
    [InlineData(3000, 1f)]      // 300 is clamped to full alpha
    public void TrackDisplayTimeline(double now, float alpha)
    {
        // The expected values fit a fade from 1 toward 0 over 1000 ms (0.75 at 250, 0.5 at 500),
        // then a fade from 0.5 toward 1 over 1000 ms (0.75 at 1000).
        Current = [new Entry { Kind = Kind.TrackDisplay, Time = 0, Value = 1000, Mode = 0 },
            new Entry { Kind = Kind.TrackDisplay, Time = 500, Value = 1000, Mode = 300 }];
        typeof(TrackDisplay).GetMethod("BuildTimeline", Private)!.Invoke(null, null);

        Assert.Equal(alpha, (float)typeof(TrackDisplay).GetMethod("Evaluate", Private)!.Invoke(null, [now])!, 3);
    }

    /// <summary>
    /// Mode 0 keeps t, mode 1 gives t² (0.5 → 0.25), mode 2 gives 1 - (1 - t)² (0.5 → 0.75), mode 3
    /// gives 2t² below half (0.25 → 0.125) and 1 - 2(1 - t)² above it (0.75 → 0.875).
    /// </summary>
    [Theory]
    [InlineData(0, 0.25f, 0.25f)]
    [InlineData(1, 0.5f, 0.25f)]
    [InlineData(2, 0.5f, 0.75f)]
    [InlineData(3, 0.25f, 0.125f)]
    [InlineData(3, 0.75f, 0.875f)]
    public void TrackMoveEases(int mode, float t, float eased) => Assert.Equal(eased, TrackMove.Ease(mode, t), 4);

    [Fact]
    public void TrackMoveTurnsAboutXBeforeY()
    {
        Type v3 = typeof(TrackMove).GetNestedType("V3", BindingFlags.NonPublic)!;
        object forward = Activator.CreateInstance(v3)!;
        v3.GetField("Z", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(forward, 1f);
        // A 90° turn about X takes (0, 0, 1) to (0, -1, 0), which the Y turn leaves as it is;
        // turning about Y first would give (1, 0, 0).
        object turn = typeof(TrackMove).GetMethod("Euler", Private)!.Invoke(null, [90f, 90f, 0f])!;

        object turned = typeof(TrackMove).GetMethod("Rotate", Private)!.Invoke(null, [forward, turn])!;

        Assert.Equal(new[] { 0f, -1f, 0f }, new[] { "X", "Y", "Z" }.Select(n =>
            MathF.Round((float)v3.GetField(n, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(turned)!, 4)));
    }

    [Theory]
    [InlineData(1, 99, false, 0u, false)]
    [InlineData(1, 100, true, 0xFF0000FFu, false)]
    [InlineData(1, 200, true, 0x00FF00FFu, true)]
    [InlineData(1, 250, true, 0x00FF00FFu, false)]
    [InlineData(2, 250, true, 0x0000FFFFu, false)]
    [InlineData(3, 250, false, 0u, false)]
    public void SceneControlTakesTheLatestEntryPerGroup(long group, double now, bool found, uint rgba, bool hidden)
    {
        // Group 1 is red from 100, hidden from 150, green from 200 and shown again from 240; group
        // 3 has no entries.
        Current = [new Entry { Kind = Kind.SetColor, Time = 100, Group = 1, Rgba = 0xFF0000FF },
            new Entry { Kind = Kind.HideGroup, Time = 150, Group = 1, Value = 1 },
            new Entry { Kind = Kind.SetColor, Time = 200, Group = 1, Rgba = 0x00FF00FF },
            new Entry { Kind = Kind.SetColor, Time = 200, Group = 2, Rgba = 0x0000FFFF },
            new Entry { Kind = Kind.HideGroup, Time = 240, Group = 1, Value = 0 }];
        typeof(SceneControl).GetMethod("Sync", Private)!.Invoke(null, null);
        // Invoke writes the out values back into this array, so the colour is read from args[2].
        object[] args = [group, now, 0u, false];

        Assert.Equal(found, (bool)typeof(SceneControl).GetMethod("TryColor", Private)!.Invoke(null, args)!);
        Assert.Equal(rgba, (uint)args[2]);
        Assert.Equal(hidden, SceneControl.HiddenNow((int)group, now));
    }

    [Theory]
    [InlineData(999, -1f)]
    [InlineData(1250, 0.5f)]
    [InlineData(1600, 1f)]
    [InlineData(1900, 0.5f)]
    [InlineData(2000, -1f)]
    public void OverlayTextWindowsAndFades(double now, float alpha)
    {
        // Alpha rises over 500 ms from 1000, so it is 0.5 at 1250, and falls over the 200 ms
        // before 2000, so it is 0.5 at 1900; at 999 and at 2000 no text is active.
        CurrentTexts = [new Text { Value = "a", Start = 1000, End = 2000, FadeIn = 500, FadeOut = 200, Size = 40 }];

        OverlayText.Tick(now);

        // An expected alpha of -1 stands for no active text.
        var active = (System.Collections.IList)typeof(OverlayText).GetField("_active", Private)!.GetValue(null)!;
        Assert.Equal(alpha < 0 ? 0 : 1, active.Count);
        if (alpha >= 0)
            Assert.Equal(alpha, (float)active[0]!.GetType().GetField("Alpha", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(active[0])!, 3);
    }
}
