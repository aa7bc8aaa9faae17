// BepInEx's part of the stand-in game: each plug-in assembly in BepInEx/plugins is loaded, the
// BasePlugin that carries [BepInPlugin] is made and its Load() called; Unload() at exit.
using System.Reflection;
using BepInEx;
using BepInEx.Unity.IL2CPP;

namespace StandInGame;

internal static class Loader
{
    private static readonly List<BasePlugin> _plugins = new();

    internal static void LoadPlugins(string directory)
    {
        if (!Directory.Exists(directory))
            return;
        foreach (string path in Directory.GetFiles(directory, "*.dll"))
        {
            Assembly assembly = Assembly.LoadFrom(path);
            Native.Resolve(assembly);
            foreach (Type type in assembly.GetTypes())
            {
                BepInPlugin info = type.GetCustomAttribute<BepInPlugin>();
                if (info == null || !typeof(BasePlugin).IsAssignableFrom(type))
                    continue;
                Console.WriteLine($"[Message:   BepInEx] Loading [{info.Name} {info.Version}]");
                BasePlugin plugin = (BasePlugin)Activator.CreateInstance(type);
                _plugins.Add(plugin);
                plugin.Load();
            }
        }
    }

    internal static void UnloadPlugins()
    {
        foreach (BasePlugin plugin in _plugins)
            Console.WriteLine($"[Message:   BepInEx] Unloaded: {plugin.Unload()}");
        _plugins.Clear();
    }
}
