/*
 * Drives a Unity VideoPlayer through raw Il2Cpp invocation so that a background film, shown as a
 * material's main texture, keeps pace with the chart clock. Restart parks the player at zero and
 * arms it. After that, Follow, called every frame, starts the film once the clock reaches zero,
 * corrects moderate drift, and finishes a freeze hold after the chart rewinds and catches up.
 * Hold, Resume and Stop change the same static flags, and every player call looks up the method by
 * name on the object's class, treating a raised exception as failure.
 */
using System;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Runtime;
using UnityEngine;

namespace CustomSong;

/// <summary>
/// A background film wearing the current slot's material, driven through Il2Cpp.
/// </summary>
static partial class VideoBackground
{
    const int TextureWidth = 1920;
    const int TextureHeight = 1080;

    // UnityEngine.Video.VideoPlayer lives in UnityEngine.VideoModule, not the core assembly.
    const string CoreAssembly = "UnityEngine.CoreModule.dll";
    const string VideoAssembly = "UnityEngine.VideoModule.dll";
    const string CoreNamespace = "UnityEngine";
    const string VideoNamespace = "UnityEngine.Video";

    static IntPtr _object;
    static IntPtr _player;
    static IntPtr _texture;
    static IntPtr _material;
    /// <summary>
    /// Null means no film is chosen; Follow and Restart then do nothing.
    /// </summary>
    static string _playing;
    /// <summary>
    /// Follow does nothing past the pre-start parking check unless armed; Restart sets it, while
    /// Stop and a failed Start clear it.
    /// </summary>
    static bool _armed;
    static bool _running;
    static bool _held; // a pause ordered by a freeze trigger, which only Resume clears
    static bool _ended; // the film played through rather than being stopped
    /// <summary>
    /// Set once the chart clock falls more than ClockSlack below the clock recorded at the hold.
    /// </summary>
    static bool _rewound;
    static IntPtr _trackClass;
    static bool _clockMissing;

    static IntPtr _objectHandle;
    static IntPtr _playerHandle;
    static IntPtr _textureHandle;
    static IntPtr _materialHandle;

    /// <summary>
    /// Makes State report "fail" ahead of every other condition.
    /// </summary>
    static bool _unavailable;

    /// <summary>
    /// Drift within plus or minus 0.30 s is left alone, and the same margin decides when a held
    /// chart counts as rewound.
    /// </summary>
    const double ClockSlack = 0.30;

    const double Chase = 6.0;
    /// <summary>
    /// The minimum gap between set_time attempts, whether they succeed or fail.
    /// </summary>
    const long PlaceCooldownMs = 250;

    const string PlaceFailed = "the background video could not be placed on the chart clock; it will run out of step with the chart";
    /// <summary>
    /// Only the first failed placement is logged; after that this flag silences the warning.
    /// </summary>
    static bool _placeWarned;
    const string StartFailed = "the background video could not be started with the song; the background will not move with it";

    /// <summary>
    /// Counted by Start, Hold and Resume respectively.
    /// </summary>
    internal static long Starts;
    internal static long Holds;
    internal static long Resumes;

    /// <summary>
    /// The return value of the most recent Call invocation.
    /// </summary>
    static IntPtr LastResult;

    /// <summary>
    /// NaN means no clock was read at the hold; Resume(true) only proceeds in that case.
    /// </summary>
    static double _heldClock = double.NaN;

    static int _engineField = -1;

    static int _clockField = -1;
    /// <summary>
    /// The previous frame's clock, used to tell whether the clock moved.
    /// </summary>
    static double _lastClock = double.NaN;
    /// <summary>
    /// Since now minus (-250) is at least 250, the first placement is never throttled.
    /// </summary>
    static long _lastPlace = -PlaceCooldownMs; // long.MinValue would overflow the cooldown test

    // -1 until the player reports a length.
    static double _length = -1;

    /// <summary>
    /// On success the clone becomes the film's material, so later Show calls and the film follow
    /// it; on failure _material is left unchanged.
    /// </summary>
    internal static IntPtr Rebase(IntPtr gameMaterial, out string reason)
    {
        reason = null;
        if (_material == IntPtr.Zero) {
            reason = "no clip material is loaded";
            return IntPtr.Zero;
        }
        var rebased = JacketFactory.CloneFrom(gameMaterial, out reason);
        if (rebased == IntPtr.Zero)
            return IntPtr.Zero;
        if (!Show(rebased, _texture, out reason))
            return IntPtr.Zero;
        _material = rebased;
        return rebased;
    }

    /// <summary>
    /// The film and its player pushed back to where playback started.
    /// </summary>
    internal static void Restart()
    {
        if (_player == IntPtr.Zero || _playing == null)
            return;
        // Parks at zero and rearms, so Follow starts the film again once the chart clock reaches
        // zero.
        Park(out _);
        _armed = true;
        _running = false;
        _held = false;
        _ended = false;
    }

