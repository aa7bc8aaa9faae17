// Stand-in for Unity's UnityEngine.Material and MaterialPropertyBlock: a material's colour
// properties by name (a property exists once a colour is set on it), and a block of colour
// overrides that a renderer keeps a copy of.
namespace UnityEngine;

public sealed class Material : Object
{
    public Material(nint pointer) : base(pointer) { }

    /// <summary>A new native material of CoreModule's Material class, with no properties yet.</summary>
    public Material(string name) : base(Il2CppInterop.Runtime.Runtime.Il2CppRegistry.New(ObjectStore.CoreClass("Material")))
    {
        this.name = name;
    }

    private Dictionary<string, Color> Colors
    {
        get
        {
            if (!ObjectStore.MaterialColors.TryGetValue(Pointer, out Dictionary<string, Color> colors))
                ObjectStore.MaterialColors[Pointer] = colors = new Dictionary<string, Color>();
            return colors;
        }
    }

    public bool HasProperty(string name) => Colors.ContainsKey(name);

    /// <summary>A property the material lacks reads as (0, 0, 0, 0).</summary>
    public Color GetColor(string name) => Colors.TryGetValue(name, out Color c) ? c : default;

    public void SetColor(string name, Color value) => Colors[name] = value;
}

public sealed class MaterialPropertyBlock
{
    internal readonly Dictionary<string, Color> Colors = new();

    public void Clear() => Colors.Clear();

    public void SetColor(string name, Color value) => Colors[name] = value;

    public bool HasColor(string name) => Colors.ContainsKey(name);

    /// <summary>A colour the block does not override reads as (0, 0, 0, 0).</summary>
    public Color GetColor(string name) => Colors.TryGetValue(name, out Color c) ? c : default;
}
