// The game's keyboard state (ifapp.Game.System.InputManager: its instance in the static field Instance
// at 0x10, whose _keyboardState at 0x50 is a byte array, a byte for each of the game's key codes, 1
// while the key is down; left shift is 51, right shift 52) and the commands of the results screen:
// `shift down` / `shift up` press or let go of left shift, `retry` clicks the results' retry button
// (away from the results, plays the last chart again), `leave` goes from the results to song select.
using Il2CppInterop.Runtime.Runtime;

namespace StandInGame;

internal static unsafe partial class Game
{
    private const int InputInstance = 0x10, KeyboardState = 0x50, LeftShift = 51;
    private static nint _keys;

    private static void KeyboardCommands()
    {
        nint klass = Il2CppRegistry.DefineClass(Image, "ifapp.Game.System", "InputManager", KeyboardState + 8, staticSize: InputInstance + 8);
        Il2CppRegistry.AddField(klass, "Instance", InputInstance);
        Il2CppRegistry.AddField(klass, "_keyboardState", KeyboardState);
        nint input = Il2CppRegistry.New(klass);
        *(nint*)(input + KeyboardState) = _keys = Mem.Array(256, 1);
        *(nint*)(Il2CppRegistry.ClassOf(klass).Statics + InputInstance) = input;
        Commands["shift"] = words =>
        {
            *(byte*)Mem.At(_keys, LeftShift, 1) = (byte)(words.Length > 1 && words[1] == "down" ? 1 : 0);
            Frames(2);
        };
        Commands["retry"] = _ =>
        {
            if (ResultsScene.Retry != 0)
                new ifapp.Game.UI.Common.UIButton(ResultsScene.Retry)._lSA();
            else
                PlayAgain();
        };
        Commands["leave"] = _ =>
        {
            ifapp.Game.Scenes.SceneManager.Enter("SongSelectScene");
            Frames(4);
            Console.WriteLine("song select");
        };
    }

    /// <summary>The last chart played, played again as it was (a player who pressed presses again).</summary>
    internal static void PlayAgain()
    {
        if (LastPlay != null)
            Play(LastPlay);
    }
}