    static void Park(out string reason)
    {
        // The time setter demands a prepared player, so it waits behind one.
        if (Flag("get_isPrepared"))
            Set("set_time", 1, 0.0, out reason);
        // Pause runs even when the time could not be set, and its reason replaces the setter's.
        Call("Pause", 0, _player, out reason);
    }

    /// <summary>
    /// Called each displayed frame to keep the film in step with the chart clock.
    /// </summary>
    internal static void Follow()
    {
        if (_player == IntPtr.Zero || _playing == null)
            return;
        double chart = ChartClock();
        // A hold that sees no clock stores NaN, which stops Follow's held path from resuming it
        // and leaves that to Resume(true).
        if (double.IsNaN(chart)) {
            if (_held) _heldClock = chart;
            return;
        }
        // The first reading after NaN always counts as moved, because NaN never compares equal.
        bool moved = chart != _lastClock;
        _lastClock = chart;
        // While the song has not started and nothing holds the film, a playing film is sent back
        // to zero, even when unarmed.
        if (!_running && !_held && chart < 0 && Flag("get_isPlaying")) {
            Park(out _);
            return;
        }
        if (!_armed)
            return;
        // A held film resumes only after the chart jumps back and then catches up: held at 30.0 s,
        // a clock of 25.0 (below 29.7) sets rewound, and Resume fires once the clock reaches the
        // film's time again.
        if (_held) {
            if (double.IsNaN(_heldClock))
                return; // no clock at the hold
            if (!_rewound) {
                if (chart < _heldClock - ClockSlack)
                    _rewound = true;
                return;
            }
            double film = Time();
            // A negative film time is treated as no reading.
            if (film < 0)
                return;
            if (chart < film)
                return;
            Resume(false);
            return;
        }
        if (_ended)
            return;
        if (!_running) {
            // The first clock at or after zero starts playback; negative clocks keep waiting.
            if (chart >= 0)
                Start(chart);
            return;
        }
        if (FilmOver())
            return;
        Place(chart, moved);
    }

    /// <summary>
    /// Whether the running film has played through rather than being stopped.
    /// </summary>
    static bool FilmOver()
    {
        if (_ended)
            return true;
        // A player that stopped counts as ended only once the chart reaches the reported length,
        // so with length 120 a clock of 121 ends it, while a stop at 60 does not.
        if (_running && !Flag("get_isPlaying")) {
            double length = Length();
            double chart = ChartClock();
            if (length > 0 && !double.IsNaN(chart) && chart >= length) {
                _ended = true;
                _running = false;
                return true;
            }
        }
        return false;
    }

    // The tolerance is the drift the film is allowed without being moved; a jump
    // larger than Chase is left alone, and placement is throttled.
    static void Place(double clock, bool moved = true)
    {
        double film = Time();
        if (film < 0)
            return;
        double drift = film - clock;
        // With the film at 10.0, a clock of 10.2 gives drift -0.2 and is left alone, 11.0 sets the
        // time to 11.0, and 20.0 (drift -10) is beyond Chase and ignored.
        if (drift <= ClockSlack && drift >= -ClockSlack)
            return;
        if (drift > Chase || drift < -Chase)
            return;
        // Only a movement of the clock itself is carried across.
        if (!moved)
            return;
        long now = Environment.TickCount64;
        if (now - _lastPlace < PlaceCooldownMs)
            return;
        if (!Set("set_time", 1, clock, out string reason)) {
            // Failures also stamp the time, so retries are spaced by the cooldown as well.
            _lastPlace = now;
            if (!_placeWarned)
                ModLog.WarnRelease(PlaceFailed + ": " + reason);
            _placeWarned = true;
            return;
        }
        _lastPlace = now;
    }

    static bool Start(double clock)
    {
        string reason = null;
        Park(out reason);
        if (!Show(_texture, out reason) || !Call("Play", 0, _player, out reason)) {
            // Disarming stops Follow from retrying every frame until Restart arms it again.
            _armed = false;
            return false;
        }
        _running = true;
        Starts++;
        return true;
    }

    /// <summary>
    /// Stop the film wherever the song last was.
    /// </summary>
    internal static void Hold(double at)
    {
        // Only a running film that is not already held can be held, and a failed Pause leaves
        // every flag as it was.
        if (_player == IntPtr.Zero || !_running || _held)
            return;
        if (!Call("Pause", 0, _player, out _))
            return;
        _held = true;
        // Records the chart clock at the moment of the pause, which Follow's held path compares
        // against.
        _heldClock = ChartClock();
        _rewound = false;
        Holds++;
    }

    /// <summary>Play the held film on from where it was stopped.</summary>
    internal static void Resume(bool atMusicReturn = false)
    {
        if (_player == IntPtr.Zero || !_running || !_held)
            return;
        // A film that played through is not resumed.
        if (_ended)
            return;
        // At music return, a hold that recorded a clock is left to Follow's rewind-and-catch-up
        // path.
        if (atMusicReturn && !double.IsNaN(_heldClock))
            return;
        _held = false;
        double clock = ChartClock();
        // The film is realigned before Play, subject to Place's slack, Chase and cooldown checks.
        if (!double.IsNaN(clock))
            Place(clock);
        if (!Call("Play", 0, _player, out _))
            return;
        Resumes++;
    }

