// Stand-in for the game's chart decoder: ifapp.Game.Data.ChartDecoder.Decode, a native method whose
// method info's first word is its code pointer; the game calls it through DetourTable.Resolve with
// the bytes of a chart file read whole by Assets.ReadAll (see Songs.cs for where each song's chart
// files are named).
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.Runtime;

namespace StandInGame;

internal static unsafe class ChartDecoder
{
    internal static nint Code;

    internal static void Define()
    {
        nint klass = Il2CppRegistry.DefineClass(Game.Image, Game.Data, "ChartDecoder", 0x10);
        Code = (nint)(delegate* unmanaged[Cdecl]<nint, nint, nint>)&Decode;
        Il2CppRegistry.AddMethod(klass, "Decode", 2, Code);
    }

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static nint Decode(nint self, nint bytes) => 0; // TODO(#4)
}
