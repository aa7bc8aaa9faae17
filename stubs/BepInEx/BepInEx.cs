// Stand-in for BepInEx 6 (IL2CPP): the plug-in attributes, its paths, the plug-in base class and logging.
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    /// <summary>BepInEx's paths: the game's folder (set by the host at start).</summary>
    public static class Paths
    {
        public static string GameRootPath { get; set; }

        public static string CachePath => System.IO.Path.Combine(GameRootPath, "BepInEx", "cache");
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInProcess : Attribute
    {
        public BepInProcess(string ProcessName) => this.ProcessName = ProcessName;

        public string ProcessName { get; }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        public abstract void Load();

        public virtual bool Unload() => false;

        /// <summary>The behaviour joins the frame loop: its Update and OnGUI run every frame.</summary>
        public T AddComponent<T>() where T : MonoBehaviour, new()
        {
            T behaviour = new T();
            PlayerLoop.Register(behaviour);
            return behaviour;
        }
    }
}

namespace BepInEx.Logging
{
    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }

    /// <summary>Writes each line as BepInEx's console does: "[Level  :Source] text".</summary>
    public sealed class ManualLogSource
    {
        private readonly string _name;

        public ManualLogSource(string sourceName) => _name = sourceName;

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data)
        {
            lock (Console.Out)
                Console.Out.WriteLine($"[{level,-7}:{_name}] {data}");
        }
    }
}
