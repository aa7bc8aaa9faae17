// The game's text: its font, loaded through GameFont.TrueType() the first time text is shown, and the
// `font <text>` command, which shows which of the text's characters the font maps (a glyph on
// screen) and which it lacks (an empty box).
using ifapp.Game.UI;
using StbTrueTypeSharp;

namespace StandInGame;

internal static partial class Game
{
    private static StbTrueType.stbtt_fontinfo _font;

    private static void AddTextCommands() => Commands["font"] = ShowFont;

    private static void ShowFont(string[] words)
    {
        _font ??= StbTrueType.CreateFont(GameFont.TrueType(), 0);
        string text = string.Join(' ', words.Skip(1));
        string maps = "", lacks = "";
        foreach (System.Text.Rune rune in text.EnumerateRunes())
        {
            if (StbTrueType.stbtt_FindGlyphIndex(_font, rune.Value) != 0)
                maps += rune;
            else
                lacks += rune;
        }
        Console.WriteLine($"font maps: {maps}");
        Console.WriteLine($"font lacks: {lacks}");
    }
}
