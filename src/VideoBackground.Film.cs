using Il2CppInterop.Runtime;
using UnityEngine;

namespace CustomSong;

static unsafe partial class VideoBackground
{
    // A boxed value's payload follows the object header.
    const int Boxed = 0x10;

    static string _chosen;
    static bool _chosenOwn;
    static IntPtr _track;

    /// <summary>Whether the material is the film's.</summary>
    internal static bool Owns(IntPtr material) => material != IntPtr.Zero && material == _material;

    /// <summary>The film's position in seconds, negative when unknown.</summary>
    static double Time() => Call("get_time", 0, _player, out _) && LastResult != IntPtr.Zero
        ? *(double*)(LastResult + Boxed) : -1;

    static bool Flag(string getter) => Call(getter, 0, _player, out _) && LastResult != IntPtr.Zero
        && *(byte*)(LastResult + Boxed) != 0;

    /// <summary>The film's length in seconds.</summary>
    static double Length()
    {
        // Kept once the player reports one; a player not yet prepared reports none.
        if (_length <= 0 && Call("get_length", 0, _player, out _) && LastResult != IntPtr.Zero)
            _length = *(double*)(LastResult + Boxed) > 0 ? *(double*)(LastResult + Boxed) : -1;
        return _length;
    }

    /// <summary>The chart clock in seconds, NaN when it cannot be read.</summary>
    static double ChartClock()
    {
        if (!Memory.LooksLikeObject(_track))
            return double.NaN;
        if (_engineField < 0 || _trackClass != IL2CPP.il2cpp_object_get_class(_track)) {
            _trackClass = IL2CPP.il2cpp_object_get_class(_track);
            _engineField = Offset(_trackClass, "_engine");
        }
        var engine = _engineField < 0 ? IntPtr.Zero : Memory.Ptr(_track + _engineField);
        if (_clockField < 0 && Memory.LooksLikeObject(engine))
            _clockField = Offset(IL2CPP.il2cpp_object_get_class(engine), "_chartTime");
        if (_clockField < 0 || !Memory.LooksLikeObject(engine)) {
            if (!_clockMissing)
                ModLog.WarnRelease(PlaceFailed);
            _clockMissing = true;
            return double.NaN;
        }
        return *(double*)(engine + _clockField);
    }

    static int Offset(IntPtr klass, string name)
    {
        var field = IL2CPP.il2cpp_class_get_field_from_name(klass, name);
        return field == IntPtr.Zero ? -1 : (int)IL2CPP.il2cpp_field_get_offset(field);
    }

    /// <summary>The film the opened chart's slot wears (its own, or the primary slot's), or none.</summary>
    internal static void Choose(string film, bool own)
    {
        _chosen = film;
        _chosenOwn = own;
    }

    /// <summary>
    /// A track is set up: the chosen film is loaded and its slot, the track's background renderer,
    /// wears it; without a film the last one stops and the chart's still, if it has one, is worn.
    /// </summary>
    internal static void Load(IntPtr track)
    {
        try {
            _track = track;
            var slot = new Renderer(Memory.Ptr(track + Offset(IL2CPP.il2cpp_object_get_class(track), "_background")));
            if (_chosen == null) {
                // Without a film the slot wears the chart's still, if it has one.
                Stop();
                BackgroundCatalog.WearStill(slot);
                return;
            }
            var gameMaterial = slot.sharedMaterial?.Pointer ?? IntPtr.Zero;
            string reason = null;
            if (_chosen == _playing && Memory.LooksLikeObject(_player))
                Restart();
            else if (!Open(_chosen, gameMaterial, out reason)) {
                _unavailable = true;
                ModLog.Error(StartFailed + ": " + reason);
                return;
            }
            // A slot without art of its own wears the primary slot's film on its own frame.
            var worn = _chosenOwn ? _material : BackgroundClone.Build(gameMaterial, _material, out reason);
            if (worn == IntPtr.Zero) {
                ModLog.Error(StartFailed + ": " + reason);
                return;
            }
            slot.sharedMaterial = new Material(worn);
        } catch (Exception e) {
            ModLog.Error(StartFailed + ": " + ModLog.Describe(e));
        }
    }

    /// <summary>The player (made once, kept across films) prepares the file into its texture.</summary>
    static bool Open(string path, IntPtr gameMaterial, out string reason)
    {
        _unavailable = false;
        if (!Memory.LooksLikeObject(_player)) {
            var player = Require(VideoAssembly, VideoNamespace, "VideoPlayer", out reason);
            var renderTexture = Require(CoreAssembly, CoreNamespace, "RenderTexture", out reason);
            if (player == IntPtr.Zero || renderTexture == IntPtr.Zero) {
                reason = "UnityEngine.Video.VideoPlayer or RenderTexture could not be found";
                return false;
            }
            int width = TextureWidth, height = TextureHeight, depth = 0;
            _texture = IL2CPP.il2cpp_object_new(renderTexture);
            NativeArray.Invoke(_texture, ".ctor", out reason, (IntPtr)(&width), (IntPtr)(&height), (IntPtr)(&depth));
            if (reason != null)
                return false;
            var holder = new GameObject("CustomSong film");
            _object = holder.Pointer;
            _player = holder.AddComponent(player);
        }
        if (!Set("set_url", 1, FileUrl(path), out reason) || !Set("set_targetTexture", 1, _texture, out reason)
            || !Call("Prepare", 0, _player, out reason)) {
            reason ??= "the video player refused " + path;
            return false;
        }
        _material = JacketFactory.CloneFrom(gameMaterial, out reason);
        if (_material == IntPtr.Zero)
            return false;
        _playing = path;
        _length = -1;
        _armed = true;
        _running = _held = _ended = false;
        _lastClock = double.NaN;
        return true;
    }

    /// <summary>The film holds with the music and returns with it, and stops with the track.</summary>
    internal static void Install()
    {
        HarmonyHooks.Patch(HarmonyHooks.Target("_zf", "_RGC", "_J"),
            HarmonyHooks.Handler(typeof(VideoBackground), nameof(MusicPaused)), null);
        HarmonyHooks.Patch(HarmonyHooks.Target("_zf", "_RHC", "_J"),
            null, HarmonyHooks.Handler(typeof(VideoBackground), nameof(MusicReturned)));
        HarmonyHooks.Patch(HarmonyHooks.Target("Track", "OnDestroy", "ifapp.Game.Scenes.Game"),
            null, HarmonyHooks.Handler(typeof(VideoBackground), nameof(TrackDestroyed)));
    }

    static void MusicPaused()
    {
        try { Hold(ChartClock()); }
        catch (Exception e) { ModLog.Error("the background video could not hold: " + ModLog.Describe(e)); }
    }

    static void MusicReturned()
    {
        try { Resume(true); }
        catch (Exception e) { ModLog.Error("the background video could not resume: " + ModLog.Describe(e)); }
    }

    static void TrackDestroyed()
    {
        try { Stop(); }
        catch (Exception e) { ModLog.Error("the background video could not stop: " + ModLog.Describe(e)); }
    }
}
