using System.Text;

namespace CustomSong;

internal static partial class CustomSongCore
{
    /// <summary>
    /// Whether an imported chart may be registered: its audio is there and each text or JSON chart
    /// file reads by the grammar. A binary chart is left to the game's decoder.
    /// </summary>
    private static bool Validate(ChartInfo chart)
    {
        if (!System.IO.File.Exists(chart.SongPath))
        {
            ModLog.Error($"'{chart.Name}' was left out: {AudioCatalog.Missing(chart.SongPath)}");
            return false;
        }
        foreach (string path in chart.ChartPaths)
        {
            if (path == null)
                continue;
            string file = System.IO.Path.GetFileName(path);
            if (!System.IO.File.Exists(path))
            {
                ModLog.Error($"'{chart.Name}' was left out: its chart '{file}' is missing");
                return false;
            }
            byte[] bytes = System.IO.File.ReadAllBytes(path);
            bool json = TextChart.LooksJson(bytes);
            if (!json && !TextChart.LooksText(bytes))
                continue;
            string text = Encoding.UTF8.GetString(bytes);
            if (json ? TextChart.TryParseJson(text, out _, out string reason) : TextChart.TryParse(text, out _, out reason))
                continue;
            // The rule the chart broke, in the manner TextChart.Encoded reports it.
            ModLog.Error($"'{chart.Name}' was left out: {file}: {(json ? "json chart: " : "text chart: ")}{reason}");
            return false;
        }
        return true;
    }
}
