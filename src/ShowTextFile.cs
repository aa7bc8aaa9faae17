namespace CustomSong;

/// <summary>
/// A chart's text lines, which its ShowText directives place in time.
/// </summary>
internal static class ShowTextFile
{
    /// <summary>Beside the chart: `song2.spc` has its lines in `song2.showtext.json`.</summary>
    const string Extension = ".showtext.json";

    /// <summary>
    /// The lines of the chart's showtext file, a JSON array of {id, text, duration, size, x, y,
    /// fadeIn, fadeOut, color}; none when the file is absent or does not read.
    /// </summary>
    internal static List<Line> Load(string chartPath)
    {
        var lines = new List<Line>();
        var path = Path.ChangeExtension(chartPath, Extension);
        if (!File.Exists(path))
            return lines;
        var rows = Json.Array(Json.Parse(File.ReadAllText(path), out var reason));
        if (rows == null) {
            ModLog.WarnRelease($"showtext file '{path}' was not read: {reason ?? "it is not an array"}");
            return lines;
        }
        foreach (var item in rows) {
            var row = Json.Object(item);
            if (row == null || Json.Field(row, "text") is not string text)
                continue;
            lines.Add(new Line {
                Id = (long)Json.Number(row, "id"),
                Text = text,
                Duration = (int)Json.Number(row, "duration", 3000),
                Size = (float)Json.Number(row, "size"),
                X = (float)Json.Number(row, "x", 0.5), Y = (float)Json.Number(row, "y", 0.5),
                FadeIn = (int)Json.Number(row, "fadeIn"), FadeOut = (int)Json.Number(row, "fadeOut"),
                Color = Json.Field(row, "color") is string hex && TextChart.Hex(hex, out var rgba) ? rgba : 0xFFFFFFFF,
            });
        }
        return lines;
    }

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
