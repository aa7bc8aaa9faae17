// Stand-in for Unity's immediate-mode GUI (UnityEngine.GUI, GUIContent, GUIStyle, GUISkin): inside
// OnGUI each Box, Label and Button is recorded (kind, rect, text, colour, font size) so the host can
// print what is on screen, and a Button answers true when the host pressed that caption.
namespace UnityEngine;

public static class GUI
{
    public sealed class Item
    {
        public string Kind;    // "box", "label" or "button"
        public Rect Rect;
        public string Text;
        public Color Color;
        public int FontSize;

        public override string ToString() => $"{Kind} \"{Text}\" at {Rect} in {Color}";
    }

    private static readonly GUISkin _skin = new GUISkin();
    private static readonly List<Item> _drawn = new();
    private static readonly List<string> _presses = new();
    private static readonly List<string> _missed = new();
    private static bool _inOnGUI;

    public static Color color { get; set; } = new Color(1f, 1f, 1f, 1f);

    public static GUISkin skin
    {
        get
        {
            InsideOnGUI();
            return _skin;
        }
    }

    /// <summary>What the last frame's OnGUI drew, in order.</summary>
    public static IReadOnlyList<Item> Drawn => _drawn;

    /// <summary>Presses that the last frame's OnGUI drew no button for.</summary>
    public static IReadOnlyList<string> Missed => _missed;

    /// <summary>The next frame's Button with this caption answers true (once).</summary>
    public static void Press(string text) => _presses.Add(text);

    public static void Box(Rect position, GUIContent content) => Draw("box", position, content, _skin.box);

    public static void Label(Rect position, GUIContent content) => Draw("label", position, content, _skin.label);

    public static bool Button(Rect position, GUIContent content)
    {
        Draw("button", position, content, _skin.button);
        return _presses.Remove(content?.text ?? "");
    }

    private static void Draw(string kind, Rect position, GUIContent content, GUIStyle style)
    {
        InsideOnGUI();
        _drawn.Add(new Item { Kind = kind, Rect = position, Text = content?.text ?? "", Color = color, FontSize = style.fontSize });
    }

    private static void InsideOnGUI()
    {
        if (!_inOnGUI)
            throw new ArgumentException("You can only call GUI functions from inside OnGUI.");
    }

    internal static void BeginOnGUI()
    {
        _drawn.Clear();
        _missed.Clear();
        _inOnGUI = true;
    }

    internal static void EndOnGUI()
    {
        _inOnGUI = false;
        _missed.AddRange(_presses);
        _presses.Clear();
    }
}

public sealed class GUISkin
{
    public GUIStyle box { get; } = new GUIStyle();
    public GUIStyle label { get; } = new GUIStyle();
    public GUIStyle button { get; } = new GUIStyle();
}

public sealed class GUIStyle
{
    private const int DefaultFontSize = 13;    // the built-in font's size, used while fontSize is 0

    public int fontSize { get; set; }
    public bool wordWrap { get; set; }

    /// <summary>An estimate: each character 0.6 of the font size wide, a line 1.2 of it high.</summary>
    public Vector2 CalcSize(GUIContent content)
    {
        int size = fontSize > 0 ? fontSize : DefaultFontSize;
        string[] lines = (content?.text ?? "").Split('\n');
        int longest = 0;
        foreach (string line in lines)
            longest = Math.Max(longest, line.Length);
        return new Vector2(size * 0.6f * longest, size * 1.2f * lines.Length);
    }
}

public class GUIContent
{
    public GUIContent(string text) => this.text = text;

    public string text { get; set; }

    public static GUIContent none { get; } = new GUIContent("");
}
