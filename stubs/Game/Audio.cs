// Stand-in for the game's audio controller (_J._zf, a native object whose FMOD channel is at +16) and
// FMOD's channel calls, exported by a module named fmodstudio.dll through the native stand-in
// (GetModuleHandle / GetProcAddress): FMOD5_Channel_SetPosition, FMOD5_Channel_SetPaused,
// FMOD5_Channel_GetCurrentSound and FMOD5_Sound_GetLength. A channel (position in ms, paused flag,
// its sound) moves on while unpaused; a sound is its length in ms. The controller is made by
// _RFA (its last argument true for a sound effect), paused by _RGC and resumed by _RHC, which plays
// the song from RewindMs before where it paused: the game's own seek+unpause. Each unpause prints
// where the channel plays from.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.Runtime;

namespace StandInGame;

internal static unsafe partial class Game
{
    internal const int RewindMs = 1000;
    private const int ControllerChannel = 16, ChannelPaused = 8, ChannelSound = 0x10;
    private const int FmodOk = 0, FmodInvalidParam = 31, FmodInvalidPosition = 32, TimeUnitMs = 1;

    private static nint _controllerClass;
    private static readonly List<nint> Channels = new();

    private static void DefineAudio()
    {
        _controllerClass = Il2CppRegistry.DefineClass(Image, "_J", "_zf", ControllerChannel + 8);
        Il2CppRegistry.AddField(_controllerClass, "_channel", ControllerChannel);
        nint module = Il2CppRegistry.Alloc(16);
        Native.standin_set_module("fmodstudio.dll", module);
        Native.standin_set_export(module, "FMOD5_Channel_SetPosition", (nint)(delegate* unmanaged[Cdecl]<nint, uint, uint, int>)&SetPosition);
        Native.standin_set_export(module, "FMOD5_Channel_SetPaused", (nint)(delegate* unmanaged[Cdecl]<nint, int, int>)&SetPaused);
        Native.standin_set_export(module, "FMOD5_Channel_GetCurrentSound", (nint)(delegate* unmanaged[Cdecl]<nint, nint*, int>)&GetCurrentSound);
        Native.standin_set_export(module, "FMOD5_Sound_GetLength", (nint)(delegate* unmanaged[Cdecl]<nint, uint*, uint, int>)&GetLength);
    }

    /// <summary>A controller with a paused channel at 0 on a sound of that length.</summary>
    internal static nint NewController(uint lengthMs)
    {
        nint controller = Il2CppRegistry.New(_controllerClass);
        nint channel = Il2CppRegistry.Alloc(0x18), sound = Il2CppRegistry.Alloc(8);
        *(uint*)sound = lengthMs;
        *(int*)(channel + ChannelPaused) = 1;
        *(nint*)(channel + ChannelSound) = sound;
        *(nint*)(controller + ControllerChannel) = channel;
        Channels.Add(channel);
        return controller;
    }

    private static nint ChannelOf(nint controller) => *(nint*)(controller + ControllerChannel);

    internal static void PauseSong(nint controller) =>
        ((delegate* unmanaged[Cdecl]<nint, int, int>)&SetPaused)(ChannelOf(controller), 1);

    internal static void ResumeSong(nint controller)
    {
        nint channel = ChannelOf(controller);
        ((delegate* unmanaged[Cdecl]<nint, uint, uint, int>)&SetPosition)(channel, (uint)Math.Max(0, *(double*)channel - RewindMs), TimeUnitMs);
        ((delegate* unmanaged[Cdecl]<nint, int, int>)&SetPaused)(channel, 0);
    }

    /// <summary>Each unpaused channel plays on by [ms], to its sound's end.</summary>
    private static void AdvanceChannels(double ms)
    {
        foreach (nint channel in Channels)
            if (*(int*)(channel + ChannelPaused) == 0)
                *(double*)channel = Math.Min(*(double*)channel + ms, **(uint**)(channel + ChannelSound));
    }

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static int SetPosition(nint channel, uint position, uint unit)
    {
        if (unit != TimeUnitMs)
            return FmodInvalidParam;
        if (position >= **(uint**)(channel + ChannelSound))
            return FmodInvalidPosition;
        *(double*)channel = position;
        return FmodOk;
    }

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static int SetPaused(nint channel, int paused)
    {
        if (paused == 0 && *(int*)(channel + ChannelPaused) != 0)
            Console.WriteLine($"  audio: the channel plays from {*(double*)channel:0} ms (chart {ChartMs():0} ms)");
        *(int*)(channel + ChannelPaused) = paused;
        return FmodOk;
    }

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static int GetCurrentSound(nint channel, nint* sound)
    {
        *sound = *(nint*)(channel + ChannelSound);
        return FmodOk;
    }

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static int GetLength(nint sound, uint* length, uint unit)
    {
        if (unit != TimeUnitMs)
            return FmodInvalidParam;
        *length = *(uint*)sound;
        return FmodOk;
    }
}