    /// <summary>load / ready / play / end / none / fail.</summary>
    internal static string State
    {
        get
        {
            // The checks are ordered so that fail outranks none and end outranks play.
            if (_unavailable)
                return "fail";
            if (_player == IntPtr.Zero)
                return "none";
            if (_ended)
                return "end";
            if (Flag("get_isPlaying"))
                return "play";
            return Flag("get_isPrepared") ? "ready" : "load";
        }
    }

    internal static void Stop()
    {
        if (_player == IntPtr.Zero)
            return;
        Call("Stop", 0, _player, out _);
        // Clearing _playing makes Restart and Follow do nothing until a film is chosen again.
        _playing = null;
        _armed = false;
        _running = false;
        _held = false;
        _ended = false;
    }

    static unsafe bool Call(string name, int parameters, IntPtr instance, out string reason)
    {
        reason = null;
        // The method is found by name and parameter count on the instance's own class and invoked
        // with no arguments; a non-zero exception pointer means it raised.
        var method = Entry(instance, name, parameters);
        if (method == IntPtr.Zero)
            return false;
        var exception = IntPtr.Zero;
        LastResult = IL2CPP.il2cpp_runtime_invoke(method, instance, null, ref exception);
        return exception == IntPtr.Zero;
    }

    static bool Set(string name, int parameters, IntPtr reference, out string reason)
        => SetArgument(name, reference, out reason);

    /// <summary>
    /// Strings are converted to Il2Cpp strings before being passed.
    /// </summary>
    static bool Set(string name, int parameters, string value, out string reason)
        => SetArgument(name, IL2CPP.ManagedStringToIl2Cpp(value), out reason);

    /// <summary>A value-type argument is handed to the runtime as a pointer to the value.</summary>
    static unsafe bool Set(string name, int parameters, double value, out string reason)
        => SetArgument(name, (IntPtr)(&value), out reason);

    /// <summary>
    /// Always invokes a one-parameter method on _player.
    /// </summary>
    static unsafe bool SetArgument(string name, IntPtr argument, out string reason)
    {
        reason = null;
        if (_player == IntPtr.Zero)
            return false;
        var method = Entry(_player, name, 1);
        if (method == IntPtr.Zero)
            return false;
        // The one-slot argument array lives on the stack only for the duration of the invoke.
        var args = stackalloc IntPtr[1];
        args[0] = argument;
        var exception = IntPtr.Zero;
        IL2CPP.il2cpp_runtime_invoke(method, _player, (void**)args, ref exception);
        return exception == IntPtr.Zero;
    }

    static unsafe bool Show(IntPtr material, IntPtr texture, out string reason)
    {
        reason = null;
        if (material == IntPtr.Zero)
            return false;
        var method = Entry(material, "set_mainTexture", 1);
        if (method == IntPtr.Zero) {
            reason = "Material.set_mainTexture could not be found";
            return false;
        }
        var args = stackalloc IntPtr[1];
        args[0] = texture;
        var exception = IntPtr.Zero;
        IL2CPP.il2cpp_runtime_invoke(method, material, (void**)args, ref exception);
        if (exception == IntPtr.Zero)
            return true;
        // The reason carries the text of the raised exception.
        reason = "Material.set_mainTexture raised: " + Raised.Text(exception);
        return false;
    }

    /// <summary>
    /// Targets the current _material, which Rebase may have replaced.
    /// </summary>
    static bool Show(IntPtr texture, out string reason) => Show(_material, texture, out reason);

    static string FileUrl(string path) => "file:///" + path.Replace('\\', '/');

    static IntPtr Entry(IntPtr instance, string name, int parameters)
    {
        // Pointers that do not look like objects give zero, so every caller reports failure
        // instead of calling into the runtime.
        if (!Memory.LooksLikeObject(instance))
            return IntPtr.Zero;
        return IL2CPP.il2cpp_class_get_method_from_name(IL2CPP.il2cpp_object_get_class(instance), name, parameters);
    }

    static IntPtr EntryOn(IntPtr klass, string name, int parameters)
    {
        if (klass == IntPtr.Zero)
            return IntPtr.Zero;
        return IL2CPP.il2cpp_class_get_method_from_name(klass, name, parameters);
    }

    /// <summary>
    /// Resolves the class by assembly, namespace and name and runs its static initializer before
    /// returning it; returns zero when the class is not found.
    /// </summary>
    static IntPtr Require(string assembly, string namespaze, string typeName, out string reason)
    {
        reason = null;
        var klass = IL2CPP.GetIl2CppClass(assembly, namespaze, typeName);
        if (klass == IntPtr.Zero)
            return IntPtr.Zero;
        IL2CPP.il2cpp_runtime_class_init(klass);
        return klass;
    }
}
