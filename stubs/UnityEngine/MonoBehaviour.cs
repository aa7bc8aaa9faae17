// Stand-in for Unity's UnityEngine.Behaviour and MonoBehaviour: a script component. One made with
// `new` (as BepInEx's AddComponent does) gets its own native object; the frame loop (PlayerLoop)
// calls its Update and OnGUI.
namespace UnityEngine;

public class Behaviour : Component
{
    public Behaviour(nint pointer) : base(pointer) { }
}

public class MonoBehaviour : Behaviour
{
    public MonoBehaviour(nint pointer) : base(pointer) { }

    protected MonoBehaviour() : base(Il2CppInterop.Runtime.Runtime.Il2CppRegistry.New(ObjectStore.CoreClass("MonoBehaviour"))) { }
}
