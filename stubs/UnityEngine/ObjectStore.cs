// Stand-in for Unity's UnityEngine native side: the managed state Unity keeps for each native object
// (name, destroyed flag, a GameObject's active flag and components, a component's owner, a
// Transform's parent, children and local pose, a material's colours and main texture, a texture's
// size and pixels, a renderer's materials and property block), kept by the object's pointer so every
// wrapper of one pointer sees the same state.
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Runtime;

namespace UnityEngine;

/// <summary>
/// The object state Unity keeps natively lives here in pointer-keyed tables, so any wrapper of a
/// pointer reads the same values. Objects are allocated through Il2CppRegistry under CoreModule
/// classes, which are defined on first request. GameObjectOf builds a GameObject's state lazily and
/// attaches a Transform as its first component. TransformOf, ActiveInHierarchy and the tree walks
/// all read that first component. Destroy only adds pointers to Destroyed, and IsAlive and OwnerOf
/// filter them out. Instantiate copies instance bytes, then redirects pointers into the cloned
/// hierarchy.
/// </summary>
internal static unsafe class ObjectStore
{
    internal const string CoreImage = "UnityEngine.CoreModule.dll";
    internal const string CoreNamespace = "UnityEngine";
    private const int ObjectSize = 0x18;    // header + m_CachedPtr

    internal sealed class GameObjectState
    {
        internal bool Active = true;
        internal readonly List<nint> Components = new();    // [0] is the Transform
    }

    internal sealed class TransformState
    {
        internal nint Parent;
        internal readonly List<nint> Children = new();
        internal Vector3 LocalPosition;
        internal Quaternion LocalRotation = Quaternion.identity;
    }

    internal static readonly Dictionary<nint, string> Names = new();
    internal static readonly HashSet<nint> Destroyed = new();
    internal static readonly Dictionary<nint, GameObjectState> GameObjects = new();
    internal static readonly Dictionary<nint, nint> Owners = new();
    internal static readonly Dictionary<nint, TransformState> Transforms = new();
    internal static readonly Dictionary<nint, Dictionary<string, Color>> MaterialColors = new();
    internal static readonly Dictionary<nint, nint[]> RendererMaterials = new();
    internal static readonly Dictionary<nint, Dictionary<string, Color>> RendererBlocks = new();
    internal static readonly HashSet<nint> DisabledRenderers = new();
    internal static readonly Dictionary<nint, (int W, int H)> TextureSizes = new();
    internal static readonly Dictionary<nint, byte[]> TexturePixels = new();
    internal static readonly Dictionary<nint, nint> MaterialTextures = new();

    /// <summary>A class of UnityEngine.CoreModule, defined the first time it is asked for.</summary>
    internal static nint CoreClass(string name)
    {
        nint klass = IL2CPP.GetIl2CppClass(CoreImage, CoreNamespace, name);
        if (klass == 0)
            klass = Il2CppRegistry.DefineClass(Il2CppRegistry.DefineImage(CoreImage), CoreNamespace, name, ObjectSize);
        return klass;
    }

    internal static string ClassName(nint obj) =>
        obj == 0 ? null : IL2CPP.il2cpp_class_get_name_(IL2CPP.il2cpp_object_get_class(obj));

    internal static bool IsAlive(nint obj) => obj != 0 && !Destroyed.Contains(obj);

    // ---- GameObjects and components ---------------------------------------------------------

    internal static nint NewGameObject(string name)
    {
        nint go = Il2CppRegistry.New(CoreClass("GameObject"));
        Names[go] = name ?? "";
        GameObjectOf(go);
        return go;
    }

    /// <summary>A GameObject's state; one made natively without it gets its Transform here.</summary>
    internal static GameObjectState GameObjectOf(nint go)
    {
        if (GameObjects.TryGetValue(go, out GameObjectState state))
            return state;
        if (ClassName(go) != "GameObject")
            throw new InvalidCastException($"0x{go:X} is not a GameObject");
        state = new GameObjectState();
        GameObjects[go] = state;
        Attach(go, Il2CppRegistry.New(CoreClass("Transform")));
        return state;
    }

