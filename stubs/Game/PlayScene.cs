// The play scene (ifapp.Game.Scenes.Game): `play <song> <difficulty> [press]` opens the chart as the
// game does (its bytes and key to the chart decoder), builds the Track with its music engine
// (ifapp.Game.System.M3GMusicEngine), then runs frames to the chart's end: the input read (_VD.Qz),
// the driver's frame (_VD._Oz) whose timer (_VD._oz) advances the engine's chart time, the note pass
// (LogicalNotePlayer._hb) whose judge (_nz) grades a note whose lane is held within the window, and
// Track.Update; then the results (ResultsScene.cs), counted from the notes' judgements. With `press`,
// a player presses each note's lane at its time; with `manual`, a player presses a little early or
// late and misses every fifth note. The driver's FinishSong ends the song early. The held lanes are a bit each (the track's four quarters on the ground, then in the sky) in the driver's _heldLanes; the
// note player knows its _track; the track shows its _judgementPoint while a lane is held.
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.Runtime;
using UnityEngine;
using TrackProxy = ifapp.Game.Scenes.Game.Track;
using DriverProxy = ifapp.Game.Scenes.Game._VD;

namespace StandInGame;

internal static unsafe partial class Game
{
    internal const string Scene = "ifapp.Game.Scenes.Game";
    // Track: the notes container, the two note pools, the music engine.
    private const int TrackNotesContainer = 0x1F0, TrackPoolA = 712, TrackPoolB = 720, TrackEngine = 2096;
    private const int EngineChartTime = 208;
    private const double FrameSeconds = 1.0 / 60;
    private const int PureMs = 50, WindowMs = 100;
    private const int DriverHeld = 0x10, PlayerTrack = 0x10, PlayerNotes = 0x18, TrackPoint = 0x178;

    private static nint _trackClass, _engineClass, _poolClass, _driverClass, _playerClass, _pointClass;
    private static nint _onEnable, _hb, _nz, _oz;
    private static nint _track, _engine, _driver, _player, _notes;
    private static bool _pressing, _manual, _finished;
    private static int _presses;
    private static ulong _lastHeld;
    /// <summary>The last play's words, for a retry.</summary>
    internal static string[] LastPlay;
    private static readonly int[] Grades = new int[3];

    /// <summary>The play scene's classes and methods; before the plug-ins load.</summary>
    private static void DefinePlayScene()
    {
        ChartDecoder.Define();
        ResultsScene.Define();
        _trackClass = Il2CppRegistry.DefineClass(Image, Scene, "Track", TrackEngine + 8);
        Il2CppRegistry.AddField(_trackClass, "_notesContainer", TrackNotesContainer);
        Il2CppRegistry.AddField(_trackClass, "_notePool", TrackPoolA);
        Il2CppRegistry.AddField(_trackClass, "_skyNotePool", TrackPoolB);
        Il2CppRegistry.AddField(_trackClass, "_engine", TrackEngine);
        Il2CppRegistry.AddField(_trackClass, "_judgementPoint", TrackPoint);
        _pointClass = Il2CppRegistry.DefineClass(Image, Scene, "JudgementPoint", 0x10);
        _onEnable = (nint)(delegate* unmanaged[Cdecl]<nint, void>)&OnEnable;
        Il2CppRegistry.AddMethod(_trackClass, "OnEnable", 0, _onEnable);
        _engineClass = Il2CppRegistry.DefineClass(Image, "ifapp.Game.System", "M3GMusicEngine", EngineChartTime + 8);
        Il2CppRegistry.AddField(_engineClass, "_chartTime", EngineChartTime);
        _poolClass = Il2CppRegistry.DefineClass(Image, Scene, "NotePool", 0x20);
        DefineTrackScene();
        _driverClass = Il2CppRegistry.DefineClass(Image, Scene, "_VD", DriverHeld + 8);
        Il2CppRegistry.AddField(_driverClass, "_heldLanes", DriverHeld);
        _oz = (nint)(delegate* unmanaged[Cdecl]<nint, double, byte, nint, void>)&Oz;
        Il2CppRegistry.AddMethod(_driverClass, "_oz", 2, _oz);
        Il2CppRegistry.AddMethod(_driverClass, "FinishSong", 0, 0, (_, _) => { _finished = true; return 0; });
        _playerClass = Il2CppRegistry.DefineClass(Image, Scene, "LogicalNotePlayer", PlayerNotes + 8);
        Il2CppRegistry.AddField(_playerClass, "_track", PlayerTrack);
        Il2CppRegistry.AddField(_playerClass, "_notes", PlayerNotes);
        _hb = (nint)(delegate* unmanaged[Cdecl]<nint, double, double, double, nint, double, void>)&Hb;
        Il2CppRegistry.AddMethod(_playerClass, "_hb", 5, _hb);
        _nz = (nint)(delegate* unmanaged[Cdecl]<nint, nint, nint, byte, nint, nint, byte>)&Nz;
        Il2CppRegistry.AddMethod(_playerClass, "_nz", 4, _nz);
        Commands["play"] = Play;
        DefineTiming();
    }

