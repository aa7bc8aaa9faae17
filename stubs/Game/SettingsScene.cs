// The game's settings panel, TutorialReplayContainer (ifapp.Game.Scenes): its menu build _vJ makes
// each row through the row builder at image base + 0x6F4EB0 (called through the detour table; the
// image holds a `jmp [rip+0]` there to the builder's code). The builder takes the row's caption text
// and its own action and makes the row's handler TutorialReplayContainer._LB (caption text 0x10,
// action 0x60). Pressing a row runs _dk, which opens the game's confirmation sheet: UiModal (its
// instance in static 0x0) shows the caption in its title block (0x128) and the game's question in
// its body block (0x178), each a TrackedTextBlock whose heading text is at 0xB8 (second at 0xC0).
// Confirming runs _Dk, which runs the row's action. Texts are MenuText (ifapp.Game.UI; its string at
// 0x10; Create(string), SetText(text, string, length) showing the first length characters). The
// picked chart: ResultsScreen (static 0x0).SongList (0x188), a SongListItem (_CId 0x19C, _Flag
// 0x19E), picked by `play`, whose finished play is recorded in the score store.
// Commands: `settings`, `press <caption>` (a settings row while the panel is open, else STYLE's),
// `confirm`, `cancel`, `scores`.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.Runtime;

namespace ifapp.Game.Scenes
{
    public class TutorialReplayContainer : Il2CppObjectBase
    {
        public TutorialReplayContainer(nint pointer) : base(pointer) { }

        /// <summary>Builds the menu's rows.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void _vJ() => StandInGame.Settings.Build(Pointer);

        public class _LB : Il2CppObjectBase
        {
            public _LB(nint pointer) : base(pointer) { }

            /// <summary>The row was pressed: the confirmation sheet opens.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public void _dk() => StandInGame.Settings.Ask(Pointer);

            /// <summary>The sheet was confirmed: the row's action runs.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public void _Dk() => StandInGame.Settings.Confirmed(Pointer);
        }
    }
}

namespace StandInGame
{
    internal static partial class Game
    {
        private static void SettingsCommands()
        {
            Settings.Define();
            Action<string[]> style = Commands["press"];
            Commands["settings"] = _ => { Settings.Open(); Frames(1); Settings.Print(); };
            Commands["press"] = words =>
            {
                if (!Settings.Press(string.Join(' ', words[1..])))
                    style(words);
                else
                    Settings.Print();
            };
            Commands["confirm"] = _ => { Settings.Answer(true); Frames(1); Settings.Print(); };
            Commands["cancel"] = _ => { Settings.Answer(false); Frames(1); Settings.Print(); };
            Commands["scores"] = _ =>
            {
                Console.WriteLine("scores");
                string file = Path.Combine(Folder, "scores.txt");
                foreach (string line in File.Exists(file) ? File.ReadAllLines(file) : [])
                    Console.WriteLine("  " + line);
            };
        }

        /// <summary>The chart just played is the picked one, and its play is recorded.</summary>
        private static unsafe void Recorded(string song, int difficulty)
        {
            nint all = *(nint*)(_songs + 0x10);
            for (int i = 0; i < Mem.Length(all); i++)
            {
                nint info = Mem.Element(all, i);
                if (Mem.Str(info + 0x20) != song)
                    continue;
                int notes = Grades.Sum();
                int score = notes == 0 ? 0 : (2 * Grades[0] + Grades[1]) * 5_000_000 / notes;
                Settings.Pick(*(ushort*)(info + 0x10), (byte)(1 << difficulty));
                Scores.Played(*(ushort*)(info + 0x10), (byte)(1 << difficulty), score);
            }
        }
    }

    internal static unsafe class Settings
    {
        private const int RvaAddRow = 0x6F4EB0;
        private const string Scenes = "ifapp.Game.Scenes", Ui = "ifapp.Game.UI";
        private const int HandlerText = 0x10, HandlerAction = 0x60;
        private const int ModalSheet = 0x10, ModalTitle = 0x128, ModalBody = 0x178, BlockHeading = 0xB8, BlockSecond = 0xC0;
        private const int TextString = 0x10;
        private const int SongList = 0x188, ItemId = 0x19C, ItemFlag = 0x19E;

