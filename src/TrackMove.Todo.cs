namespace CustomSong;

internal static partial class TrackMove
{
    private static void Restore() { } // TODO(#6)
}
