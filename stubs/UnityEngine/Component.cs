// Stand-in for Unity's UnityEngine.Component: a native object attached to a GameObject.
namespace UnityEngine;

public class Component : Object
{
    public Component(nint pointer) : base(pointer) { }

    /// <summary>Null when the component is not attached (or its GameObject is destroyed).</summary>
    public GameObject gameObject
    {
        get
        {
            nint go = ObjectStore.OwnerOf(Pointer);
            return go == 0 ? null : new GameObject(go);
        }
    }

    public Transform transform => gameObject?.transform;
}
