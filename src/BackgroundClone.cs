using System;

namespace CustomSong;

/// <summary>
/// A difficulty's background, for the slots of a replaced song that have no art of
/// their own: the game's frame for that slot, wearing the primary slot's film or still.
/// </summary>
static class BackgroundClone
{
    /// <summary>The game's material with this slot's picture; zero when either cannot be made.</summary>
    internal static IntPtr Build(IntPtr gameMaterial, IntPtr ours, out string reason)
    {
        reason = null;
        // A material the film owns is rebuilt around the film's texture rather than given a still.
        if (VideoBackground.Owns(ours))
            return VideoBackground.Rebase(gameMaterial, out reason);

        // The primary's texture is fetched before anything is cloned, so no material is made when
        // there is nothing to wear.
        var texture = JacketFactory.MainTexture(ours, out reason);
        if (texture == IntPtr.Zero)
            return IntPtr.Zero;
        var material = JacketFactory.CloneFrom(gameMaterial, out reason);
        if (material == IntPtr.Zero)
            return IntPtr.Zero;
        if (!JacketFactory.SetMainTexture(material, texture, out reason))
            return IntPtr.Zero;
        return material;
    }
}
