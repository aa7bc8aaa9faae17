namespace CustomSong;

internal static partial class AutoSwitchHook
{
    internal static void Install() { } // TODO(#8)
}
