using StbImageSharp;

namespace CustomSong;

/// <summary>
/// PNG (and JPEG) decoding to pixels, off the main thread.
/// </summary>
internal static class Png
{
    /// <summary>A decoded image: RGBA, four bytes a pixel, rows from the top.</summary>
    internal sealed class Image
    {
        internal int Width;
        internal int Height;
        internal byte[] Pixels;
    }

    /// <summary>Null, with the reason, when the file is missing or does not decode.</summary>
    internal static Image Decode(string path, out string reason)
    {
        reason = null;
        try
        {
            ImageResult result = ImageResult.FromMemory(File.ReadAllBytes(path), ColorComponents.RedGreenBlueAlpha);
            return new Image { Width = result.Width, Height = result.Height, Pixels = result.Data };
        }
        catch (Exception e)
        {
            reason = e is FileNotFoundException ? $"'{Path.GetFileName(path)}' is missing" : e.Message;
            return null;
        }
    }
}