        private static nint _containerClass, _handlerClass, _textClass, _modal, _item;
        private static nint _container;
        private static readonly List<nint> Rows = new();
        private static bool _replayTutorial;

        internal static void Define()
        {
            Il2CppRegistry.Image image = Game.Image;
            _containerClass = Il2CppRegistry.DefineClass(image, Scenes, "TutorialReplayContainer", 0x18);
            _handlerClass = Il2CppRegistry.DefineClass(image, Scenes, "_LB", HandlerAction + 8);
            Fields(_handlerClass, ("_text", HandlerText), ("_action", HandlerAction));
            _textClass = Il2CppRegistry.DefineClass(image, Ui, "MenuText", 0x18);
            Fields(_textClass, ("_string", TextString));
            Il2CppRegistry.AddMethod(_textClass, "Create", 1, (nint)(delegate* unmanaged[Cdecl]<nint, nint, nint>)&Create);
            Il2CppRegistry.AddMethod(_textClass, "SetText", 2, (nint)(delegate* unmanaged[Cdecl]<nint, nint, int, void>)&SetText);
            nint block = Il2CppRegistry.DefineClass(image, Ui, "TrackedTextBlock", BlockSecond + 8);
            Fields(block, ("_heading", BlockHeading), ("_second", BlockSecond));
            nint modal = Il2CppRegistry.DefineClass(image, Ui, "UiModal", ModalBody + 8, staticSize: 8);
            Fields(modal, ("Instance", 0x0), ("_sheet", ModalSheet), ("_title", ModalTitle), ("_body", ModalBody));
            _modal = Il2CppRegistry.New(modal);
            foreach (int at in new[] { ModalTitle, ModalBody })
            {
                *(nint*)(_modal + at) = Il2CppRegistry.New(block);
                *(nint*)(*(nint*)(_modal + at) + BlockHeading) = Il2CppRegistry.New(_textClass);
                *(nint*)(*(nint*)(_modal + at) + BlockSecond) = Il2CppRegistry.New(_textClass);
            }
            *(nint*)Il2CppRegistry.ClassOf(modal).Statics = _modal;
            nint screen = Il2CppRegistry.DefineClass(image, Scenes, "ResultsScreen", SongList + 8, staticSize: 8);
            Fields(screen, ("Instance", 0x0), ("SongList", SongList));
            nint item = Il2CppRegistry.DefineClass(image, Scenes, "SongListItem", ItemFlag + 2);
            Fields(item, ("_CId", ItemId), ("_Flag", ItemFlag));
            _item = Il2CppRegistry.New(item);
            nint results = Il2CppRegistry.New(screen);
            *(nint*)(results + SongList) = _item;
            *(nint*)Il2CppRegistry.ClassOf(screen).Statics = results;

            nint builder = (nint)(delegate* unmanaged[Cdecl]<nint, nint, nint, nint, void>)&AddRow;
            DetourTable.Register(Native.ImageBase + RvaAddRow, builder);
            byte* entry = (byte*)(Native.ImageBase + RvaAddRow);
            entry[0] = 0xFF;
            entry[1] = 0x25;
            *(nint*)(entry + 6) = builder;
        }

        private static void Fields(nint klass, params (string Name, int Offset)[] fields)
        {
            foreach ((string name, int offset) in fields)
                Il2CppRegistry.AddField(klass, name, offset);
        }

        internal static void Pick(ushort song, byte flag)
        {
            *(ushort*)(_item + ItemId) = song;
            *(byte*)(_item + ItemFlag) = flag;
        }

