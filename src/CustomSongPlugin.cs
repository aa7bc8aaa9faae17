using BepInEx;
using BepInEx.Unity.IL2CPP;
using UnityEngine;

namespace CustomSong
{
    // BepInEx discovers the mod from its assembly metadata, so the identity attributes must be literal.
    [BepInPlugin("ZendaVo.CustomSong", "Custom Song", "1.1.5")]
    [BepInProcess("infalsus.exe")]
    public class CustomSongPlugin : BasePlugin
    {
        /// <summary>
        /// The charts are loaded at plugin load. The added component then drives every per-frame
        /// step.
        /// </summary>
        public override void Load()
        {
            CustomSongCore.Loaded();
            CustomSongCore.Initialize();
            AddComponent<CustomSongTick>();
        }

        /// <summary>
        /// Returns true once the watcher and hooks have been released.
        /// </summary>
        public override bool Unload()
        {
            CustomSongCore.Shutdown();
            return true;
        }
    }
}
