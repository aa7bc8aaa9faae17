namespace CustomSong;

/// <summary>
/// The game's chart decoder, which is served the custom charts.
/// </summary>
internal static class ChartCodec
{
    /// <summary>False when the decoder cannot be reached.</summary>
    internal static bool Resolve() =>
        MethodResolver.ByRuntime("ChartDecoder", "Decode", "Game.dll", "ifapp.Game.Data") != IntPtr.Zero; // TODO(#4): the hook
}
