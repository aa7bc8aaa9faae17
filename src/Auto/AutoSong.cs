namespace CustomSong.Auto;

/// <summary>
/// Autoplay's song: each frame it drives the lanes of the current chart.
/// </summary>
internal static class AutoSong
{
    /// <summary>The song being played.</summary>
    internal static readonly Run Current = new Run();

    internal static void Frame(nint self, double now) { } // TODO(#8)

    internal static void LetGo(nint self, double now) { } // TODO(#8)

    internal static void Observe(nint lnp, double chartTime) { } // TODO(#8)

    /// <summary>The song's music engine and its bar.</summary>
    internal sealed class Run
    {
        internal nint Engine;
        internal readonly Bar Bar = new Bar();
    }

    /// <summary>The song's timer bar.</summary>
    internal sealed class Bar
    {
        internal void Pin(nint timer) { } // TODO(#8)
    }
}