    /// <summary>The song's chart of that difficulty as the game opens it: its ActionFile in the song
    /// table (the key) read whole through the asset manager.</summary>
    internal static (byte[] Bytes, string Key) ChartBytes(string song, string difficulty)
    {
        string key = int.TryParse(difficulty, out int d) ? ActionFile(song, d) : null;
        return key == null ? (null, null) : (Assets.ReadAll(key), key);
    }

    private static void Play(string[] words)
    {
        if (words.Length < 3)
        {
            Console.WriteLine("usage: play <song> <difficulty> [press|manual] [pause <ms>]");
            return;
        }
        (byte[] bytes, string key) = ChartBytes(words[1], words[2]);
        if (bytes == null)
        {
            Console.WriteLine($"no chart {words[1]} difficulty {words[2]}");
            return;
        }
        ifapp.Game.Scenes.SceneManager.Enter("GameScene");
        nint chart = ChartDecoder.Open(bytes, key);
        if (chart == 0)
        {
            Console.WriteLine($"the chart {key} could not be read");
            return;
        }
        _pressing = words.Length > 3 && words[3] == "press";
        _manual = words.Length > 3 && words[3] == "manual";
        _finished = false;
        _presses = 0;
        LastPlay = words;
        _pauseAt = PauseOption(words);
        _notes = *(nint*)(chart + ChartDecoder.Item1);
        LevelScreens.Open(words[1], int.Parse(words[2]));
        ShowChart(key, chart);
        ShowDirectives();
        int last = 0;
        for (long i = 0; i < ChartDecoder.Count(_notes); i++)
        {
            nint note = ChartDecoder.Record(_notes, i, ChartDecoder.NoteSize);
            last = Math.Max(last, Math.Max(*(int*)(note + ChartDecoder.Start), *(int*)(note + ChartDecoder.End)));
        }
        BuildTrack(last + WindowMs + 200);
        LevelScreens.ShowHud();
        Array.Clear(Grades);
        var track = new TrackProxy(_track);
        var driver = new DriverProxy(_driver);
        int shown = 0;
        while (!_finished && ChartMs() <= last + WindowMs + 200)
        {
            driver.Qz();
            driver._Oz(ChartMs() / 1000.0);
            ((delegate* unmanaged[Cdecl]<nint, double, double, double, nint, double, void>)DetourTable.Resolve(_hb))(
                _player, ChartMs() / 1000.0, ChartMs() / 1000.0, 1.0, _notes, WindowMs / 1000.0);
            track.Update();
            shown += new Component(*(nint*)(_track + TrackPoint)).gameObject.activeSelf ? 1 : 0;
            TimingFrame();
            Frames(1);
            ShowTrack();
        }
        track.OnDestroy();
        if (_finished)
            Console.WriteLine($"the song ended early at {ChartMs():0} ms");
        if (_manual)
            Console.WriteLine($"the player pressed {_presses} times");
        for (long i = 0; i < ChartDecoder.Count(_notes); i++)
        {
            byte judged = *(byte*)(ChartDecoder.Record(_notes, i, ChartDecoder.NoteSize) + ChartDecoder.Consumed);
            if (judged != 0)
                Grades[judged - 1]++;
        }
        ifapp.Game.Scenes.SceneManager.Enter("ResultsScene");
        Console.WriteLine($"judgement point shown in {shown} frames");
        Console.WriteLine($"results: pure {Grades[0]}, far {Grades[1]}, lost {Grades[2]}");
        Recorded(words[1], int.Parse(words[2]));
        ResultsScene.Show(Grades);
        ResultsJacket.Show();
    }