    internal static nint Attach(nint go, nint component)
    {
        GameObjectOf(go).Components.Add(component);
        Owners[component] = go;
        if (ClassName(component) == "Transform")
            Transforms[component] = new TransformState();
        return component;
    }

    internal static nint TransformOf(nint go) => GameObjectOf(go).Components[0];

    internal static nint OwnerOf(nint component) =>
        Owners.TryGetValue(component, out nint go) && IsAlive(go) ? go : 0;

    internal static TransformState TransformStateOf(nint transform)
    {
        if (Transforms.TryGetValue(transform, out TransformState state))
            return state;
        if (ClassName(transform) != "Transform")
            throw new InvalidCastException($"0x{transform:X} is not a Transform");
        state = new TransformState();
        Transforms[transform] = state;
        return state;
    }

    internal static bool ActiveInHierarchy(nint go)
    {
        for (nint t = TransformOf(go); t != 0; t = TransformStateOf(t).Parent)
        {
            nint owner = OwnerOf(t);
            if (owner != 0 && !GameObjectOf(owner).Active)
                return false;
        }
        return true;
    }

    /// <summary>The managed wrapper type for a component's class: Unity's own, or MonoBehaviour for a game's class.</summary>
    internal static Type WrapperType(nint component)
    {
        nint klass = IL2CPP.il2cpp_object_get_class(component);
        Il2CppRegistry.Class c = Il2CppRegistry.ClassOf(klass);
        if (c != null && c.Namespace == CoreNamespace && c.Image.Name == CoreImage)
        {
            Type own = typeof(Object).Assembly.GetType(CoreNamespace + "." + c.Name);
            if (own != null && typeof(Component).IsAssignableFrom(own))
                return own;
        }
        return typeof(MonoBehaviour);
    }

    internal static T[] Wrap<T>(List<nint> components) where T : Component
    {
        List<T> found = new();
        foreach (nint c in components)
            if (IsAlive(c) && typeof(T).IsAssignableFrom(WrapperType(c)))
                found.Add((T)Activator.CreateInstance(typeof(T), c));
        return found.ToArray();
    }

    /// <summary>Components of the GameObject and then of each child in order, depth first.</summary>
    internal static void CollectInChildren(nint go, bool includeInactive, List<nint> into)
    {
        if (!includeInactive && !ActiveInHierarchy(go))
            return;
        GameObjectState state = GameObjectOf(go);
        into.AddRange(state.Components);
        foreach (nint child in TransformStateOf(state.Components[0]).Children)
        {
            nint owner = OwnerOf(child);
            if (owner != 0)
                CollectInChildren(owner, includeInactive, into);
        }
    }

    // ---- Destroy -----------------------------------------------------------------------------

    internal static void Destroy(nint obj)
    {
        if (!IsAlive(obj))
            return;
        if (GameObjects.TryGetValue(obj, out GameObjectState state))
        {
            nint transform = state.Components[0];
            Detach(transform);
            DestroyTree(obj);
            return;
        }
        // For a lone Transform, Unity logs an error saying it cannot be destroyed, but this stub
        // returns silently.
        if (Owners.TryGetValue(obj, out nint owner))
        {
            // Unity refuses to destroy a Transform on its own; its GameObject must be destroyed.
            if (Transforms.ContainsKey(obj))
                return;
            GameObjectOf(owner).Components.Remove(obj);
        }
        Destroyed.Add(obj);
    }

    private static void DestroyTree(nint go)
    {
        GameObjectState state = GameObjectOf(go);
        foreach (nint child in TransformStateOf(state.Components[0]).Children.ToArray())
        {
            nint owner = OwnerOf(child);
            if (owner != 0)
                DestroyTree(owner);
        }
        foreach (nint c in state.Components)
            Destroyed.Add(c);
        Destroyed.Add(go);
    }

