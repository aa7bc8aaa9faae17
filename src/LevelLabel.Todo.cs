namespace CustomSong;

internal static partial class LevelLabel
{
    /// <summary>The difficulty button.</summary>
    internal static void Button(nint self, int level) { } // TODO(#11)

    /// <summary>The in-game HUD.</summary>
    internal static void Hud(nint self, nint songInfo, byte difficulty) { } // TODO(#11)

    /// <summary>The song strip's small card.</summary>
    internal static void SmallCard(nint self, nint current) { } // TODO(#11)

    /// <summary>The results jacket.</summary>
    internal static void Results(nint self, nint songInfo, byte difficulty) { } // TODO(#11)

    /// <summary>The pack screen's card.</summary>
    internal static void PackCard(nint self, nint current) { } // TODO(#11)

    /// <summary>The transition.</summary>
    internal static void Transition(nint self, nint songInfo, byte difficulty, string place) { } // TODO(#11)

    /// <summary>Gives the text its own font back; true when it had a borrowed one.</summary>
    internal static bool ReleaseFont(nint text) => default; // TODO(#11)
}
