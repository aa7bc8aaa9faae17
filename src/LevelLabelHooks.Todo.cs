namespace CustomSong;

internal static partial class LevelLabelHooks
{
    private static bool InstallTransition() => default; // TODO(#11)

    private static void CardDetour(nint self, nint current, nint animation) { } // TODO(#11)
}
