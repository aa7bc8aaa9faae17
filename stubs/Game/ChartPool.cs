// Stand-in for the game's per-chart record pools: their size routine in GameAssembly's code section,
// whose mov-immediate instructions hold the record ceilings (points, notes, events, ticks) that the
// plug-in's ChartPoolPatch lifts. The ceilings are read from those bytes each time a chart is loaded:
// the chart decoder calls Check when it merges a chart, and a chart with more records than a ceiling
// fails to load.
using System.Runtime.InteropServices;

namespace StandInGame;

internal static unsafe class ChartPool
{
    /// <summary>The size routine's RVA, in the image's code section.</summary>
    internal const int SizeRoutine = 0x1000;

    // mov ebx, 16384 (notes); mov edx, 32384 (points); mov esi, 4096 (events); mov eax, 32768 (ticks); ret
    private static readonly byte[] Code =
    {
        0xBB, 0x00, 0x40, 0x00, 0x00,
        0xBA, 0x80, 0x7E, 0x00, 0x00,
        0xBE, 0x00, 0x10, 0x00, 0x00,
        0xB8, 0x00, 0x80, 0x00, 0x00,
        0xC3,
    };

    /// <summary>The size routine is laid into the image.</summary>
    internal static void Build(nint image) => Marshal.Copy(Code, 0, image + SizeRoutine, Code.Length);

    // The immediate of the instruction at that offset in the routine.
    private static int Ceiling(int at) => *(int*)(Native.ImageBase + SizeRoutine + at + 1);

    /// <summary>Null when the chart's records fit the pools, else what the player is told.</summary>
    internal static string Check(int points, int notes, int events)
    {
        (string Name, int Count, int Room)[] pools =
        {
            ("points", points, Ceiling(5)), ("notes", notes, Ceiling(0)), ("events", events, Ceiling(10)),
        };
        foreach ((string name, int count, int room) in pools)
        {
            if (count > room)
                return $"the chart could not be loaded: {count} {name}, the game holds {room}";
        }
        return null;
    }
}
