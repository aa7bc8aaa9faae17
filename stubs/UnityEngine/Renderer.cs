// Stand-in for Unity's UnityEngine.Renderer and MeshRenderer: the materials a renderer draws with
// and the last property block set on it (a copy, as Unity keeps), and whether it is enabled.
namespace UnityEngine;

public class Renderer : Component
{
    public Renderer(nint pointer) : base(pointer) { }

    public Material[] sharedMaterials
    {
        get
        {
            if (!ObjectStore.RendererMaterials.TryGetValue(Pointer, out nint[] materials))
                return Array.Empty<Material>();
            return Array.ConvertAll(materials, m => m == 0 ? null : new Material(m));
        }
        set => ObjectStore.RendererMaterials[Pointer] =
            value == null ? Array.Empty<nint>() : Array.ConvertAll(value, m => m == null ? 0 : m.Pointer);
    }

    /// <summary>The first material, or null.</summary>
    public Material sharedMaterial
    {
        get
        {
            Material[] all = sharedMaterials;
            return all.Length == 0 ? null : all[0];
        }
        set
        {
            Material[] all = sharedMaterials;
            if (all.Length == 0)
                all = new Material[1];
            all[0] = value;
            sharedMaterials = all;
        }
    }

    /// <summary>A disabled renderer draws nothing.</summary>
    public bool enabled
    {
        get => !ObjectStore.DisabledRenderers.Contains(Pointer);
        set
        {
            if (value) ObjectStore.DisabledRenderers.Remove(Pointer);
            else ObjectStore.DisabledRenderers.Add(Pointer);
        }
    }

    /// <summary>A null block removes the overrides.</summary>
    public void SetPropertyBlock(MaterialPropertyBlock properties) =>
        ObjectStore.RendererBlocks[Pointer] = properties == null
            ? new Dictionary<string, Color>()
            : new Dictionary<string, Color>(properties.Colors);

    /// <summary>Fills dest with the last block set (empty when none was).</summary>
    public void GetPropertyBlock(MaterialPropertyBlock dest)
    {
        dest.Colors.Clear();
        if (ObjectStore.RendererBlocks.TryGetValue(Pointer, out Dictionary<string, Color> colors))
            foreach (KeyValuePair<string, Color> kv in colors)
                dest.Colors[kv.Key] = kv.Value;
    }
}

public sealed class MeshRenderer : Renderer
{
    public MeshRenderer(nint pointer) : base(pointer) { }
}
