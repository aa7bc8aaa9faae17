using Il2CppInterop.Runtime.InteropTypes;

namespace CustomSong;

internal static partial class SceneControl
{
    private static void UpdatePostfix(Il2CppObjectBase __instance) { } // TODO(#6)

    private static Layout LayoutOf(nint pool) => default; // TODO(#6)

    private static void ApplyDictionary(nint pool, Layout layout, int field, double now) { } // TODO(#6)

    private static void Tint(nint source, nint clone, uint rgba, bool edgeGlow) { } // TODO(#6)
}
