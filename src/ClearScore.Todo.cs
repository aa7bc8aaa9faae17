namespace CustomSong;

internal static partial class ClearScore
{
    /// <summary>Adds the row to the built settings menu.</summary>
    private static void Add(nint self) { } // TODO(#10)

    private static void AfterPress() { } // TODO(#10)

    private static void AfterConfirm() { } // TODO(#10)

    /// <summary>Resolves the native helpers; false while any is missing.</summary>
    private static bool Resolve() => default; // TODO(#10)

    /// <summary>The method info of the history list's generic method.</summary>
    private static nint Generic(string name, int parameters) => default; // TODO(#10)

    private static void ForgetHistory(nint table, ushort song, byte flag) { } // TODO(#10)

    private static void ForgetHighscore(nint table, byte[] key) { } // TODO(#10)
}
