namespace CustomSong;

internal static partial class CustomSongCore
{
    /// <summary>Whether an imported chart may be registered.</summary>
    private static bool Validate(ChartInfo chart) => default; // TODO(#3)
}
