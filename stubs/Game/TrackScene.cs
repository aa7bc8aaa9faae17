// The play scene's track as the player sees it (ifapp.Game.Scenes.Game.Track): its master scene
// (_masterScene 0xD8, a Transform whose children are the lane and sky input renderers and the sky
// cursor 0x170, ghost cursor 0x1A0 and cursor extras 0x1A8), the renderers it makes at run time
// (_runtimeRenderers 0x248, a Renderer[]), its notes container (0x1F0, a Transform) and the sky area
// prefab (_skyAreaPrefab, a GameObject with a glow child) with the track width (1144), base speed
// (1192) and depth (1216). Its two note pools (712 ground, 720 sky) keep the note visuals
// (QuadMeshRenderer: _meshRenderer 0x30, _colorDetails 0x38 whose colours lie 16 bytes apart from
// 0x18, _noteId 0x50) in an active and a spare Dictionary<long, QuadMeshRenderer>: a note's visual
// is active from a second before its time until it is judged or passed. Every 250 ms of chart time
// it prints the track's alpha, position and rotation, the notes hidden or drawn in other colours,
// the noinput surfaces and the captions on screen.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppInterop.Runtime.Runtime;
using UnityEngine;

namespace StandInGame;

internal static unsafe partial class Game
{
    private const int TrackMasterScene = 0xD8, TrackSkyCursor = 0x170, TrackSkyGhostCursor = 0x1A0,
        TrackCursorExtras = 0x1A8, TrackSkyAreaPrefab = 0x1B0, TrackRuntimeRenderers = 0x248;
    private const int TrackWidth = 1144, TrackBaseSpeed = 1192, TrackDepth = 1216;
    private const int PoolActive = 0x10, PoolSpare = 0x18, DictionaryEntries = 0x18;
    private const int EntryHash = 0, EntryKey = 8, EntryValue = 0x10, EntrySize = 0x18;
    private const int VisualRenderer = 0x30, VisualColors = 0x38, VisualNoteId = 0x50, ColorsMain = 0x18;
    private const int ApproachMs = 1000, StepMs = 250;

    private static nint _visualClass, _colorsClass, _dictionaryClass, _entriesClass;
    private static readonly Color White = new Color(1f, 1f, 1f, 1f);
    private static readonly HashSet<int> _shown = new();
    private static readonly Dictionary<nint, Stack<int>> _spares = new();
    private static nint _lane;
    private static int _step;

    private static void DefineTrackScene()
    {
        foreach ((string name, int offset) in new[] { ("_masterScene", TrackMasterScene), ("_skyCursor", TrackSkyCursor),
            ("_skyGhostCursor", TrackSkyGhostCursor), ("_cursorExtras", TrackCursorExtras), ("_skyAreaPrefab", TrackSkyAreaPrefab),
            ("_runtimeRenderers", TrackRuntimeRenderers), ("_trackWidth", TrackWidth), ("_baseSpeed", TrackBaseSpeed),
            ("_depthFactor", TrackDepth) })
            Il2CppRegistry.AddField(_trackClass, name, offset);
        Il2CppRegistry.AddField(_poolClass, "_active", PoolActive);
        Il2CppRegistry.AddField(_poolClass, "_spare", PoolSpare);
        _visualClass = Il2CppRegistry.DefineClass(Image, Scene, "QuadMeshRenderer", VisualNoteId + 8);
        Il2CppRegistry.AddField(_visualClass, "_meshRenderer", VisualRenderer);
        Il2CppRegistry.AddField(_visualClass, "_colorDetails", VisualColors);
        Il2CppRegistry.AddField(_visualClass, "_noteId", VisualNoteId);
        _colorsClass = Il2CppRegistry.DefineClass(Image, Scene, "ColorDetails", ColorsMain + 7 * 16);
        Il2CppRegistry.Image corlib = Il2CppRegistry.DefineImage("mscorlib.dll");
        const string generic = "System.Collections.Generic";
        _dictionaryClass = Il2CppRegistry.DefineClass(corlib, generic, "Dictionary`2", DictionaryEntries + 8);
        Il2CppRegistry.AddField(_dictionaryClass, "_entries", DictionaryEntries);
        nint entry = Il2CppRegistry.DefineClass(corlib, generic, "Entry", 0x10 + EntrySize, valueType: true);
        Il2CppRegistry.AddField(entry, "hashCode", 0x10 + EntryHash);
        Il2CppRegistry.AddField(entry, "key", 0x10 + EntryKey);
        Il2CppRegistry.AddField(entry, "value", 0x10 + EntryValue);
        _entriesClass = Il2CppRegistry.DefineClass(corlib, generic, "Entry[]", 0);
        Il2CppRegistry.ClassOf(_entriesClass).Element = entry;
        Il2CppRegistry.ClassOf(_entriesClass).ElementSize = EntrySize;
    }

