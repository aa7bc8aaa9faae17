// Stand-in for Unity's UnityEngine.Texture2D and Material.mainTexture as IL2CPP code reaches them:
// CoreModule's Texture2D class with its constructor, LoadRawTextureData and Apply, and Material's
// get_mainTexture/set_mainTexture, callable through il2cpp_runtime_invoke. A texture keeps its size
// and pixels by pointer; a material its main texture.
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.Runtime;

namespace UnityEngine;

public sealed unsafe class Texture2D : Object
{
    public Texture2D(nint pointer) : base(pointer) { }

    public Texture2D(int width, int height) : base(Il2CppRegistry.New(ObjectStore.CoreClass("Texture2D")))
    {
        ObjectStore.TextureSizes[Pointer] = (width, height);
    }

    public int width => ObjectStore.TextureSizes.TryGetValue(Pointer, out (int W, int H) s) ? s.W : 0;
    public int height => ObjectStore.TextureSizes.TryGetValue(Pointer, out (int W, int H) s) ? s.H : 0;

    /// <summary>The material's main texture, or null.</summary>
    public static Texture2D MainTextureOf(Material material) =>
        ObjectStore.MaterialTextures.TryGetValue(material.Pointer, out nint t) && t != 0 ? new Texture2D(t) : null;

    /// <summary>Registers the methods that IL2CPP code calls on textures and materials.</summary>
    public static void Define()
    {
        nint texture = ObjectStore.CoreClass("Texture2D");
        Il2CppRegistry.AddMethod(texture, ".ctor", 2, 0, (self, args) =>
        {
            ObjectStore.TextureSizes[self] = (*(int*)args[0], *(int*)args[1]);
            return 0;
        });
        Il2CppRegistry.AddMethod(texture, "LoadRawTextureData", 2, 0, (self, args) =>
        {
            int size = *(int*)args[1];
            (int w, int h) = ObjectStore.TextureSizes[self];
            if (size != w * h * 4)
                throw new InvalidOperationException("LoadRawTextureData: not enough data provided");
            byte[] pixels = new byte[size];
            Marshal.Copy(*(nint*)args[0], pixels, 0, size);
            ObjectStore.TexturePixels[self] = pixels;
            return 0;
        });
        Il2CppRegistry.AddMethod(texture, "Apply", 0, 0, (self, args) => 0);
        nint material = ObjectStore.CoreClass("Material");
        Il2CppRegistry.AddMethod(material, "get_mainTexture", 0, 0, (self, args) =>
            ObjectStore.MaterialTextures.TryGetValue(self, out nint t) ? t : 0);
        Il2CppRegistry.AddMethod(material, "set_mainTexture", 1, 0, (self, args) =>
        {
            ObjectStore.MaterialTextures[self] = args[0];
            return 0;
        });
    }
}
