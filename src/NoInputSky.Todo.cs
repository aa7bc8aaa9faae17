namespace CustomSong;

internal static partial class NoInputSky
{
    private static void Destroy(Entry entry) { } // TODO(#6)
}
