namespace CustomSong;

/// <summary>
/// PNG decoding to pixels, off the main thread.
/// </summary>
internal static class Png
{
    /// <summary>A decoded image.</summary>
    internal sealed class Image
    {
    }
}