    /// <summary>The track's scene objects and pools, before it is enabled.</summary>
    private static void BuildTrackScene()
    {
        var master = new GameObject("MasterScene");
        _lane = Renderer("Lane", master.transform, ("_BaseColor", new Color(0.2f, 0.4f, 1f, 1f)), ("_Color", new Color(1f, 1f, 1f, 0.8f)));
        Renderer("SkyInput", master.transform, ("_EmissionColor", new Color(0.5f, 0.8f, 1f, 1f)));
        *(nint*)(_track + TrackMasterScene) = master.transform.Pointer;
        *(nint*)(_track + TrackSkyCursor) = CursorOf("SkyCursor", master.transform);
        *(nint*)(_track + TrackSkyGhostCursor) = CursorOf("SkyGhostCursor", master.transform);
        *(nint*)(_track + TrackCursorExtras) = CursorOf("CursorExtras", master.transform);
        nint runtime = Il2CppArrayBase.New(Il2CppRegistry.DefineClass(Image, "UnityEngine", "Renderer[]", 0), 1);
        *(nint*)(runtime + Il2CppArrayBase.Elements) = Renderer("Divider", null, ("_Color", new Color(1f, 1f, 1f, 1f)));
        *(nint*)(_track + TrackRuntimeRenderers) = runtime;
        *(nint*)(_track + TrackNotesContainer) = new GameObject("NotesContainer").transform.Pointer;
        GameObject prefab = new MeshRenderer(Renderer("SkyArea", null, ("_Color", new Color(0.6f, 0.8f, 1f, 0.5f)))).gameObject;
        prefab.SetActive(false);
        Renderer("Glow", prefab.transform, ("_Color", new Color(1f, 1f, 1f, 1f)));
        *(nint*)(_track + TrackSkyAreaPrefab) = prefab.Pointer;
        *(float*)(_track + TrackWidth) = 8f;
        *(float*)(_track + TrackBaseSpeed) = 10f;
        *(float*)(_track + TrackDepth) = 10f;
        int capacity = (int)ChartDecoder.Count(_notes);
        foreach (int pool in new[] { TrackPoolA, TrackPoolB })
            foreach (int dictionary in new[] { PoolActive, PoolSpare })
            {
                nint d = Il2CppRegistry.New(_dictionaryClass);
                *(nint*)(d + DictionaryEntries) = Il2CppArrayBase.New(_entriesClass, capacity, EntrySize);
                *(nint*)(*(nint*)(_track + pool) + dictionary) = d;
            }
        _step = int.MinValue;
        _shown.Clear();
        _spares.Clear();
    }

    /// <summary>A GameObject with a MeshRenderer drawing a material of these colours; the renderer.</summary>
    private static nint Renderer(string name, Transform parent, params (string Property, Color Value)[] colors)
    {
        var go = new GameObject(name);
        if (parent != null)
            go.transform.parent = parent;
        var material = new Material(name);
        foreach ((string property, Color value) in colors)
            material.SetColor(property, value);
        MeshRenderer renderer = go.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        return renderer.Pointer;
    }

    private static nint CursorOf(string name, Transform master) =>
        new MeshRenderer(Renderer(name, master, ("_Color", new Color(1f, 1f, 1f, 1f)))).transform.Pointer;

    /// <summary>The track's frame: a note's visual comes out of the pool a second before its time and goes
    /// back once the note is judged or passed. Note i's visual sits in entry i of the active dictionary,
    /// and in entry i of the spare one once it went back.</summary>
    internal static void TrackUpdate(nint track)
    {
        ShowJudgementPoint(track);
        for (int i = 0; i < ChartDecoder.Count(_notes); i++)
        {
            nint n = ChartDecoder.Record(_notes, i, ChartDecoder.NoteSize);
            nint pool = *(nint*)(track + (*(int*)(n + ChartDecoder.Side) == 4 ? TrackPoolB : TrackPoolA));
            bool due = !Judged(n) && ChartMs() >= *(int*)(n + ChartDecoder.Start) - ApproachMs
                && ChartMs() <= *(int*)(n + ChartDecoder.End) + WindowMs;
            if (due == _shown.Contains(i))
                continue;
            if (due)
            {
                _shown.Add(i);
                Put(*(nint*)(pool + PoolActive), i, *(long*)n, Spawn(pool, *(long*)n));
                continue;
            }
            _shown.Remove(i);
            nint visual = Put(*(nint*)(pool + PoolActive), i, 0, 0);
            new MeshRenderer(*(nint*)(visual + VisualRenderer)).gameObject.SetActive(false);
            Put(*(nint*)(pool + PoolSpare), i, *(long*)n, visual);
            Spares(pool).Push(i);
        }
    }

