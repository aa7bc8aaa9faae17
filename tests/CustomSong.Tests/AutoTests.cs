using System.Text.RegularExpressions;
using Il2CppInterop.Runtime.Runtime;
using UnityEngine;
using Xunit;

namespace CustomSong.Tests;

[Collection("registry")]
public class AutoTests
{
    [Fact]
    public void TheAutoRowTogglesAutoplay()
    {
        (int exit, string output) = GameProcess.Run(GameProcess.NewFolder(), "style", "press AUTO", "press AUTO");

        Assert.Equal(0, exit);
        string[] shown = Regex.Matches(output, @"AUTO: (ON|OFF)").Select(m => m.Groups[1].Value).ToArray();
        Assert.Equal(new[] { "OFF", "ON", "OFF" }, shown);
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

        go.SetActive(false);
        Assert.False(AutoSwitch.PageIsOpen);
        go.SetActive(true);
        UnityEngine.Object.Destroy(go);
        Assert.False(AutoSwitch.PageIsOpen);
    }
}
