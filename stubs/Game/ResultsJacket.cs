// The results screen's jacket (ResultsJacketContainer, ifapp.Game.Scenes): its jacket node at 0x58
// (JacketNode: texts 0x68, the chart's level). The play scene's end shows it for the chart played:
// _wm(self, song, difficulty flag, extra), called through the detour table, writes the level.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.Runtime;
using UnityEngine;

namespace StandInGame;

internal static unsafe class ResultsJacket
{
    private const int Node = 0x58, NodeTexts = 0x68;

    private static nint _containerClass, _nodeClass, _wm, _container;

    internal static void Define()
    {
        _containerClass = LevelScreens.Class("ifapp.Game.Scenes", "ResultsJacketContainer", 0x60, ("_jacket", Node));
        _nodeClass = LevelScreens.Class("ifapp.Game.Scenes", "JacketNode", 0x70, ("_texts", NodeTexts));
        _wm = (nint)(delegate* unmanaged[Cdecl]<nint, nint, byte, nint, void>)&Wm;
        Il2CppRegistry.AddMethod(_containerClass, "_wm", 3, _wm);
    }

    /// <summary>The results' jacket for the opened chart.</summary>
    internal static void Show()
    {
        if (_container == 0)
        {
            _container = Il2CppRegistry.New(_containerClass);
            nint node = Il2CppRegistry.New(_nodeClass);
            *(nint*)(node + NodeTexts) = LevelScreens.Texts(new GameObject("ResultsJacket"), "Level");
            *(nint*)(_container + Node) = node;
        }
        ((delegate* unmanaged[Cdecl]<nint, nint, byte, nint, void>)DetourTable.Resolve(_wm))(
            _container, LevelScreens.OpenSong, LevelScreens.OpenFlag, 0);
        Console.WriteLine($"results jacket: {Mem.Str(LevelScreens.OpenSong + 0x28)} {Game.DifficultyName(LevelScreens.Index(LevelScreens.OpenFlag))} " +
            LevelScreens.First(*(nint*)(*(nint*)(_container + Node) + NodeTexts)));
    }

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void Wm(nint container, nint song, byte flag, nint extra) =>
        LevelScreens.ShowAll(*(nint*)(*(nint*)(container + Node) + NodeTexts), LevelScreens.Level(song, LevelScreens.Index(flag)));
}
