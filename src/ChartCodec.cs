using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace CustomSong;

/// <summary>
/// The game's chart decoder, which is served the custom charts.
/// </summary>
internal static unsafe class ChartCodec
{
    // ifapp.Game.Scenes.Game.ChartDecoder.Decode(byte[] file, string key): the chart's note and
    // event records as a tuple, or null when the file is not ICP1. The key is the chart's
    // ActionFile, and it is the song's seed for everything published about it.
    private const string DecoderClass = "ChartDecoder";
    private const string DecoderMethod = "Decode";
    private const string DecoderNamespace = "ifapp.Game.Scenes.Game";
    private const string GameImage = "Game.dll";

    private delegate nint DecodeFn(nint file, nint key, nint methodInfo);
    private static NativeHook<DecodeFn> _decode;
    private static DecodeFn _decodeTramp;

    /// <summary>False when the decoder cannot be reached.</summary>
    internal static bool Resolve()
    {
        if (_decode != null) return true;
        var hook = new NativeHook<DecodeFn>
        {
            Target = MethodResolver.ByRuntime(DecoderClass, DecoderMethod, GameImage, DecoderNamespace),
            Detour = (nint)(delegate* unmanaged[Cdecl]<nint, nint, nint, nint>)&DecodeDetour,
        };
        if (!hook.Attach()) return false;
        _decodeTramp = hook.Trampoline;
        _decode = hook;
        return true;
    }

    /// <summary>The decoder's hook is released.</summary>
    internal static void Detach()
    {
        _decode?.Detach();
        _decode = null;
        _decodeTramp = null;
    }

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static nint DecodeDetour(nint file, nint key, nint methodInfo)
    {
        string seed = IL2CPP.Il2CppStringToManaged(key);
        byte[] bytes, served;
        bool binary;
        try
        {
            bytes = Bytes(file);
            // Text and JSON come back encoded, their directives published; anything else comes
            // back as the same array.
            served = TextChart.Encoded(bytes, seed, out string reason);
            if (served == null)
            {
                // A chart that breaks a rule reaches the game as it was, and the game refuses it.
                ModLog.Error($"chart '{seed}' was not loaded: {reason}");
                return _decodeTramp(file, key, methodInfo);
            }
            binary = served == bytes;
            if (binary)
                served = Icp1Reader.FlattenDefaultSpeeds(bytes, seed);
        }
        catch (Exception e)
        {
            ModLog.Error($"chart '{seed}' could not be served: " + ModLog.Describe(e));
            return _decodeTramp(file, key, methodInfo);
        }
        nint decoded = _decodeTramp(served == bytes ? file : NewArray(file, served), key, methodInfo);
        try
        {
            // A binary chart publishes what its carrier records.
            if (binary)
                BinaryReadback.Publish(decoded, seed, served);
            ChartCatalog.Open(seed);
        }
        catch (Exception e) { ModLog.Error($"chart '{seed}': its directives were not made current: " + ModLog.Describe(e)); }
        return decoded;
    }

    private static byte[] Bytes(nint array)
    {
        var bytes = new byte[(int)*(long*)(array + Il2CppArrayBase.Length)];
        Marshal.Copy(array + Il2CppArrayBase.Elements, bytes, 0, bytes.Length);
        return bytes;
    }

    /// <summary>A byte array of the game's own kind holding `bytes`.</summary>
    private static nint NewArray(nint like, byte[] bytes)
    {
        nint array = Il2CppArrayBase.New(Memory.Ptr(like), bytes.Length, 1);
        Marshal.Copy(bytes, 0, array + Il2CppArrayBase.Elements, bytes.Length);
        return array;
    }
}
