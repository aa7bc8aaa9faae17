namespace CustomSong;

internal static partial class StreamingAssets
{
    internal static bool Resolve() => default; // TODO(#3)
}
