// The play scene's timing side (ifapp.Game.Scenes.Game): each note record's movement fields (Arrive
// at 0x78, Leave at 0x7C: the times its head and tail reach the judgement line as the note pass moves
// it; the track starts them at the note's own times), the Track's render table (_renderLanes at 1200:
// an array of lanes, each an array of the lane's notes) that the render pass of LogicalNotePlayer._hb
// receives (the judge pass receives the notes themselves), the background slot (_background at 1208:
// a MeshRenderer wearing the stage's material), the song's audio controller, started when the chart
// clock reaches 0, and `pause <ms>` in play: the player pauses there for half a second and the game
// resumes RewindMs earlier. Every SampleMs of chart time it prints each note's distance from the
// judgement line (y, in ms at unit speed), the film's state and time against the chart clock, and
// what the background wears.
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.Runtime;
using UnityEngine;
using UnityEngine.Video;

namespace StandInGame;

internal static unsafe partial class Game
{
    private const int TrackRenderLanes = 1200, TrackBackground = 1208;
    private const int NoteArrive = 0x78, NoteLeave = 0x7C;
    private const int SampleMs = 500, PauseFrames = 30;

    private static _J._zf _song;
    private static bool _songStarted;
    private static int _pauseAt = -1;
    private static long _lastSample;

    private static void DefineTiming()
    {
        Il2CppRegistry.AddField(_trackClass, "_renderLanes", TrackRenderLanes);
        Il2CppRegistry.AddField(_trackClass, "_background", TrackBackground);
        VideoPlayer.Define();
        DefineAudio();
    }

    private static nint RenderLanes => _track == 0 ? 0 : *(nint*)(_track + TrackRenderLanes);

    /// <summary>`pause <ms>` among play's words, or -1.</summary>
    private static int PauseOption(string[] words)
    {
        int at = Array.IndexOf(words, "pause");
        return at > 0 && at + 1 < words.Length && int.TryParse(words[at + 1], out int ms) ? ms : -1;
    }

    /// <summary>The track's notes by lane, the stage's background and the song, paused at 0.</summary>
    private static void BuildTiming(int lengthMs)
    {
        var lanes = new SortedDictionary<int, List<nint>>();
        for (long i = 0; i < ChartDecoder.Count(_notes); i++)
        {
            nint n = ChartDecoder.Record(_notes, i, ChartDecoder.NoteSize);
            *(int*)(n + NoteArrive) = *(int*)(n + ChartDecoder.Start);
            *(int*)(n + NoteLeave) = *(int*)(n + ChartDecoder.End);
            if (!lanes.TryGetValue(Lane(n), out List<nint> lane))
                lanes[Lane(n)] = lane = new List<nint>();
            lane.Add(n);
        }
        nint table = Mem.Array(lanes.Count, 8);
        int at = 0;
        foreach (List<nint> notes in lanes.Values)
        {
            nint lane = Mem.Array(notes.Count, 8);
            for (int i = 0; i < notes.Count; i++)
                Mem.SetElement(lane, i, notes[i]);
            Mem.SetElement(table, at++, lane);
        }
        *(nint*)(_track + TrackRenderLanes) = table;
        var stage = new Material("Stage");
        void* still = (void*)new Texture2D(TextureWidth, TextureHeight).Pointer;
        nint raised = 0;
        IL2CPP.il2cpp_runtime_invoke(IL2CPP.il2cpp_class_get_method_from_name(
            IL2CPP.il2cpp_object_get_class(stage.Pointer), "set_mainTexture", 1), stage.Pointer, &still, ref raised);
        MeshRenderer background = new GameObject("Background").AddComponent<MeshRenderer>();
        background.sharedMaterial = stage;
        *(nint*)(_track + TrackBackground) = background.Pointer;
        _song = _J._zf._RFA(0, 0, 0, 1f, 1f, (uint)lengthMs, false);
        _songStarted = false;
        _lastSample = long.MinValue;
    }

    private const int TextureWidth = 1920, TextureHeight = 1080;

    /// <summary>A frame's timing: the render pass, the song's start, the player's pause, the clocks.</summary>
    private static void TimingFrame()
    {
        ((delegate* unmanaged[Cdecl]<nint, double, double, double, nint, double, void>)DetourTable.Resolve(_hb))(
            _player, ChartMs() / 1000.0, ChartMs() / 1000.0, 1.0, RenderLanes, WindowMs / 1000.0);
        if (!_songStarted && ChartMs() >= 0)
        {
            _songStarted = true;
            _song._RHC();
        }
        if (_pauseAt >= 0 && ChartMs() >= _pauseAt)
        {
            _pauseAt = -1;
            Console.WriteLine($"  paused at {ChartMs():0} ms");
            _song._RGC();
            Frames(PauseFrames);
            ShowFilm();
            *(double*)(_engine + EngineChartTime) -= RewindMs / 1000.0;
            Console.WriteLine($"  resumed at {ChartMs():0} ms");
            _song._RHC();
        }
        AdvanceChannels(FrameSeconds * 1000);
        VideoPlayer.Advance(FrameSeconds);
        long sample = (long)Math.Floor(ChartMs() / SampleMs);
        if (sample != _lastSample && ChartMs() >= 0)
        {
            _lastSample = sample;
            ShowFilm();
        }
    }

    /// <summary>The render pass: at a sample frame each note's distance from the line.</summary>
    private static void Render(double chartTime, double unitsPerSecond, nint lanes)
    {
        double now = chartTime * 1000;
        if ((long)Math.Floor(now / SampleMs) == _lastSample || now < 0)
            return;
        var shown = new List<string>();
        for (int l = 0; l < Mem.Length(lanes); l++)
            for (int i = 0; i < Mem.Length(Mem.Element(lanes, l)); i++)
            {
                nint n = Mem.Element(Mem.Element(lanes, l), i);
                if (*(int*)(n + NoteArrive) >= now)
                    shown.Add($"note {*(long*)n} y {(*(int*)(n + NoteArrive) - now) * unitsPerSecond:0}");
            }
        Console.WriteLine($"  at {now:0} ms: " + (shown.Count == 0 ? "no notes" : string.Join(", ", shown)));
    }

    private static void ShowFilm()
    {
        foreach (VideoPlayer.State film in VideoPlayer.Players.Values)
            Console.WriteLine($"  film: {(film.Playing ? "playing" : film.Prepared ? "paused" : "loading")} at {film.Time:0.00} s" +
                $" of {film.Length:0.00} s, chart {ChartMs() / 1000:0.00} s");
        Material worn = new MeshRenderer(*(nint*)(_track + TrackBackground)).sharedMaterial;
        Texture2D texture = worn == null ? null : Texture2D.MainTextureOf(worn);
        nint pointer = texture?.Pointer ?? 0;
        Console.WriteLine($"  background: {IL2CPP.il2cpp_class_get_name_(IL2CPP.il2cpp_object_get_class(pointer)) ?? "none"}" +
            (pointer == 0 ? "" : $" {texture.width}x{texture.height}"));
    }
}
