// Stand-in for the game's chart decoder, ifapp.Game.Scenes.Game.ChartDecoder.Decode(byte[], string):
// an ICP1 chart read with its key into 128-byte note records (ifapp.Game.Structure.Note) and 32-byte
// event records laid out as the file's, returned as Tuple<Note[], Event[], float> (the bpm last);
// null when the bytes are not ICP1. The game reads the format with the same format code the
// plug-in writes it with (src/Icp1Reader.cs, linked by the project).
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using CustomSong;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppInterop.Runtime.Runtime;

namespace StandInGame;

internal static unsafe class ChartDecoder
{
    internal const int NoteSize = 128, EventSize = 32;
    // A note record: fractions of {numerator, denominator, value} for the start and end centre and
    // width; Consumed holds the note's judgement once graded (1 pure, 2 far, 3 lost).
    internal const int Id = 0x00, Line = 0x08, Side = 0x10, Type = 0x14, Start = 0x18, End = 0x1C,
        Fractions = 0x20, Consumed = 0x70, Flags = 0x74;
    internal const int EventTime = 8, EventType = 12, EventValue1 = 16;
    internal const int Item1 = 0x10, Item2 = 0x18, Item3 = 0x20;

    private static nint _bytes, _notes, _events, _tuple, _single;

    private static nint Code => (nint)(delegate* unmanaged[Cdecl]<nint, nint, nint, nint>)&Decode;

    internal static void Define()
    {
        Il2CppRegistry.Image corlib = Il2CppRegistry.DefineImage("mscorlib.dll");
        _bytes = Il2CppRegistry.DefineClass(corlib, "System", "Byte[]", 0);
        _single = Il2CppRegistry.DefineClass(corlib, "System", "Single", 0x14, valueType: true);
        _tuple = Il2CppRegistry.DefineClass(corlib, "System", "Tuple`3", 0x28);
        Il2CppRegistry.AddField(_tuple, "Item1", Item1);
        Il2CppRegistry.AddField(_tuple, "Item2", Item2);
        Il2CppRegistry.AddField(_tuple, "Item3", Item3);
        Il2CppRegistry.DefineClass(Game.Image, "ifapp.Game.Structure", "Note", 0x10 + NoteSize, valueType: true);
        _notes = Il2CppRegistry.DefineClass(Game.Image, "ifapp.Game.Structure", "Note[]", 0);
        _events = Il2CppRegistry.DefineClass(Game.Image, "ifapp.Game.Structure", "Event[]", 0);
        nint decoder = Il2CppRegistry.DefineClass(Game.Image, Game.Scene, "ChartDecoder", 0x10);
        Il2CppRegistry.AddMethod(decoder, "Decode", 2, Code);
    }

    /// <summary>The game opens a chart: the file's bytes and its key go to the decoder.</summary>
    internal static nint Open(byte[] file, string key)
    {
        nint array = Il2CppArrayBase.New(_bytes, file.Length, 1);
        Marshal.Copy(file, 0, array + Il2CppArrayBase.Elements, file.Length);
        return ((delegate* unmanaged[Cdecl]<nint, nint, nint, nint>)DetourTable.Resolve(Code))(
            array, IL2CPP.ManagedStringToIl2Cpp(key), 0);
    }

    internal static long Count(nint array) => *(long*)(array + Il2CppArrayBase.Length);

    internal static nint Record(nint array, long index, int size) => array + Il2CppArrayBase.Elements + (nint)(index * size);

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static nint Decode(nint file, nint key, nint methodInfo)
    {
        var bytes = new byte[Count(file)];
        Marshal.Copy(file + Il2CppArrayBase.Elements, bytes, 0, bytes.Length);
        try
        {
            if (!Icp1Reader.TryRead(bytes, IL2CPP.Il2CppStringToManaged(key), out Icp1Reader chart, out _))
                return 0;
            // Each note charges two points, its start and its end.
            string refused = ChartPool.Check(2 * chart.Notes.Count, chart.Notes.Count, chart.Events.Count);
            if (refused != null)
            {
                Console.WriteLine(refused);
                return 0;
            }
            nint notes = Il2CppArrayBase.New(_notes, chart.Notes.Count, NoteSize);
            for (int i = 0; i < chart.Notes.Count; i++)
            {
                Icp1Reader.Note n = chart.Notes[i];
                nint r = Record(notes, i, NoteSize);
                *(long*)(r + Id) = n.Id;
                *(long*)(r + Line) = n.Line;
                *(int*)(r + Side) = n.Side;
                *(int*)(r + Type) = n.Type;
                *(int*)(r + Start) = n.Start;
                *(int*)(r + End) = n.End;
                *(int*)(r + Flags) = n.Flags;
                for (int c = 0; c < 4; c++)
                {
                    nint f = r + Fractions + 12 * c;
                    *(int*)f = n.Num[c];
                    *(int*)(f + 4) = n.Den[c];
                    *(float*)(f + 8) = n.Den[c] == 0 ? 0f : (float)n.Num[c] / n.Den[c];
                }
            }
            nint events = Il2CppArrayBase.New(_events, chart.Events.Count, EventSize);
            for (int i = 0; i < chart.Events.Count; i++)
            {
                Icp1Reader.Event e = chart.Events[i];
                nint r = Record(events, i, EventSize);
                *(long*)r = e.Id;
                *(int*)(r + EventTime) = e.Time;
                *(int*)(r + EventType) = e.Type;
                *(ulong*)(r + EventValue1) = e.Value1;
                *(ulong*)(r + EventValue1 + 8) = e.Value2;
            }
            nint bpm = Il2CppRegistry.New(_single);
            *(float*)(bpm + 0x10) = chart.Bpm;
            nint tuple = Il2CppRegistry.New(_tuple);
            *(nint*)(tuple + Item1) = notes;
            *(nint*)(tuple + Item2) = events;
            *(nint*)(tuple + Item3) = bpm;
            return tuple;
        }
        catch (Exception) { return 0; }
    }
}
