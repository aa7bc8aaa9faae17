namespace CustomSong;

/// <summary>
/// Materials and textures made from the game's own.
/// </summary>
internal static class JacketFactory
{
    internal static void Reset() { } // TODO(#3)

    internal static nint CloneFrom(nint gameMaterial, out string reason)
    {
        reason = default;
        return default; // TODO(#3)
    }

    internal static nint MainTexture(nint material, out string reason)
    {
        reason = default;
        return default; // TODO(#3)
    }

    internal static bool SetMainTexture(nint material, nint texture, out string reason)
    {
        reason = default;
        return default; // TODO(#3)
    }
}
