namespace CustomSong.Replay;

internal static partial class ReplayScreen
{
    private static void UpdatePostfix() { } // TODO(#9)

    private static void ClickedPrefix() { } // TODO(#9)

    private static void EncounterComputedPostfix() { } // TODO(#9)

    /// <summary>Puts back the results block the replay overwrote.</summary>
    internal static void RestoreResultBlock() { } // TODO(#9)

    /// <summary>Finds the texts on the retry button; false when there are none.</summary>
    private static bool ResolveTexts() => default; // TODO(#9)

    private static string GetText(nint text) => default; // TODO(#9)

    private static bool KeyDown(int key) => default; // TODO(#9)
}
