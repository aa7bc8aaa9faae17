namespace CustomSong;

internal static partial class AutoRowHooks
{
    internal static void Install() { } // TODO(#8)
}
