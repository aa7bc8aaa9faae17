using System.Diagnostics;
using System.Text;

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

    /// <summary>
    /// Runs the game on the folder with the commands on its input; its exit code and output. A step
    /// (text, action) waits until the output shows the text (after the last one waited for), then acts.
    /// </summary>
    internal static (int Exit, string Output) Run(string folder, params object[] steps)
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
        StringBuilder output = new StringBuilder();
        process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        Task<string> errors = process.StandardError.ReadToEndAsync();
        int seen = 0;
        foreach (object step in steps)
        {
            if (step is (string text, Action act))
            {
                int end;
                for (int waited = 0; (end = Shown(output, text, seen)) < 0; waited += 20)
                {
                    if (waited > 60_000 || process.HasExited)
                        throw new TimeoutException("the game never showed " + text);
                    Thread.Sleep(20);
                }
                seen = end;
                act();
            }
            else
                process.StandardInput.WriteLine(step);
        }
        process.StandardInput.Close();
        if (!process.WaitForExit(120_000))
        {
            process.Kill(true);
            throw new TimeoutException("the game did not exit");
        }
        process.WaitForExit();
        return (process.ExitCode, output + errors.Result);
    }

    /// <summary>Where the text ends in the output, searching from an index; -1 while it is not there.</summary>
    private static int Shown(StringBuilder output, string text, int from)
    {
        lock (output)
        {
            int at = output.ToString().IndexOf(text, from, StringComparison.Ordinal);
            return at < 0 ? -1 : at + text.Length;
        }
    }
}
