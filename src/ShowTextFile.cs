namespace CustomSong;

/// <summary>
/// A chart's text lines, which its ShowText directives place in time.
/// </summary>
internal static class ShowTextFile
{
    internal static List<Line> Load(string chartPath) => default; // TODO(#4)

    /// <summary>One text line: its id, its words, and how long, where and how it shows.</summary>
    internal sealed class Line
    {
        internal long Id;
        internal string Text;
        internal int Duration;
        internal float Size;
        internal float X, Y;
        internal int FadeIn, FadeOut;
        internal uint Color;
    }
}
