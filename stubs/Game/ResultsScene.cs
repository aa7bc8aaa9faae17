// The game's results screen (ifapp.Game.Scenes.ResultsScene), shown at the play scene's end: its
// texts are the game's FastText objects (the clear type in _clearType, the judgement counts in
// _counts) and its particles (_particles, a ResultsParticles on its own game object) celebrate a
// full recall or a pure memory. Its Update is a managed proxy method the game calls each frame
// while the screen is up. It prints what it shows.
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.Runtime;
using UnityEngine;
using ResultsProxy = ifapp.Game.Scenes.ResultsScene;

namespace StandInGame
{
    internal static unsafe class ResultsScene
    {
        private const string Scenes = "ifapp.Game.Scenes";
        private const int ClearType = 0x18, Counts = 0x20, Particles = 0x28;
        // FastText keeps the string it shows at 0x118.
        private const int TextBuffer = 0x118;

        private static nint _sceneClass, _particlesClass, _textClass;
        private static GameObject _screen;

        internal static void Define()
        {
            _sceneClass = Il2CppRegistry.DefineClass(Game.Image, Scenes, "ResultsScene", Particles + 8);
            Il2CppRegistry.AddField(_sceneClass, "_clearType", ClearType);
            Il2CppRegistry.AddField(_sceneClass, "_counts", Counts);
            Il2CppRegistry.AddField(_sceneClass, "_particles", Particles);
            _particlesClass = Il2CppRegistry.DefineClass(Game.Image, Scenes, "ResultsParticles", 0x10);
            _textClass = IL2CPP.GetIl2CppClass("Game.dll", "ifapp.Game.UI", "FastText");
        }

        /// <summary>The results of a play (pure, far, lost) on a fresh screen, shown for two frames, then printed.</summary>
        internal static void Show(int[] grades)
        {
            if (_screen != null)
                UnityEngine.Object.Destroy(_screen);
            _screen = new GameObject("ResultsScene");
            nint scene = _screen.AddComponent(_sceneClass);
            string clear = grades[2] == 0 ? grades[1] == 0 ? "PURE MEMORY" : "FULL RECALL"
                : grades[0] + grades[1] == 0 ? "TRACK LOST" : "TRACK COMPLETE";
            *(nint*)(scene + ClearType) = Text("ClearType", clear);
            *(nint*)(scene + Counts) = Text("Counts", $"PURE {grades[0]} FAR {grades[1]} LOST {grades[2]}");
            GameObject particles = Child("Particles");
            particles.SetActive(grades[2] == 0);
            *(nint*)(scene + Particles) = particles.AddComponent(_particlesClass);
            var proxy = new ResultsProxy(scene);
            for (int i = 0; i < 2; i++)
            {
                proxy.Update();
                Game.Frames(1);
            }
            Console.WriteLine($"RESULTS: {Shown(scene + ClearType)} | {Shown(scene + Counts)} | particles " +
                (new Component(*(nint*)(scene + Particles)).gameObject.activeSelf ? "on" : "off"));
        }

        private static GameObject Child(string name)
        {
            GameObject go = new GameObject(name);
            go.transform.parent = _screen.transform;
            return go;
        }

        private static nint Text(string name, string words)
        {
            nint text = Child(name).AddComponent(_textClass);
            *(nint*)(text + TextBuffer) = IL2CPP.ManagedStringToIl2Cpp(words);
            return text;
        }

        private static string Shown(nint field) => IL2CPP.Il2CppStringToManaged(*(nint*)(*(nint*)field + TextBuffer));
    }
}

namespace ifapp.Game.Scenes
{
    public class ResultsScene : Il2CppObjectBase
    {
        public ResultsScene(nint pointer) : base(pointer) { }

        /// <summary>The screen's frame.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update() { }
    }
}
