// The game's results screen (ifapp.Game.Scenes.ResultsScene), shown at the play scene's end: its
// texts are the game's FastText objects (the clear type in _clearType, the judgement counts in
// _counts) and its particles (_particles, a ResultsParticles on its own game object) celebrate a
// full recall or a pure memory. Its retry button (_retryButton, a UIButton whose FastText label reads
// RETRY) plays the last chart again when clicked (UIButton._lSA); its splash container
// (ResultsSplashContainer: _yM starts the splash, _xM tells whether it is done) plays before the
// results are printed. Its Update is a managed proxy method the game calls each frame while the
// screen is up. It prints what it shows, and the retry button's label whenever it changes.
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
        private const int ClearType = 0x18, Counts = 0x20, Particles = 0x28, RetryButton = 0x100;
        // FastText keeps the string it shows at 0x118.
        private const int TextBuffer = 0x118;

        private static nint _sceneClass, _particlesClass, _textClass, _buttonClass, _splashClass;
        private static GameObject _screen;
        private static nint _scene, _label;
        private static string _shownLabel;
        internal static int SplashLeft;

        /// <summary>The retry button of the results screen up, or zero.</summary>
        internal static nint Retry => _scene != 0 && ifapp.Game.Scenes.SceneManager.Current == "ResultsScene" ? *(nint*)(_scene + RetryButton) : 0;

        internal static void Define()
        {
            _sceneClass = Il2CppRegistry.DefineClass(Game.Image, Scenes, "ResultsScene", RetryButton + 8);
            Il2CppRegistry.AddField(_sceneClass, "_retryButton", RetryButton);
            _splashClass = Il2CppRegistry.DefineClass(Game.Image, Scenes, "ResultsSplashContainer", 0x10);
            _buttonClass = IL2CPP.GetIl2CppClass("Game.dll", "ifapp.Game.UI.Common", "UIButton");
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
            nint scene = _scene = _screen.AddComponent(_sceneClass);
            string clear = grades[2] == 0 ? grades[1] == 0 ? "PURE MEMORY" : "FULL RECALL"
                : grades[0] + grades[1] == 0 ? "TRACK LOST" : "TRACK COMPLETE";
            *(nint*)(scene + ClearType) = Text("ClearType", clear);
            *(nint*)(scene + Counts) = Text("Counts", $"PURE {grades[0]} FAR {grades[1]} LOST {grades[2]}");
            GameObject particles = Child("Particles");
            particles.SetActive(grades[2] == 0);
            *(nint*)(scene + Particles) = particles.AddComponent(_particlesClass);
            GameObject retry = Child("Retry");
            *(nint*)(scene + RetryButton) = retry.AddComponent(_buttonClass);
            _label = Text("Label", "RETRY");
            new Component(_label).gameObject.transform.parent = retry.transform;
            _shownLabel = null;
            Game.Frames(2);
            var splash = new ifapp.Game.Scenes.ResultsSplashContainer(Child("Splash").AddComponent(_splashClass));
            splash._yM();
            int waited = 0;
            for (; !splash._xM() && waited < 60; waited++)
                Game.Frames(1);
            Console.WriteLine($"results splash: {waited} frames");
            Console.WriteLine($"RESULTS: {Shown(scene + ClearType)} | {Shown(scene + Counts)} | particles " +
                (new Component(*(nint*)(scene + Particles)).gameObject.activeSelf ? "on" : "off"));
        }

        /// <summary>A frame while the screen is up: the retry button's label when it changed, the screen's Update.</summary>
        internal static void Frame()
        {
            if (Retry == 0)
                return;
            string label = IL2CPP.Il2CppStringToManaged(*(nint*)(_label + TextBuffer));
            if (label != _shownLabel)
                Console.WriteLine("retry button: " + (_shownLabel = label));
            new ResultsProxy(_scene).Update();
        }

        /// <summary>A click on a button: the retry button plays the last chart again.</summary>
        internal static void Clicked(nint button)
        {
            if (button == Retry)
                Game.PlayAgain();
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

    public class ResultsSplashContainer : Il2CppObjectBase
    {
        public ResultsSplashContainer(nint pointer) : base(pointer) { }

        /// <summary>Starts the splash: three frames.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void _yM() => StandInGame.ResultsScene.SplashLeft = 3;

        /// <summary>Whether the splash is done; it plays a frame each call.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool _xM() => --StandInGame.ResultsScene.SplashLeft < 0;
    }
}

namespace ifapp.Game.UI.Common
{
    public class UIButton : Il2CppObjectBase
    {
        public UIButton(nint pointer) : base(pointer) { }

        /// <summary>The button is clicked.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void _lSA() => StandInGame.ResultsScene.Clicked(Pointer);
    }
}