    internal static void Detach(nint transform)
    {
        TransformState state = TransformStateOf(transform);
        if (state.Parent != 0)
            TransformStateOf(state.Parent).Children.Remove(transform);
        state.Parent = 0;
    }

    // ---- Instantiate -------------------------------------------------------------------------

    /// <summary>A new native object of the same class holding a copy of the original's instance bytes.</summary>
    internal static nint CopyBytes(nint original)
    {
        nint klass = IL2CPP.il2cpp_object_get_class(original);
        nint copy = Il2CppRegistry.New(klass);
        int size = Math.Max(0x10, Il2CppRegistry.ClassOf(klass)?.InstanceSize ?? 0x10);
        Buffer.MemoryCopy((void*)original, (void*)copy, size, size);
        *(nint*)(copy + IntPtr.Size) = 0;    // the monitor is not shared
        if (Names.TryGetValue(original, out string name))
            Names[copy] = name;
        if (MaterialColors.TryGetValue(original, out Dictionary<string, Color> colors))
            MaterialColors[copy] = new Dictionary<string, Color>(colors);
        if (MaterialTextures.TryGetValue(original, out nint texture))
            MaterialTextures[copy] = texture;
        if (RendererMaterials.TryGetValue(original, out nint[] materials))
            RendererMaterials[copy] = (nint[])materials.Clone();
        return copy;
    }

    /// <summary>
    /// Clones a plain object, or a GameObject with its whole hierarchy (a component clones its
    /// GameObject and answers the clone's matching component). References between objects of the
    /// cloned hierarchy are pointed at their clones, as Unity does.
    /// </summary>
    internal static nint Instantiate(nint original, nint parentTransform)
    {
        nint root = GameObjects.ContainsKey(original) ? original : Owners.TryGetValue(original, out nint o) ? o : 0;
        if (root == 0)
        {
            nint copy = CopyBytes(original);
            Names[copy] = (Names.TryGetValue(original, out string n) ? n : "") + "(Clone)";
            return copy;
        }
        Dictionary<nint, nint> map = new();
        nint clone = CloneTree(root, parentTransform, map);
        Names[clone] = (Names.TryGetValue(root, out string name) ? name : "") + "(Clone)";
        foreach (nint copy in map.Values)
            Remap(copy, map);
        return map[original];
    }

    private static nint CloneTree(nint go, nint parentTransform, Dictionary<nint, nint> map)
    {
        GameObjectState state = GameObjectOf(go);
        nint copy = CopyBytes(go);
        map[go] = copy;
        GameObjects[copy] = new GameObjectState { Active = state.Active };
        foreach (nint c in state.Components)
        {
            nint cc = CopyBytes(c);
            map[c] = cc;
            Attach(copy, cc);
        }
        TransformState from = TransformStateOf(state.Components[0]);
        nint transform = map[state.Components[0]];
        TransformState to = TransformStateOf(transform);
        to.LocalPosition = from.LocalPosition;
        to.LocalRotation = from.LocalRotation;
        if (parentTransform != 0)
        {
            to.Parent = parentTransform;
            TransformStateOf(parentTransform).Children.Add(transform);
        }
        foreach (nint child in from.Children.ToArray())
        {
            nint owner = OwnerOf(child);
            if (owner != 0)
                CloneTree(owner, transform, map);
        }
        return copy;
    }

    /// <summary>
    /// Every pointer-sized word between 0x10 and the instance size is rewritten if it equals a
    /// cloned original, including words that are not references. Unity remaps only serialized
    /// reference fields.
    /// </summary>
    private static void Remap(nint copy, Dictionary<nint, nint> map)
    {
        int size = Il2CppRegistry.ClassOf(IL2CPP.il2cpp_object_get_class(copy))?.InstanceSize ?? 0;
        for (int at = 0x10; at + IntPtr.Size <= size; at += IntPtr.Size)
            if (map.TryGetValue(*(nint*)(copy + at), out nint to))
                *(nint*)(copy + at) = to;
    }
}
