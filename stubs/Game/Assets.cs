// Stand-in for the game's asset manager: every file the game reads whole (music, charts) is an
// entry of its catalogue, ifapp.Game.Data.AssetManager, whose instance is in the static field
// Instance (0x0). Four parallel arrays, one slot an entry (a slot whose name is null is free):
//   Files (0x10, string[]: the entry's name), Lengths (0x18, long[]: its size in bytes),
//   Flags (0x20, int[]: 1 = music), Chunks (0x28, int[]: its chunk of the game's archive).
// An entry whose chunk is -1 is a loose file: Path.Combine(StreamingAssets folder, name), so an entry
// named by a full path reads that file. ReadAll(name) reads an entry whole, as the music player and
// the chart loader do: null when there is no such entry or its size differs from its recorded length.
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Runtime;

namespace StandInGame;

internal static unsafe class Assets
{
    internal const int Music = 1;

    internal static nint Class;
    private static nint _instance;

    /// <summary>The game's archive: the bytes of each chunk.</summary>
    private static readonly List<byte[]> Archive = new();

    internal static string StreamingAssets => Path.Combine(Game.Folder, "StreamingAssets");

    internal static void Define()
    {
        Class = Il2CppRegistry.DefineClass(Game.Image, Game.Data, "AssetManager", 0x30, staticSize: 8);
        Il2CppRegistry.AddField(Class, "Instance", 0x0);
        Il2CppRegistry.AddField(Class, "Files", 0x10);
        Il2CppRegistry.AddField(Class, "Lengths", 0x18);
        Il2CppRegistry.AddField(Class, "Flags", 0x20);
        Il2CppRegistry.AddField(Class, "Chunks", 0x28);
        _instance = Il2CppRegistry.New(Class);
        *(nint*)Il2CppRegistry.ClassOf(Class).Statics = _instance;
    }

    /// <summary>The game's own files, packed in its archive.</summary>
    internal static void Pack(params (string Name, byte[] Bytes, int Flags)[] files)
    {
        int n = files.Length;
        nint names = Mem.Array(n, 8), lengths = Mem.Array(n, 8), flags = Mem.Array(n, 4), chunks = Mem.Array(n, 4);
        for (int i = 0; i < n; i++)
        {
            Mem.SetElement(names, i, IL2CPP.ManagedStringToIl2Cpp(files[i].Name));
            *(long*)Mem.At(lengths, i, 8) = files[i].Bytes.Length;
            *(int*)Mem.At(flags, i, 4) = files[i].Flags;
            *(int*)Mem.At(chunks, i, 4) = Archive.Count;
            Archive.Add(files[i].Bytes);
        }
        *(nint*)(_instance + 0x10) = names;
        *(nint*)(_instance + 0x18) = lengths;
        *(nint*)(_instance + 0x20) = flags;
        *(nint*)(_instance + 0x28) = chunks;
    }

    internal static byte[] ReadAll(string name)
    {
        if (name == null)
            return null;
        nint names = *(nint*)(_instance + 0x10);
        for (int i = 0; i < Mem.Length(names); i++)
        {
            if (IL2CPP.Il2CppStringToManaged(Mem.Element(names, i)) != name)
                continue;
            long length = *(long*)Mem.At(*(nint*)(_instance + 0x18), i, 8);
            int chunk = *(int*)Mem.At(*(nint*)(_instance + 0x28), i, 4);
            byte[] bytes;
            if (chunk >= 0)
                bytes = Archive[chunk];
            else
            {
                string path = Path.Combine(StreamingAssets, name);
                if (!File.Exists(path))
                    return null;
                bytes = File.ReadAllBytes(path);
            }
            return bytes.Length == length ? bytes : null;
        }
        return null;
    }
}

/// <summary>Reads and writes of the game's native objects and IL2CPP arrays.</summary>
internal static unsafe class Mem
{
    internal static nint ArrayClass;

    internal static nint Array(int length, int elementSize) =>
        Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase.New(ArrayClass, length, elementSize);

    internal static int Length(nint array) => array == 0 ? 0 : (int)*(long*)(array + 0x18);

    internal static nint At(nint array, int index, int elementSize) => array + 0x20 + index * elementSize;

    internal static nint Element(nint array, int index) => *(nint*)At(array, index, 8);

    internal static void SetElement(nint array, int index, nint value) => *(nint*)At(array, index, 8) = value;

    internal static string Str(nint at) => IL2CPP.Il2CppStringToManaged(*(nint*)at);

    internal static void SetStr(nint at, string value) => *(nint*)at = IL2CPP.ManagedStringToIl2Cpp(value);
}
