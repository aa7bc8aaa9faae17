/*
 * Turns the chart's timed text rows into on-screen labels in two steps. Tick takes the media time
 * in milliseconds, keeps the rows whose window holds that time, and works out each row's fade,
 * scale and position. Draw then paints that list with IMGUI labels. Tick must run before Draw for
 * anything to show, and Clear empties the list between plays. Positions are laid out against a
 * 1920 by 1080 design and scaled by screen height.
 */
using UnityEngine;

namespace CustomSong;

/// <summary>
/// Draws a chart's timed text rows over the play screen.
/// </summary>
internal static class OverlayText
{
    private const float DesignWidth = 1920f;
    private const float DesignHeight = 1080f;
    private const float SideMargin = 60f;
    private const float TrackLeft = 560f;
    private const float TrackRight = 1490f;

    private static int _errors;
    private static bool _reported;
    internal static double NowMs;

    private static readonly List<Active> _active = new();

    private sealed class Active
    {
        internal SceneDirectives.Text Row;
        internal float Alpha;
        internal float Scale;
        internal float X;
        internal float Y;
    }

    internal static void Tick(double nowMs)
    {
        _active.Clear();
        NowMs = nowMs;
        SceneDirectives.Text[] rows = SceneDirectives.CurrentTexts;
        if (rows == null || rows.Length == 0) return;

        // Everything is scaled by height only; for example, a 1440-pixel-tall screen gives 1.333.
        float scale = Screen.height / DesignHeight;
        for (int i = 0; i < rows.Length; i++)
        {
            SceneDirectives.Text row = rows[i];
            // A row shows from Start inclusive up to End exclusive.
            if (nowMs < row.Start || nowMs >= row.End) continue;

            float alpha = 1f;
            if (row.FadeIn > 0f)
            {
                // Each fade is a linear ramp and the lower of the two wins; with Start 1000,
                // FadeIn 500 and a time of 1250 the alpha is 0.5.
                alpha = Math.Min(alpha, (float)(nowMs - row.Start) / row.FadeIn);
            }
            if (row.FadeOut > 0f)
            {
                alpha = Math.Min(alpha, (float)(row.End - nowMs) / row.FadeOut);
            }

            _active.Add(new Active
            {
                Row = row,
                Alpha = Math.Clamp(alpha, 0f, 1f),
                Scale = scale,
                X = Horizontal(in row, scale),
                Y = Vertical(in row, scale, i),
            });
        }
    }

    private static float Horizontal(in SceneDirectives.Text row, float scale)
    {
        // Side 1 sits at the track's right edge and 2 at a fixed 710 design pixels; 3 takes X as a
        // fraction of screen width, and any other side uses the left margin.
        switch (row.Side)
        {
            case 1:
                return TrackRight * scale;
            case 2:
                return 710f * scale;
            case 3:
                return Math.Clamp(row.X, 0f, 1f) * Screen.width;
            default:
                return SideMargin * scale;
        }
    }

    private static float Vertical(in SceneDirectives.Text row, float scale, int index)
    {
        if (row.Side == 3)
        {
            return Math.Clamp(row.Y, 0f, 1f) * Screen.height;
        }
        if (row.Y >= 0f)
        {
            // Heights up to 1.5 are fractions of screen height and larger ones are design pixels:
            // 0.5 on a 1080-pixel screen gives 540, while 300 gives 300 times the scale.
            return row.Y <= 1.5f ? row.Y * Screen.height : row.Y * scale;
        }

        // No height given: a stable spot derived from the text itself.
        uint hash = 2166136261u;
        string text = row.Value ?? "";
        foreach (char c in text)
        {
            hash = (hash ^ c) * 16777619u;
        }
        // The xor-multiply hash maps the text to a height between 18% and about 72% of the screen,
        // the same on every frame. Each row's index adds 8 design pixels, so rows with identical
        // text do not land on the same spot.
        return (0.18f + hash % 1000u / 1000f * 0.54f) * Screen.height + index * 8f * scale;
    }

    internal static void Draw()
    {
        if (_active.Count == 0) return;
        try
        {
            GUIStyle style = GUI.skin.label;
            if (style is null) return;
            // The label style is shared with every other label: its size and wrap are put back
            // after the rows.
            int fontSize = style.fontSize;
            bool wordWrap = style.wordWrap;
            style.wordWrap = false;

            foreach (Active active in _active)
            {
                SceneDirectives.Text row = active.Row;
                // The font size never drops below 8 pixels.
                style.fontSize = Math.Max(8, (int)Math.Round(row.Size * active.Scale));
                GUIContent content = new GUIContent(row.Value ?? "");
                Vector2 size = style.CalcSize(content);

                float x = active.X;
                float y = active.Y;
                if (row.Amp > 0f && row.Hz > 0f)
                {
                    double seconds = NowMs / 1000.0;
                    // The bob uses the clock stored by the last Tick, so it only moves when Tick
                    // is called with a new time.
                    y += (float)Math.Sin(seconds * row.Hz * Math.PI * 2.0) * row.Amp * active.Scale;
                }
                // The 8-pixel padding keeps the measured text from being clipped by its rect.
                Rect rect = new Rect(x, y, size.x + 8f, size.y + 8f);

                // The shadow is drawn first, offset down and to the right, so the fill label lands
                // on top of it.
                if (row.ShadowPx > 0f)
                {
                    Color saved = GUI.color;
                    uint shadow = row.Shadow;
                    GUI.color = new Color((shadow >> 24 & 0xFF) / 255f, (shadow >> 16 & 0xFF) / 255f,
                        (shadow >> 8 & 0xFF) / 255f, (shadow & 0xFF) / 255f * active.Alpha);
                    float offset = row.ShadowPx * active.Scale;
                    GUI.Label(new Rect(rect.x + offset, rect.y + offset, rect.width, rect.height), content);
                    GUI.color = saved;
                }

                // Colours are packed with red in the top byte and alpha in the lowest, so
                // 0xFF0000FF is opaque red; the fade then multiplies the packed alpha.
                uint fill = row.Fill;
                GUI.color = new Color((fill >> 24 & 0xFF) / 255f, (fill >> 16 & 0xFF) / 255f,
                    (fill >> 8 & 0xFF) / 255f, (fill & 0xFF) / 255f * active.Alpha);
                GUI.Label(rect, content);
            }

            // GUI.color is left white for whatever draws next.
            GUI.color = new Color(1f, 1f, 1f, 1f);
            style.fontSize = fontSize;
            style.wordWrap = wordWrap;
            if (!_reported)
            {
                _reported = true;
            }
        }
        catch (Exception e)
        {
            // Only the first three failures are logged.
            if (_errors++ < 3)
            {
                ModLog.WarnRelease("showtext: the overlay could not be drawn: " + ModLog.Describe(e));
            }
        }
    }

    internal static void Clear()
    {
        _active.Clear();
        _reported = false;
        NowMs = 0.0;
    }
}
