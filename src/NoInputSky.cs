using System.Text.Json;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace CustomSong;

/// <summary>
/// Draws the NoInput sky lanes from the startup data itself.
/// </summary>
internal static partial class NoInputSky
{
    // ifapp.Game.Structure.Note, blittable, 128 bytes.
    private const int NoteSize = 128;
    /// <summary>
    /// Byte offsets of the fields read from one 128-byte note record.
    /// </summary>
    private const int NoteId = 0x00;
    private const int NoteGroup = 0x08;
    private const int NoteSide = 0x10;
    private const int NoteType = 0x14;
    private const int NoteStart = 0x18;
    private const int NoteEnd = 0x1C;
    private const int NoteStartCenter = 0x20;
    private const int NoteEndCenter = 0x2C;
    private const int NoteStartWidth = 0x38;
    private const int NoteEndWidth = 0x44;
    private const int NoteLead = 0x50;
    private const int NoteConsumed = 0x70;
    private const int NoteFlags = 0x74;

    private const int SideSky = 4;
    private const int TypeSkyArea = 5;
    /// <summary>
    /// Bits tested in the word at NoteFlags.
    /// </summary>
    private const int FlagFirst = 0x2000;
    private const int FlagLast = 0x4000;

    private const int AreaMeshRenderer = 48;    // _meshRenderer
    private const int AreaColorDetails = 56;    // _colorDetails

    // Track.
    private const int TrackNotesContainer = 496;    // _notesContainer, the per-instance pool root
    private const int TrackHomePosition = 792;
    private const int TrackRestPosition = 908;
    private const int TrackWidth = 1144;            // the per-chart track width
    private const int TrackNoteWidthScale = 1148;  // the per-chart note-width scale
    private const int TrackBaseSpeed = 1192;       // the chart's base note speed
    private const int TrackDepthFactor = 1216;     // the distance between the two end lines
    private const int TrackEngine = 2096;          // M3GMusicEngine
    private const int EngineChartTime = 208;

    // Before the native lead-in elapses the scene's clock still belongs to the handover from
    // the previous scene, so note timing divided by it is not this song's.
    private const double NativeQuickLeadMs = 2000.0;

    private const string SceneNamespace = "ifapp.Game.Scenes.Game";
    private const string GameImage = "Game.dll";

    private static nint _kzMethod;
    private static bool _askedKz;
    /// <summary>
    /// Once set by Disable, the warning is never repeated.
    /// </summary>
    private static bool _unavailable;

    private static int _trackWidth;
    private static int _noteWidthScale;
    private static int _baseSpeed;
    private static int _depthFactor;
    private static int _notesContainer;
    private static int _restPosition;
    private static int _homePosition;
    private static int _prefab;
    private static int _prefabShadow;
    private static int _prefabSide;
    private static nint _trackClass;
    private static bool _fieldsAsked;

    private static nint _getComponent;
    private static nint _componentType;
    private static nint _filterType;
    private static nint _rendererType;
    private static nint _filterClass;
    private static nint _rendererClass;
    private static nint _areaClass;

    /// <summary>
    /// One record per note id, each holding the spawned band and shadow objects.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<long, Entry> _entries = new();
    private static SceneDirectives.SkyVisual[] _source = System.Array.Empty<SceneDirectives.SkyVisual>();

    private static int _failures;
    private static int _built;
    private static int _markers;

    // The AreaDetails offsets, resolved once per process.
    private static int _areaMeshRenderer = AreaMeshRenderer;
    private static int _areaColor = AreaColorDetails;
    /// <summary>
    /// -1 means the offset has not been resolved by name yet.
    /// </summary>
    private static int _areaMeshFilter = -1;
    private static int _trackColor = -1;

    private struct Vec2 { internal float X, Y; }

    private sealed class Entry
    {
        // The band is the note's main surface; the shadow is the ground one.
        internal nint Band, Shadow;
        internal nint BandTransform, ShadowTransform;
        internal nint BandArea, ShadowArea;
        internal bool Shown;
    }

    /// <summary>
    /// -1 means nothing is retired. Retire stamps it with SceneDirectives.Generation after Forget
    /// has cleared it.
    /// </summary>
    private static int _retiredGeneration = -1;

    /// <summary>
    /// Hides every guide, glow and effect child of a spawned marker.
    /// </summary>
    private static void StripGlow(nint gameObjectPointer)
    {
        try
        {
            // Passing true includes inactive children. The root's own Transform is also returned,
            // so a root whose name matches is hidden as well.
            foreach (Transform child in new GameObject(gameObjectPointer).GetComponentsInChildren<Transform>(true))
            {
                if (child == null) continue;
                string name = child.name ?? "";
                if (name.Length == 0) continue;

                // The match is case-insensitive and on substrings, so any name containing "Glow",
                // "GUIDE" and so on is hidden.
                string lower = name.ToLowerInvariant();
                if (lower.Contains("guide") || lower.Contains("glow") || lower.Contains("effect"))
                {
                    GameObject target = child.gameObject;
                    if (target != null) target.SetActive(false);
                }
            }
            // Counts only markers stripped without an exception. Failures go to the separate
            // failure count.
            _markers++;
        }
        catch (Exception e)
        {
            NoteFailure("marker glow", e);
        }
    }

    private static nint Spawn(nint prefab, Transform parent, string name)
    {
        // Returns zero when Instantiate yields nothing. The clone copies the prefab's active
        // state, so an inactive prefab gives an inactive copy.
        GameObject copy = UnityEngine.Object.Instantiate(new GameObject(prefab), parent);
        if (copy == null) return nint.Zero;

        copy.name = name;
        if (!copy.activeSelf) copy.SetActive(true);
        return copy.Pointer;
    }

    // Forgets every record while keeping the FieldInfo pointers, which stay valid.
    internal static void Forget()
    {
        // Drops the records only. The objects they point at stay in the scene unless Retire
        // destroyed them first.
        _entries.Clear();
        _source = System.Array.Empty<SceneDirectives.SkyVisual>();
        _failures = 0;
        _built = 0;
        _retiredGeneration = -1;
    }

    /// <summary>
    /// Destroys every cube the current scene holds, however the record was taken.
    /// </summary>
    internal static void Retire()
    {
        DestroyAll();
        Forget();
        // Must follow Forget, which resets the generation to -1.
        _retiredGeneration = SceneDirectives.Generation;
    }

    private static void DestroyAll()
    {
        foreach (KeyValuePair<long, Entry> kv in _entries)
        {
            Destroy(kv.Value);
        }
        _entries.Clear();
    }

    private static void Disable(string why)
    {
        if (_unavailable)
        {
            return;
        }
        _unavailable = true;
        ModLog.WarnRelease("noinput sky areas will not be drawn: " + why);
    }

    // ---- Reading what the game tracked -------------------------------------------------

    private static int Field(nint klass, string name, int fallback)
    {
        if (klass == nint.Zero) return fallback;
        nint f = IL2CPP.il2cpp_class_get_field_from_name(klass, name);
        if (f == nint.Zero) return fallback;

        // For a value type the reported offset counts the 16-byte object header of the boxed form.
        // Subtracting 0x10 gives the offset inside the bare struct, so 0x18 becomes 0x08.
        int off = (int)IL2CPP.il2cpp_field_get_offset(f);
        if (IL2CPP.il2cpp_class_is_valuetype(klass)) off -= 0x10;
        return off;
    }

    // ---- Lifetime and the handover ------------------------------------------------------

    private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

    private static void NoteFailure(string where, Exception e)
    {
        // Counted, not logged.
        _failures++;
    }
}