        /// <summary>A fresh settings panel, its menu built as the game builds it.</summary>
        internal static void Open()
        {
            Rows.Clear();
            *(nint*)(_modal + ModalSheet) = 0;
            _container = Il2CppRegistry.New(_containerClass);
            new ifapp.Game.Scenes.TutorialReplayContainer(_container)._vJ();
        }

        // The game's own row: the tutorial plays again at the next start.
        internal static void Build(nint container)
        {
            nint text = Text("重玩教程");
            ((delegate* unmanaged[Cdecl]<nint, nint, nint, nint, void>)DetourTable.Resolve(Native.ImageBase + RvaAddRow))(
                container, text, (nint)(delegate* unmanaged[Cdecl]<nint, nint, void>)&ReplayTutorial, 0);
        }

        /// <summary>Presses the row of that caption; false when the panel is not open or has none.</summary>
        internal static bool Press(string caption)
        {
            nint row = _container == 0 ? 0 : Rows.Find(h => Shown(*(nint*)(h + HandlerText)) == caption);
            if (row != 0)
                new ifapp.Game.Scenes.TutorialReplayContainer._LB(row)._dk();
            return row != 0;
        }

        internal static void Answer(bool confirm)
        {
            nint sheet = *(nint*)(_modal + ModalSheet);
            if (sheet == 0)
            {
                Console.WriteLine("no confirmation is open");
                return;
            }
            if (confirm)
                new ifapp.Game.Scenes.TutorialReplayContainer._LB(sheet)._Dk();
            *(nint*)(_modal + ModalSheet) = 0;
            Console.WriteLine(confirm ? "confirmed" : "cancelled");
        }

        internal static void Ask(nint handler)
        {
            *(nint*)(_modal + ModalSheet) = handler;
            *(nint*)(Heading(ModalTitle) + TextString) = *(nint*)(*(nint*)(handler + HandlerText) + TextString);
            *(nint*)(Heading(ModalBody) + TextString) = IL2CPP.ManagedStringToIl2Cpp("确定？");
        }

        internal static void Confirmed(nint handler)
        {
            nint action = *(nint*)(handler + HandlerAction);
            if (action != 0)
                ((delegate* unmanaged[Cdecl]<nint, nint, void>)DetourTable.Resolve(action))(handler, 0);
        }

        internal static void Print()
        {
            Console.WriteLine("settings");
            foreach (nint row in Rows)
                Console.WriteLine("  " + Shown(*(nint*)(row + HandlerText)));
            if (_replayTutorial)
                Console.WriteLine("  the tutorial plays at the next start");
            if (*(nint*)(_modal + ModalSheet) != 0)
                Console.WriteLine($"  sheet: {Shown(Heading(ModalTitle))} / {Shown(Heading(ModalBody))} [确定] [取消]");
        }

        private static nint Heading(int block) => *(nint*)(*(nint*)(_modal + block) + BlockHeading);

        private static nint Text(string words)
        {
            nint text = Il2CppRegistry.New(_textClass);
            *(nint*)(text + TextString) = IL2CPP.ManagedStringToIl2Cpp(words);
            return text;
        }

        private static string Shown(nint text) => IL2CPP.Il2CppStringToManaged(*(nint*)(text + TextString));

        // ---- the game's native code -------------------------------------------------------------

        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        private static void AddRow(nint container, nint text, nint action, nint methodInfo)
        {
            if (container != _container)
                return;
            nint handler = Il2CppRegistry.New(_handlerClass);
            *(nint*)(handler + HandlerText) = text;
            *(nint*)(handler + HandlerAction) = action;
            Rows.Add(handler);
        }

        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        private static void ReplayTutorial(nint handler, nint methodInfo) => _replayTutorial = true;

        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        private static nint Create(nint value, nint methodInfo) => Text(IL2CPP.Il2CppStringToManaged(value));

        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        private static void SetText(nint text, nint value, int length) =>
            *(nint*)(text + TextString) = IL2CPP.ManagedStringToIl2Cpp(IL2CPP.Il2CppStringToManaged(value)[..length]);
    }
}
