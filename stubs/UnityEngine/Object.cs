// Stand-in for Unity's UnityEngine.Object: a wrapper of a native IL2CPP object pointer whose
// managed state lives by pointer (ObjectStore); a destroyed object compares equal to null.
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine;

public class Object : Il2CppObjectBase
{
    public Object(nint pointer) : base(pointer) { }

    /// <summary>A Component's name is its GameObject's.</summary>
    public string name
    {
        get => ObjectStore.Names.TryGetValue(NameHolder, out string n) ? n : "";
        set => ObjectStore.Names[NameHolder] = value ?? "";
    }

    private nint NameHolder => ObjectStore.Owners.TryGetValue(Pointer, out nint go) ? go : Pointer;

    public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

    /// <summary>The clone keeps the original's local position and rotation under the new parent.</summary>
    public static T Instantiate<T>(T original, Transform parent) where T : Object
    {
        if (original == null)
            throw new ArgumentException("The Object you want to instantiate is null.");
        nint clone = ObjectStore.Instantiate(original.Pointer, parent == null ? 0 : parent.Pointer);
        return (T)Activator.CreateInstance(typeof(T), clone);
    }

    /// <summary>Goes at the end of the frame (a GameObject with its components and children).</summary>
    public static void Destroy(Object obj)
    {
        if (obj != null)
            PlayerLoop.DestroyAtEnd(obj.Pointer);
    }

    private static bool IsNull(Object o) => o is null || !ObjectStore.IsAlive(o.Pointer);

    public static bool operator ==(Object a, Object b)
    {
        bool aNull = IsNull(a), bNull = IsNull(b);
        if (aNull || bNull)
            return aNull && bNull;
        return a.Pointer == b.Pointer;
    }

    public static bool operator !=(Object a, Object b) => !(a == b);

    public override bool Equals(object other) => other is null ? IsNull(this) : other is Object o && this == o;

    public override int GetHashCode() => Pointer.GetHashCode();

    public override string ToString() => IsNull(this) ? "null" : $"{name} ({GetType().Name})";
}
