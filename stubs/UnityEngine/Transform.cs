// Stand-in for Unity's UnityEngine.Transform: a GameObject's place in the hierarchy (parent and
// ordered children) and its pose, kept local to the parent; world values compose the parents'.
namespace UnityEngine;

public sealed class Transform : Component
{
    public Transform(nint pointer) : base(pointer) { }

    private ObjectStore.TransformState State => ObjectStore.TransformStateOf(Pointer);

    /// <summary>Setting it keeps the world pose, as Unity's parent setter does.</summary>
    public Transform parent
    {
        get
        {
            nint p = State.Parent;
            return p == 0 || !ObjectStore.IsAlive(p) ? null : new Transform(p);
        }
        set
        {
            // A Transform cannot go under itself or one of its own children.
            if (value != null && value.IsChildOf(this))
                return;
            Vector3 position = this.position;
            Quaternion rotation = this.rotation;
            ObjectStore.Detach(Pointer);
            if (value != null)
            {
                State.Parent = value.Pointer;
                ObjectStore.TransformStateOf(value.Pointer).Children.Add(Pointer);
            }
            SetPositionAndRotation(position, rotation);
        }
    }

    public int childCount => State.Children.Count;

    public Transform GetChild(int index)
    {
        List<nint> children = State.Children;
        if (index < 0 || index >= children.Count)
            throw new ArgumentOutOfRangeException(nameof(index), "Transform child out of bounds");
        return new Transform(children[index]);
    }

    /// <summary>True for the Transform itself and for anything below parent.</summary>
    public bool IsChildOf(Transform parent)
    {
        if (parent == null)
            return false;
        for (nint t = Pointer; t != 0; t = ObjectStore.TransformStateOf(t).Parent)
            if (t == parent.Pointer)
                return true;
        return false;
    }

    public Vector3 localPosition
    {
        get => State.LocalPosition;
        set => State.LocalPosition = value;
    }

    public Quaternion localRotation
    {
        get => State.LocalRotation;
        set => State.LocalRotation = value;
    }

    public Vector3 position
    {
        get
        {
            Transform p = parent;
            return p == null ? localPosition : p.position + p.rotation * localPosition;
        }
        set
        {
            Transform p = parent;
            localPosition = p == null ? value : Quaternion.Inverse(p.rotation) * (value - p.position);
        }
    }

    public Quaternion rotation
    {
        get
        {
            Transform p = parent;
            return p == null ? localRotation : p.rotation * localRotation;
        }
        set
        {
            Transform p = parent;
            localRotation = p == null ? value : Quaternion.Inverse(p.rotation) * value;
        }
    }

    public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
    {
        this.position = position;
        this.rotation = rotation;
    }
}
