// Stand-in for the game's font as its UI loads it: the managed proxy of the game's font class, whose
// TrueType() hands out the font's TrueType bytes each time the game loads its text's font. The game's
// font is DejaVu Sans Mono from the machine (Debian's fonts-dejavu-core): it has Latin, Greek and
// Cyrillic, no Hebrew and no CJK.
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;

namespace ifapp.Game.UI;

internal sealed class GameFont : Il2CppObjectBase
{
    private const string Path = "/usr/share/fonts/truetype/dejavu/DejaVuSansMono.ttf";

    public GameFont(nint pointer) : base(pointer) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static byte[] TrueType() => File.ReadAllBytes(Path);
}
