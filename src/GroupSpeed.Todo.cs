namespace CustomSong;

internal static partial class GroupSpeed
{
    internal static void Observe(nint laneLists) { } // TODO(#7)

    internal static bool IsRenderPass(nint laneLists) => default; // TODO(#7)

    internal static void Apply(nint lnp, double chartMs) { } // TODO(#7)

    internal static void Restore() { } // TODO(#7)
}
