using System.Reflection;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;

namespace CustomSong;

/// <summary>
/// Harmony patches on the game's managed proxy methods, all under the plug-in's one Harmony id.
/// </summary>
internal static class HarmonyHooks
{
    private static readonly Harmony Instance = new Harmony("ZendaVo.CustomSong");

    /// <summary>The proxy method of that type (a nested type as "Outer.Inner"), or null.</summary>
    internal static MethodInfo? Target(string type, string method, string namespaze)
    {
        string name = namespaze + "." + type.Replace('.', '+');
        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            Type? found = assembly.GetType(name, false);
            if (found != null) return AccessTools.Method(found, method);
        }
        return null;
    }

    /// <summary>A handler of the plug-in's own, public or not.</summary>
    internal static MethodInfo? Handler(Type type, string name) => AccessTools.Method(type, name);

    /// <summary>False, logged once per target, when the target is missing or Harmony refuses.</summary>
    internal static bool Patch(MethodInfo? target, MethodInfo? prefix = null, MethodInfo? postfix = null, MethodInfo? transpiler = null)
    {
        if (target == null) return false;
        try
        {
            Instance.Patch(target, Wrap(prefix), Wrap(postfix), Wrap(transpiler));
            return true;
        }
        catch (Exception e)
        {
            ModLog.Error($"{target.DeclaringType?.Name}.{target.Name} could not be patched: " + ModLog.Describe(e));
            return false;
        }
    }

    /// <summary>Every patch this plug-in made.</summary>
    internal static void UnpatchAll() => Instance.UnpatchAll(Instance.Id);

    internal static nint Pointer(Il2CppObjectBase? instance) => instance?.Pointer ?? IntPtr.Zero;

    private static HarmonyMethod? Wrap(MethodInfo? method) => method == null ? null : new HarmonyMethod(method);
}
