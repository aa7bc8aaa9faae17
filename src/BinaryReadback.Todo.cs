namespace CustomSong;

static partial class BinaryReadback
{
    internal static void NormalizeLines(nint tuple, string seed) { } // TODO(#4)
}
