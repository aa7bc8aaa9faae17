// Stand-in for Il2CppInterop's runtime singleton: only the detour provider that BepInEx sets.
using Il2CppInterop.Runtime.Injection;

namespace Il2CppInterop.Runtime.Startup;

public sealed class Il2CppInteropRuntime
{
    public static Il2CppInteropRuntime Instance { get; } = new();

    public IDetourProvider DetourProvider { get; set; }
}
