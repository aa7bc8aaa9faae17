using UnityEngine;

namespace CustomSong;

internal static partial class Credit
{
    /// <summary>Writes the chart designer's credit for the song the transition opens.</summary>
    internal static void FromTransition(nint self, nint songInfo, byte difficulty) { } // TODO(#11)

    /// <summary>Every text under the block, in order.</summary>
    private static void Collect(Transform block, List<nint> texts) { } // TODO(#11)
}
