/*
 * Makes materials and textures inside the game's runtime and records every pointer in Made, so
 * Reset can destroy them all and Holds can tell them from the game's own objects. Every step
 * reports failure through a reason string instead of throwing.
 */
using Il2CppInterop.Runtime;
using UnityEngine;

namespace CustomSong;

/// <summary>
/// Materials and textures made from the game's own.
/// </summary>
internal static unsafe class JacketFactory
{
    private const string CoreAssembly = "UnityEngine.CoreModule.dll";

    /// <summary>Everything made here, destroyed on Reset.</summary>
    private static readonly List<nint> Made = new();

    internal static void Reset()
    {
        foreach (nint made in Made)
            UnityEngine.Object.Destroy(new Material(made));
        Made.Clear();
    }

    internal static bool Holds(nint made) => Made.Contains(made);

    internal static nint CloneFrom(nint gameMaterial, out string reason)
    {
        reason = null;
        if (!Memory.LooksLikeObject(gameMaterial))
        {
            reason = "the game's material is missing";
            return IntPtr.Zero;
        }
        nint clone = UnityEngine.Object.Instantiate(new Material(gameMaterial)).Pointer;
        Made.Add(clone);
        return clone;
    }

    internal static nint MainTexture(nint material, out string reason)
    {
        nint texture = NativeArray.Invoke(material, "get_mainTexture", out reason);
        // ??= keeps any reason from the invoke itself; only a call that succeeded but gave no
        // texture gets this fallback reason.
        if (texture == IntPtr.Zero)
            reason ??= "the material has no main texture";
        return texture;
    }

    internal static bool SetMainTexture(nint material, nint texture, out string reason)
    {
        NativeArray.Invoke(material, "set_mainTexture", out reason, texture);
        return reason == null;
    }

    /// <summary>A Texture2D holding the image's pixels; zero with the reason when the game refuses.</summary>
    internal static nint Texture(Png.Image image, out string reason)
    {
        nint klass = IL2CPP.GetIl2CppClass(CoreAssembly, "UnityEngine", "Texture2D");
        if (klass == IntPtr.Zero)
        {
            reason = "Texture2D could not be found";
            return IntPtr.Zero;
        }
        nint texture = IL2CPP.il2cpp_object_new(klass);
        int width = image.Width, height = image.Height, size = image.Pixels.Length;
        // Arguments go as addresses of locals, so width, height, data and size must stay in scope
        // until each call returns.
        NativeArray.Invoke(texture, ".ctor", out reason, (nint)(&width), (nint)(&height));
        // The pixel array stays pinned only for LoadRawTextureData; every later step runs only
        // while reason is still null, so the first failure skips the rest.
        fixed (byte* pixels = image.Pixels)
        {
            nint data = (nint)pixels;
            if (reason == null)
                NativeArray.Invoke(texture, "LoadRawTextureData", out reason, (nint)(&data), (nint)(&size));
        }
        if (reason == null)
            NativeArray.Invoke(texture, "Apply", out reason);
        // A texture that failed part way is neither recorded in Made nor returned.
        if (reason != null)
            return IntPtr.Zero;
        Made.Add(texture);
        return texture;
    }
}
