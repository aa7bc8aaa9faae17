namespace CustomSong;

/// <summary>
/// The custom songs' jackets.
/// </summary>
internal static class JacketCatalog
{
    internal static void WarmAll() { } // TODO(#3)

    internal static void Reset() { } // TODO(#3)
}
