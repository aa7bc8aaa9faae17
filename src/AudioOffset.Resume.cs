using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.InteropTypes;

namespace CustomSong;

internal static unsafe partial class AudioOffset
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int GetCurrentSoundFn(nint channel, out nint sound);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int GetLengthFn(nint sound, out uint length, uint timeUnit);

    private static GetCurrentSoundFn _getCurrentSound;
    private static GetLengthFn _getLength;

    /// The controller's resume (`_zf._RHC`): at a captured channel's first one the playhead is
    /// moved to the offset while it is still paused, then unpaused, in place of the game's own
    /// seek+unpause.
    private static bool ResumePrefix(Il2CppObjectBase __instance)
    {
        try
        {
            Channel known = _channels.Find(c => c.Controller == HarmonyHooks.Pointer(__instance));
            if (known == null || known.Sought)
            {
                return true;
            }
            known.Sought = true;
            int offset = Offset();
            if (offset == 0)
            {
                return true;
            }
            // A negative offset cannot move the song before its start: it lands at zero.
            known.SoughtAtZero = offset < 0;
            nint channel = Memory.Ptr(known.Controller + ControllerChannel);
            Seek(channel, (uint)Math.Max(0, offset));
            Paused(channel, false);
            return false;
        }
        catch (Exception)
        {
            _failures++;
            return true;
        }
    }

    /// <summary>Moves the song to its end; false when it could not.</summary>
    internal static bool FinishNow()
    {
        // The latest live controller is the song now playing.
        Channel song = _channels.FindLast(c => !c.Released && Memory.LooksLikeObject(c.Controller));
        if (song == null || SetPosition() == null)
        {
            return false;
        }
        nint channel = Memory.Ptr(song.Controller + ControllerChannel);
        _getCurrentSound ??= Export<GetCurrentSoundFn>("FMOD5_Channel_GetCurrentSound");
        _getLength ??= Export<GetLengthFn>("FMOD5_Sound_GetLength");
        if (_getCurrentSound == null || _getLength == null || _getCurrentSound(channel, out nint sound) != 0
            || _getLength(sound, out uint length, TimeUnitMs) != 0 || length == 0)
        {
            return false;
        }
        int failures = _failures;
        Seek(channel, length - 1);
        return _failures == failures;
    }

    private static T Export<T>(string name) where T : Delegate
    {
        nint call = Resolve(name);
        return call == nint.Zero ? null : Marshal.GetDelegateForFunctionPointer<T>(call);
    }
}
