using System;
using System.Collections.Generic;
using UnityEngine;

namespace CustomSong;

/// <summary>
/// A grown song's charts, indexed by the internal name their ActionFile path carries.
/// </summary>
static class ChartCatalog
{
    const string Extension = ".spc";

    static readonly Dictionary<string, ChartInfo> ByBase = new(StringComparer.Ordinal);

    static int _sourceTextField = int.MinValue;

    /// <summary>
    /// A later chart with the same base name replaces the earlier one.
    /// </summary>
    internal static void Adopt(ChartInfo info) => ByBase[info.BaseName] = info;

    internal static void Reset() => ByBase.Clear();

    /// <summary>
    /// A chart opens: the directives published for it become current, and a chart file gets its
    /// text lines.
    /// </summary>
    internal static void Open(string actionFile)
    {
        SceneDirectives.Activate(actionFile);
        string baseName = null;
        int difficulty = 0;
        if (actionFile != null && Split(System.IO.Path.GetFileName(actionFile), out baseName, out difficulty))
            AddShowTexts(actionFile);
        BackgroundCatalog.Open(baseName, difficulty);
        VideoBackground.Choose(BackgroundCatalog.Film(baseName, difficulty, out bool own), own);
    }

    /// <summary>
    /// The chart's text lines, placed at the times its ShowText directives name.
    /// </summary>
    static void AddShowTexts(string chartPath)
    {
        // This relies on ShowText directives already being in SceneDirectives.Current. With
        // duplicate ids the last line wins, and directives naming an unknown id are skipped.
        var lines = ShowTextFile.Load(chartPath);
        if (lines.Count == 0)
            return;

        var byId = new Dictionary<long, ShowTextFile.Line>();
        foreach (var line in lines)
            byId[line.Id] = line;

        var texts = new List<SceneDirectives.Text>();
        foreach (var entry in SceneDirectives.Current) {
            if (entry.Kind == SceneDirectives.Kind.ShowText && byId.TryGetValue(entry.Value, out var line))
                texts.Add(new SceneDirectives.Text {
                    Value = line.Text,
                    Start = entry.Time,
                    End = entry.Time + Math.Max(0, line.Duration),
                    Size = entry.Size > 0 ? entry.Size : ScaleSize(line.Size),
                    Side = 3,
                    X = Math.Clamp(line.X, 0f, 1f), Y = Math.Clamp(line.Y, 0f, 1f),
                    Amp = 0f, Hz = 0f, Spacing = 0f,
                    FadeIn = Math.Max(0, line.FadeIn), FadeOut = Math.Max(0, line.FadeOut),
                    Fill = line.Color, Shadow = 0xa6, ShadowPx = 3f,
                });
        }
        SceneDirectives.AddTexts(texts);
    }

    /// <summary>
    /// A size of 16 or more is already in pixels; a smaller one is in tenths, and none
    /// at all falls back to 40px.
    /// </summary>
    static float ScaleSize(float size)
    {
        // For example, 4.5 becomes 45px, 24 stays 24px, and 0 becomes 40px.
        if (size <= 0f)
            return 40f;
        return size < 16f ? size * 10f : size;
    }

    /// <summary>
    /// The displayed text field, resolved once.
    /// </summary>
    static int SourceTextField()
    {
        // int.MinValue marks "not yet asked", so whatever the resolver returns is cached and it is
        // asked only once.
        if (_sourceTextField == int.MinValue)
            _sourceTextField = FieldResolver.Field("_R", "_RC");
        return _sourceTextField;
    }

    /// <summary>
    /// A chart file name split into its base name and the difficulty digit before the extension.
    /// </summary>
    static bool Split(string name, out string baseName, out int difficulty)
    {
        baseName = null;
        difficulty = 0;
        if (!name.EndsWith(Extension, StringComparison.Ordinal))
            return false;
        // The extension is matched case-sensitively. At least one base character must precede the
        // digit: "song2.spc" gives "song" and 2, while "2.spc" is rejected.
        var stem = name.Length - Extension.Length;
        if (stem < 2)
            return false;

        var last = name[stem - 1];
        if (last is < '0' or > '3')
            return false;
        difficulty = last - '0';
        baseName = name[..(stem - 1)];
        return true;
    }
}