    private static void ShowChart(string key, nint chart)
    {
        nint events = *(nint*)(chart + ChartDecoder.Item2);
        Console.WriteLine($"chart {key}: {ChartDecoder.Count(_notes)} notes, {ChartDecoder.Count(events)} events, " +
            $"bpm {*(float*)(*(nint*)(chart + ChartDecoder.Item3) + 0x10)}");
        for (long i = 0; i < ChartDecoder.Count(_notes); i++)
        {
            nint n = ChartDecoder.Record(_notes, i, ChartDecoder.NoteSize);
            Console.WriteLine($"  note {*(long*)n}: type {*(int*)(n + ChartDecoder.Type)} at {*(int*)(n + ChartDecoder.Start)}" +
                $"-{*(int*)(n + ChartDecoder.End)} lane {Lane(n)} line {*(long*)(n + ChartDecoder.Line)}");
        }
        for (long i = 0; i < ChartDecoder.Count(events); i++)
        {
            nint e = ChartDecoder.Record(events, i, ChartDecoder.EventSize);
            Console.WriteLine($"  event: type {*(int*)(e + ChartDecoder.EventType)} at {*(int*)(e + ChartDecoder.EventTime)}" +
                $" value {BitConverter.Int64BitsToDouble(*(long*)(e + ChartDecoder.EventValue1))}");
        }
    }

