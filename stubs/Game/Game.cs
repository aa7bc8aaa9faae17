// The stand-in game's boot, frame loop and commands. Each scene adds its commands to Commands.
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.Runtime;
using Il2CppInterop.Runtime.Startup;
using UnityEngine;

namespace StandInGame;

internal static partial class Game
{
    /// <summary>The game's own code, as IL2CPP compiled it.</summary>
    internal static readonly Il2CppRegistry.Image Image = Il2CppRegistry.DefineImage("Game.dll");

    internal static string Folder { get; private set; }

    private static readonly Dictionary<string, Action<string[]>> Commands = new();

    internal static void Boot(string folder)
    {
        Folder = folder;
        // The game runs in its own folder.
        Environment.CurrentDirectory = folder;
        BepInEx.Paths.GameRootPath = folder;
        Native.Start();
        DefineSongData();
        StyleCommands();
        SettingsCommands();
        AddTextCommands();
        ifapp.Game.Scenes.SceneManager.Define();
        // BepInEx sets the detour provider before any plug-in loads.
        Il2CppInteropRuntime.Instance.DetourProvider = new DetourTable();
        DefinePlayScene();
        KeyboardCommands();
        LevelCommands();
        Loader.LoadPlugins(Path.Combine(AppContext.BaseDirectory, "BepInEx", "plugins"));
        Frames(10);
    }

    internal static void Frames(int count)
    {
        // A frame lasts 1/60 s.
        for (int i = 0; i < count; i++)
        {
            GameFrame();
            ifapp.Game.Scenes.SceneManager.Frame();
            ResultsScene.Frame();
            PlayerLoop.RunFrame();
            Thread.Sleep(16);
        }
    }

    internal static void Command(string[] words)
    {
        if (Commands.TryGetValue(words[0], out Action<string[]> run))
            run(words);
        else
            Console.WriteLine("unknown command: " + words[0]);
        Console.Out.Flush();
    }

    internal static void Quit()
    {
        Loader.UnloadPlugins();
        // What any plug-in left patched or detoured in the game.
        string patched = string.Join(", ", HarmonyLib.Harmony.GetAllPatchedMethods()
            .Where(m => HarmonyLib.Harmony.GetPatchInfo(m)?.Owners.Count > 0).Select(m => m.DeclaringType.Name + "." + m.Name));
        string detoured = string.Join(", ", DetourTable.Targets.Select(a => $"GameAssembly+0x{a - Native.ImageBase:X}"));
        Console.WriteLine("patched after unload: " + (patched.Length > 0 ? patched : "none"));
        Console.WriteLine("detoured after unload: " + (detoured.Length > 0 ? detoured : "none"));
        Console.WriteLine("game closed");
    }
}
