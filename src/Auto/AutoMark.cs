namespace CustomSong.Auto;

/// <summary>
/// Whether autoplay played the current run.
/// </summary>
internal static class AutoMark
{
    internal static bool Ran;
}
