// The stand-in game: boots the game with BepInEx in it, reads the player's actions from standard
// input, one a line, and prints what a player would see after each.
namespace StandInGame;

internal static class Program
{
    private static int Main(string[] args)
    {
        string folder = Path.GetFullPath(args.Length > 0 ? args[0] : ".");
        Directory.CreateDirectory(folder);
        Game.Boot(folder);
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
                continue;
            if (words[0] == "quit")
                break;
            Game.Command(words);
        }
        Game.Quit();
        return 0;
    }
}
