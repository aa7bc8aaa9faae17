namespace CustomSong.Auto;

/// <summary>
/// The results screen after an autoplayed run.
/// </summary>
internal static class AutoResults
{
    internal static void Install() { } // TODO(#8)

    internal static void Poll() { } // TODO(#8)

    internal static void BlockParticles(bool block) { } // TODO(#8)

    internal static void SetText(nint text, string words) { } // TODO(#8)
}
