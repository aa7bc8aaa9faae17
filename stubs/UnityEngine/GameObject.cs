// Stand-in for Unity's UnityEngine.GameObject: a native object of CoreModule's GameObject class with
// an active flag and components (its Transform first); the stand-in game adds components of any
// IL2CPP class with AddComponent(klass).
using Il2CppInterop.Runtime.Runtime;

namespace UnityEngine;

public sealed class GameObject : Object
{
    public GameObject(nint pointer) : base(pointer) { }

    /// <summary>A new GameObject with its Transform, at the scene's root.</summary>
    public GameObject(string name) : base(ObjectStore.NewGameObject(name)) { }

    public Transform transform => new Transform(ObjectStore.TransformOf(Pointer));

    public bool activeSelf => ObjectStore.GameObjectOf(Pointer).Active;

    public bool activeInHierarchy => ObjectStore.ActiveInHierarchy(Pointer);

    public void SetActive(bool value) => ObjectStore.GameObjectOf(Pointer).Active = value;

    /// <summary>A new native component of the given IL2CPP class on this GameObject; its pointer.</summary>
    public nint AddComponent(nint klass) => ObjectStore.Attach(Pointer, Il2CppRegistry.New(klass));

    /// <summary>One of Unity's own components (e.g. MeshRenderer), of CoreModule's class of that name.</summary>
    public T AddComponent<T>() where T : Component =>
        (T)Activator.CreateInstance(typeof(T), AddComponent(ObjectStore.CoreClass(typeof(T).Name)));

    public T[] GetComponents<T>() where T : Component =>
        ObjectStore.Wrap<T>(ObjectStore.GameObjectOf(Pointer).Components);

    /// <summary>This GameObject's components, then each child's, depth first.</summary>
    public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component
    {
        List<nint> all = new();
        ObjectStore.CollectInChildren(Pointer, includeInactive, all);
        return ObjectStore.Wrap<T>(all);
    }
}
