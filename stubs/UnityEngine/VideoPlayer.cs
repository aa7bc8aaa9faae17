// Stand-in for Unity's UnityEngine.Video.VideoPlayer (image UnityEngine.VideoModule.dll) and
// CoreModule's RenderTexture as IL2CPP code reaches them through il2cpp_runtime_invoke: set_url,
// set_targetTexture, Prepare (reads the file's length from its MP4 movie header, `moov`/`mvhd`),
// Play, Pause, Stop, get_isPrepared, get_isPlaying, get_time, set_time, get_length; bools and
// doubles come back boxed (value at 0x10). A new url or Stop leaves the player unprepared. A
// player's state is kept by pointer; Advance moves each playing film on by a frame and ends one
// that has played through.
using System.Buffers.Binary;
using Il2CppInterop.Runtime.Runtime;

namespace UnityEngine.Video;

public static unsafe class VideoPlayer
{
    public const string Image = "UnityEngine.VideoModule.dll";

    public sealed class State
    {
        public string Url;
        public nint Texture;
        public bool Prepared, Playing;
        public double Time, Length;
    }

    public static readonly Dictionary<nint, State> Players = new();
    private static nint _bool, _double;

    public static void Define()
    {
        Il2CppRegistry.Image corlib = Il2CppRegistry.DefineImage("mscorlib.dll");
        _bool = Il2CppRegistry.DefineClass(corlib, "System", "Boolean", 0x18, valueType: true);
        _double = Il2CppRegistry.DefineClass(corlib, "System", "Double", 0x18, valueType: true);
        nint texture = ObjectStore.CoreClass("RenderTexture");
        Il2CppRegistry.AddMethod(texture, ".ctor", 3, 0, (self, args) =>
        {
            ObjectStore.TextureSizes[self] = (*(int*)args[0], *(int*)args[1]);
            return 0;
        });
        nint player = Il2CppRegistry.DefineClass(Il2CppRegistry.DefineImage(Image), "UnityEngine.Video", "VideoPlayer", 0x18);
        Method(player, "set_url", 1, (s, a) => { Unprepare(s); s.Url = Il2CppInterop.Runtime.IL2CPP.Il2CppStringToManaged(a[0]); });
        Method(player, "set_targetTexture", 1, (s, a) => s.Texture = a[0]);
        Method(player, "Prepare", 0, (s, _) => Prepare(s));
        Method(player, "Play", 0, (s, _) => { Prepare(s); s.Playing = s.Prepared; });
        Method(player, "Pause", 0, (s, _) => s.Playing = false);
        Method(player, "Stop", 0, (s, _) => Unprepare(s));
        // Unity ignores a time set before the film is prepared.
        Method(player, "set_time", 1, (s, a) => s.Time = s.Prepared ? *(double*)a[0] : s.Time);
        Getter(player, "get_isPrepared", _bool, s => s.Prepared ? 1 : 0);
        Getter(player, "get_isPlaying", _bool, s => s.Playing ? 1 : 0);
        Getter(player, "get_time", _double, s => BitConverter.DoubleToInt64Bits(s.Time));
        Getter(player, "get_length", _double, s => BitConverter.DoubleToInt64Bits(s.Length));
    }

    /// <summary>One frame of [seconds]: each playing film moves on; one past its end stops there.</summary>
    public static void Advance(double seconds)
    {
        foreach (State s in Players.Values)
        {
            if (!s.Playing)
                continue;
            s.Time += seconds;
            if (s.Time >= s.Length)
                (s.Time, s.Playing) = (s.Length, false);
        }
    }

    private static State Of(nint player) =>
        Players.TryGetValue(player, out State s) ? s : Players[player] = new State();

    private delegate void Act(State state, nint* args);

    private static void Method(nint klass, string name, int parameters, Act act) =>
        Il2CppRegistry.AddMethod(klass, name, parameters, 0, (self, args) => { act(Of(self), args); return 0; });

    private static void Getter(nint klass, string name, nint boxClass, Func<State, long> value) =>
        Il2CppRegistry.AddMethod(klass, name, 0, 0, (self, _) =>
        {
            nint box = Il2CppRegistry.New(boxClass);
            *(long*)(box + 0x10) = value(Of(self));
            return box;
        });

    /// <summary>As Unity's, a new url or Stop leaves the player unprepared until it is prepared again.</summary>
    private static void Unprepare(State s) => (s.Prepared, s.Playing, s.Time, s.Length) = (false, false, 0, 0);

    /// <summary>The film's length: the movie header's duration over its timescale.</summary>
    private static void Prepare(State s)
    {
        if (s.Prepared || s.Url == null)
            return;
        string path = s.Url.StartsWith("file:///") ? s.Url.Substring("file:///".Length) : s.Url;
        if (!File.Exists(path))
            throw new FileNotFoundException("VideoPlayer cannot read " + s.Url);
        byte[] file = File.ReadAllBytes(path);
        int mvhd = Box(file, 0, file.Length, "moov") is int moov and >= 0 ? Box(file, moov + 8, moov + BinaryPrimitives.ReadInt32BigEndian(file.AsSpan(moov)), "mvhd") : -1;
        if (mvhd < 0)
            throw new InvalidDataException("VideoPlayer: no movie header in " + s.Url);
        bool wide = file[mvhd + 8] == 1;
        int at = mvhd + 12 + (wide ? 16 : 8);
        uint scale = BinaryPrimitives.ReadUInt32BigEndian(file.AsSpan(at));
        ulong duration = wide ? BinaryPrimitives.ReadUInt64BigEndian(file.AsSpan(at + 4)) : BinaryPrimitives.ReadUInt32BigEndian(file.AsSpan(at + 4));
        s.Length = scale == 0 ? 0 : (double)duration / scale;
        s.Prepared = true;
    }

    /// <summary>The offset of the first box of that type in [from, to), or -1.</summary>
    private static int Box(byte[] file, int from, int to, string type)
    {
        for (int at = from; at + 8 <= to;)
        {
            int size = BinaryPrimitives.ReadInt32BigEndian(file.AsSpan(at));
            if (System.Text.Encoding.ASCII.GetString(file, at + 4, 4) == type)
                return at;
            if (size < 8)
                return -1;
            at += size;
        }
        return -1;
    }
}
