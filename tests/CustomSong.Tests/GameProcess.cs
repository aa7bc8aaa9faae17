using System.Diagnostics;

namespace CustomSong.Tests;

/// <summary>The stand-in game, started as a player starts it, on a game folder of the test's.</summary>
internal sealed class GameProcess
{
#if DEBUG
    private const string Configuration = "Debug";
#else
    private const string Configuration = "Release";
#endif

    internal static string Executable
    {
        get
        {
            string dir = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs", "Game")))
                dir = Path.GetDirectoryName(dir);
            return Path.Combine(dir, "stubs", "Game", "bin", Configuration, "net10.0", "Game.dll");
        }
    }

    /// <summary>A fresh, empty game folder.</summary>
    internal static string NewFolder()
    {
        string folder = Path.Combine(Path.GetTempPath(), "customsong-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>Runs the game on the folder with the commands on its input; its exit code and output.</summary>
    internal static (int Exit, string Output) Run(string folder, params string[] commands)
    {
        ProcessStartInfo start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        start.ArgumentList.Add(Executable);
        start.ArgumentList.Add(folder);
        using Process process = Process.Start(start);
        Task<string> output = process.StandardOutput.ReadToEndAsync();
        Task<string> errors = process.StandardError.ReadToEndAsync();
        foreach (string command in commands)
            process.StandardInput.WriteLine(command);
        process.StandardInput.Close();
        if (!process.WaitForExit(120_000))
        {
            process.Kill(true);
            throw new TimeoutException("the game did not exit");
        }
        return (process.ExitCode, output.Result + errors.Result);
    }
}
