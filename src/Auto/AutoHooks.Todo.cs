namespace CustomSong.Auto;

internal static partial class AutoHooks
{
    internal static void Install() { } // TODO(#4)
}
