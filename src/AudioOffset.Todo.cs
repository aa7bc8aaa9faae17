namespace CustomSong;

internal static partial class AudioOffset
{
    /// <summary>Moves the song to its end; false when it could not.</summary>
    internal static bool FinishNow() => default; // TODO(#7)
}