    /// <summary>The effects now current, as the plug-in holds them for the scene.</summary>
    private static void ShowDirectives()
    {
        Type directives = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "CustomSong")
            ?.GetType("CustomSong.SceneDirectives");
        if (directives == null)
            return;
        foreach (string name in new[] { "Current", "CurrentTexts" })
            foreach (object item in (Array)directives.GetField(name, BindingFlags.Static | BindingFlags.NonPublic).GetValue(null))
                Console.WriteLine("  directive: " + string.Join(" ", item.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
                    .Select(f => (f.Name, Value: f.GetValue(item)))
                    .Where(f => f.Value is not (0 or 0f or 0L or 0u or false or null)).Select(f => $"{f.Name}={f.Value}")));
    }

    private static void BuildTrack(int lengthMs)
    {
        _engine = Il2CppRegistry.New(_engineClass);
        _track = Il2CppRegistry.New(_trackClass);
        *(nint*)(_track + TrackPoolA) = Il2CppRegistry.New(_poolClass);
        *(nint*)(_track + TrackPoolB) = Il2CppRegistry.New(_poolClass);
        *(nint*)(_track + TrackEngine) = _engine;
        BuildTrackScene();
        *(double*)(_engine + EngineChartTime) = -0.5;
        _driver = Il2CppRegistry.New(_driverClass);
        _player = Il2CppRegistry.New(_playerClass);
        *(nint*)(_player + PlayerTrack) = _track;
        *(nint*)(_player + PlayerNotes) = _notes;
        GameObject point = new GameObject("JudgementPoint");
        point.SetActive(false);
        *(nint*)(_track + TrackPoint) = point.AddComponent(_pointClass);
        BuildTiming(lengthMs);
        ((delegate* unmanaged[Cdecl]<nint, void>)DetourTable.Resolve(_onEnable))(_track);
    }

    private static double ChartMs() => *(double*)(_engine + EngineChartTime) * 1000.0;

    /// <summary>A note's lane: its side and its start centre in quarters.</summary>
    private static int Lane(nint note) => (*(int*)(note + ChartDecoder.Side) == 4 ? 4 : 0)
        + Math.Clamp((int)MathF.Round(*(float*)(note + ChartDecoder.Fractions + 8) * 4), 0, 3);

    private static bool Judged(nint note) => *(int*)(note + ChartDecoder.Type) == 3 || *(byte*)(note + ChartDecoder.Consumed) != 0;

    /// <summary>The track shows its judgement point while a lane is held.</summary>
    private static void ShowJudgementPoint(nint track) =>
        new Component(*(nint*)(track + TrackPoint)).gameObject.SetActive(*(ulong*)(_driver + DriverHeld) != 0);

    /// <summary>The driver's frame runs the timer.</summary>
    internal static void Timer(nint driver) =>
        ((delegate* unmanaged[Cdecl]<nint, double, byte, nint, void>)DetourTable.Resolve(_oz))(driver, FrameSeconds, 1, 0);

    /// <summary>The lanes held this frame: with `press`, each note's lane within a frame of its time;
    /// with `manual`, for one frame from the note's time and its player's offset (up to 60 ms either
    /// way), save every fifth note.</summary>
    internal static void ReadInput()
    {
        ulong held = 0;
        for (long i = 0; i < ChartDecoder.Count(_notes); i++)
        {
            nint n = ChartDecoder.Record(_notes, i, ChartDecoder.NoteSize);
            double late = ChartMs() - *(int*)(n + ChartDecoder.Start) - (i * 37 % 11 - 5) * 12;
            if (_pressing && Math.Abs(*(int*)(n + ChartDecoder.Start) - ChartMs()) <= FrameSeconds * 1000
                || _manual && i % 5 != 3 && late >= 0 && late < FrameSeconds * 1000)
                held |= 1UL << Lane(n);
        }
        _presses += System.Numerics.BitOperations.PopCount(held & ~_lastHeld);
        _lastHeld = held;
        *(ulong*)(_driver + DriverHeld) = held;
    }

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void OnEnable(nint track) { }

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void Oz(nint driver, double delta, byte inWindow, nint methodInfo) =>
        *(double*)(_engine + EngineChartTime) += delta;

    /// <summary>The note pass: each note still open is judged while its lane is held in the window,
    /// and lost once the window has passed.</summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void Hb(nint player, double chartTime, double trackTime, double unitsPerSecond, nint notes, double window)
    {
        if (notes == RenderLanes)
        {
            Render(chartTime, unitsPerSecond, notes);
            return;
        }
        var judge = (delegate* unmanaged[Cdecl]<nint, nint, nint, byte, nint, nint, byte>)DetourTable.Resolve(_nz);
        for (long i = 0; i < ChartDecoder.Count(notes); i++)
        {
            nint n = ChartDecoder.Record(notes, i, ChartDecoder.NoteSize);
            if (Judged(n))
                continue;
            double late = chartTime * 1000 - *(int*)(n + ChartDecoder.Start);
            int grade;
            if (late > window * 1000)
                *(byte*)(n + ChartDecoder.Consumed) = 3;
            else if (Math.Abs(late) <= window * 1000)
                judge(player, notes, n, (byte)(*(ulong*)(_driver + DriverHeld) >> Lane(n) & 1), (nint)(&grade), 0);
        }
    }

    /// <summary>The judge of one note: a held lane within the window is pure or far (its judgement 1 or 2).</summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static byte Nz(nint player, nint notes, nint note, byte cursorOnNote, nint outGrade, nint methodInfo)
    {
        double off = Math.Abs(ChartMs() - *(int*)(note + ChartDecoder.Start));
        if (cursorOnNote == 0 || off > WindowMs)
            return 0;
        *(int*)outGrade = off <= PureMs ? 0 : 1;
        *(byte*)(note + ChartDecoder.Consumed) = (byte)(*(int*)outGrade + 1);
        return 1;
    }
}