    private static Stack<int> Spares(nint pool) =>
        _spares.TryGetValue(pool, out Stack<int> slots) ? slots : _spares[pool] = new Stack<int>();

    /// <summary>A spare visual (or a new one) set up for the note: the pool's colours, drawn.</summary>
    private static nint Spawn(nint pool, long id)
    {
        nint visual = Spares(pool).TryPop(out int slot) ? Put(*(nint*)(pool + PoolSpare), slot, 0, 0) : 0;
        if (visual == 0)
        {
            var go = new GameObject("Note");
            go.transform.parent = new Transform(*(nint*)(_track + TrackNotesContainer));
            visual = go.AddComponent(_visualClass);
            *(nint*)(visual + VisualRenderer) = Renderer("NoteMesh", go.transform);
        }
        nint colors = Il2CppRegistry.New(_colorsClass);
        for (int c = 0; c < 7; c++)
            *(Color*)(colors + ColorsMain + 16 * c) = White;
        *(nint*)(visual + VisualColors) = colors;
        *(long*)(visual + VisualNoteId) = id;
        var renderer = new MeshRenderer(*(nint*)(visual + VisualRenderer));
        renderer.enabled = true;
        renderer.gameObject.SetActive(true);
        return visual;
    }

    /// <summary>Entry i of the dictionary takes the key and value (none for a zero value); the value it held.</summary>
    private static nint Put(nint dictionary, int i, long key, nint value)
    {
        nint e = ChartDecoder.Record(*(nint*)(dictionary + DictionaryEntries), i, EntrySize);
        nint held = *(nint*)(e + EntryValue);
        *(int*)(e + EntryHash) = value == 0 ? -1 : (int)(key & 0x7FFFFFFF);
        *(long*)(e + EntryKey) = key;
        *(nint*)(e + EntryValue) = value;
        return held;
    }

    /// <summary>What is on screen, at each step of chart time.</summary>
    private static void ShowTrack()
    {
        int step = (int)Math.Floor(ChartMs() / StepMs);
        if (step == _step)
            return;
        _step = step;
        int at = step * StepMs;
        var block = new MaterialPropertyBlock();
        var lane = new MeshRenderer(_lane);
        lane.GetPropertyBlock(block);
        float alpha = (block.HasColor("_BaseColor") ? block.GetColor("_BaseColor") : lane.sharedMaterial.GetColor("_BaseColor")).a;
        Transform master = new Transform(*(nint*)(_track + TrackMasterScene));
        Console.WriteLine($"  at {at}: track alpha {alpha:F2}, position {master.position}, rotation {master.rotation}");
        List<string> notes = new();
        foreach (int pool in new[] { TrackPoolA, TrackPoolB })
        {
            nint entries = *(nint*)(*(nint*)(*(nint*)(_track + pool) + PoolActive) + DictionaryEntries);
            for (long i = 0; i < ChartDecoder.Count(entries); i++)
            {
                nint visual = *(nint*)(ChartDecoder.Record(entries, i, EntrySize) + EntryValue);
                if (visual == 0)
                    continue;
                Color color = *(Color*)(*(nint*)(visual + VisualColors) + ColorsMain);
                if (!new MeshRenderer(*(nint*)(visual + VisualRenderer)).enabled)
                    notes.Add($"{*(long*)(visual + VisualNoteId)} hidden");
                else if (!color.Equals(White))
                    notes.Add($"{*(long*)(visual + VisualNoteId)} {color}");
            }
        }
        if (notes.Count > 0)
            Console.WriteLine($"  at {at}: notes " + string.Join(", ", notes));
        Transform container = new Transform(*(nint*)(_track + TrackNotesContainer));
        List<string> surfaces = new();
        for (int i = 0; i < container.childCount; i++)
        {
            Transform child = container.GetChild(i);
            if (child.name.StartsWith("noinput") && child.gameObject.activeSelf)
                surfaces.Add($"{child.name} at {child.localPosition}");
        }
        if (surfaces.Count > 0)
            Console.WriteLine($"  at {at}: noinput " + string.Join(", ", surfaces));
        string captions = string.Join(", ", GUI.Drawn.Where(d => d.Kind == "label").GroupBy(d => d.Text)
            .Select(g => $"\"{g.Key}\" alpha {g.Last().Color.a:F2}"));
        if (captions.Length > 0)
            Console.WriteLine($"  at {at}: captions {captions}");
    }
}
