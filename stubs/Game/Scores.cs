// Stand-in for the game's saved scores: GameResultsV4.Current (static 0x0) is the score table
// _tovMNAF, read from scores.txt in the game folder when the song data fills and written back by
// GameResultsV4.Save(). The table: _cDM (0x10), the high scores, a Dictionary`2 from a key (a byte
// array: song id low byte, high byte, difficulty flag) to the score; _ufL (0x18), the history, a List`1
// (_items 0x10, _size 0x18) of _wovMNAF records (16 bytes: song id ushort _lxM at 0x0, difficulty
// flag at 0x2, score int at 0x4). The dictionary compares keys by their bytes; its methods (get_Count,
// get_Keys, get_Values, Add, Remove) and its collections' CopyTo(array, index) are reached through
// il2cpp_runtime_invoke, an int coming back boxed (value at 0x10). The list's get_Length, get_Item
// (the record's address) and RemoveAt are compiled code (at image base + 0x4FF8F0, 0xF9BB40, 0xF9B520).
// A finished play is recorded (Played): a history entry, the high score kept if higher, then saved.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.Runtime;

namespace StandInGame;

internal static unsafe class Scores
{
    private const int Record = 0x10;
    private static nint _holder, _tableClass, _table, _dictClass, _keysClass, _valuesClass, _intClass, _listClass;
    private static readonly Dictionary<nint, List<(nint Key, int Score)>> Dictionaries = new();

    private static string FilePath => Path.Combine(Game.Folder, "scores.txt");

    internal static void Define()
    {
        Il2CppRegistry.Image corlib = Il2CppRegistry.DefineImage("mscorlib.dll");
        _intClass = Il2CppRegistry.DefineClass(corlib, "System", "Int32", 0x14, valueType: true);
        _dictClass = Il2CppRegistry.DefineClass(corlib, "System.Collections.Generic", "Dictionary`2", 0x18);
        _keysClass = Il2CppRegistry.DefineClass(corlib, "System.Collections.Generic", "KeyCollection", 0x18);
        _valuesClass = Il2CppRegistry.DefineClass(corlib, "System.Collections.Generic", "ValueCollection", 0x18);
        _listClass = Il2CppRegistry.DefineClass(corlib, "System.Collections.Generic", "List`1", 0x20);
        Il2CppRegistry.AddField(_listClass, "_items", 0x10);
        Il2CppRegistry.AddField(_listClass, "_size", 0x18);
        ListMethod("get_Length", 0, 0x4FF8F0, (nint)(delegate* unmanaged[Cdecl]<nint, int>)&Length);
        ListMethod("get_Item", 1, 0xF9BB40, (nint)(delegate* unmanaged[Cdecl]<nint, int, nint>)&Item);
        ListMethod("RemoveAt", 1, 0xF9B520, (nint)(delegate* unmanaged[Cdecl]<nint, int, void>)&RemoveAt);
        Il2CppRegistry.AddMethod(_dictClass, "get_Count", 0, 0, (self, _) => Box(Dictionaries[self].Count));
        Il2CppRegistry.AddMethod(_dictClass, "get_Keys", 0, 0, (self, _) => View(_keysClass, self));
        Il2CppRegistry.AddMethod(_dictClass, "get_Values", 0, 0, (self, _) => View(_valuesClass, self));
        Il2CppRegistry.AddMethod(_dictClass, "Remove", 1, 0, (self, args) =>
            Box(Dictionaries[self].RemoveAll(e => Same(e.Key, args[0]))));
        Il2CppRegistry.AddMethod(_dictClass, "Add", 2, 0, (self, args) =>
        {
            if (Dictionaries[self].Exists(e => Same(e.Key, args[0])))
                throw new ArgumentException("An item with the same key has already been added.");
            Dictionaries[self].Add((args[0], *(int*)args[1]));
            return 0;
        });
        Il2CppRegistry.AddMethod(_keysClass, "CopyTo", 2, 0, (self, args) => CopyTo(self, args, true));
        Il2CppRegistry.AddMethod(_valuesClass, "CopyTo", 2, 0, (self, args) => CopyTo(self, args, false));

        _tableClass = Il2CppRegistry.DefineClass(Game.Image, Game.Data, "_tovMNAF", 0x20);
        Il2CppRegistry.AddField(_tableClass, "_cDM", 0x10);
        Il2CppRegistry.AddField(_tableClass, "_ufL", 0x18);
        nint record = Il2CppRegistry.DefineClass(Game.Image, Game.Data, "_wovMNAF", 0x10 + Record, valueType: true);
        Il2CppRegistry.AddField(record, "_lxM", 0x0);
        _holder = Il2CppRegistry.DefineClass(Game.Image, Game.Data, "GameResultsV4", 0x10, staticSize: 8);
        Il2CppRegistry.AddField(_holder, "Current", 0x0);
        Il2CppRegistry.AddMethod(_holder, "Save", 0, 0, (_, _) => Save());
    }

    /// <summary>The table, read from the score file.</summary>
    internal static void Load()
    {
        _table = Il2CppRegistry.New(_tableClass);
        nint dict = Il2CppRegistry.New(_dictClass);
        Dictionaries[dict] = new();
        nint list = Il2CppRegistry.New(_listClass);
        List<(ushort, byte, int)> history = new();
        if (File.Exists(FilePath))
            foreach (string line in File.ReadAllLines(FilePath))
            {
                string[] w = line.Split(' ');
                if (w[0] == "highscore")
                    Dictionaries[dict].Add((Bytes(Convert.FromHexString(w[1])), int.Parse(w[2])));
                else if (w[0] == "result")
                    history.Add((ushort.Parse(w[1]), byte.Parse(w[2]), int.Parse(w[3])));
            }
        nint items = Mem.Array(history.Count, Record);
        for (int i = 0; i < history.Count; i++)
        {
            nint at = Mem.At(items, i, Record);
            *(ushort*)at = history[i].Item1;
            *(byte*)(at + 2) = history[i].Item2;
            *(int*)(at + 4) = history[i].Item3;
        }
        *(nint*)(list + 0x10) = items;
        *(int*)(list + 0x18) = history.Count;
        *(nint*)(_table + 0x10) = dict;
        *(nint*)(_table + 0x18) = list;
        *(nint*)Il2CppRegistry.ClassOf(_holder).Statics = _table;
    }

    private static void ListMethod(string name, int parameters, int rva, nint code)
    {
        Il2CppRegistry.AddMethod(_listClass, name, parameters, code);
        DetourTable.Register(Native.ImageBase + rva, code);
    }

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static int Length(nint list) => *(int*)(list + 0x18);

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static nint Item(nint list, int index) => Mem.At(*(nint*)(list + 0x10), index, Record);

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void RemoveAt(nint list, int index)
    {
        int size = --*(int*)(list + 0x18);
        nint items = *(nint*)(list + 0x10);
        Buffer.MemoryCopy((void*)Mem.At(items, index + 1, Record), (void*)Mem.At(items, index, Record),
            (size - index) * Record, (size - index) * Record);
    }

    /// <summary>A finished play: its history entry, its high score if higher, and the store saved.</summary>
    internal static void Played(ushort song, byte flag, int score)
    {
        nint list = *(nint*)(_table + 0x18);
        int size = *(int*)(list + 0x18);
        nint items = Mem.Array(size + 1, Record);
        Buffer.MemoryCopy((void*)Mem.At(*(nint*)(list + 0x10), 0, Record), (void*)Mem.At(items, 0, Record), size * Record, size * Record);
        *(ushort*)Mem.At(items, size, Record) = song;
        *(byte*)(Mem.At(items, size, Record) + 2) = flag;
        *(int*)(Mem.At(items, size, Record) + 4) = score;
        *(nint*)(list + 0x10) = items;
        *(int*)(list + 0x18) = size + 1;
        List<(nint Key, int Score)> highscores = Dictionaries[*(nint*)(_table + 0x10)];
        nint key = Bytes(new[] { (byte)song, (byte)(song >> 8), flag });
        int best = highscores.FindIndex(e => Same(e.Key, key));
        if (best < 0)
            highscores.Add((key, score));
        else if (highscores[best].Score < score)
            highscores[best] = (key, score);
        // The game saves a result through GameResultsV4.Save.
        ifapp.Game.Data.GameResultsV4.Save();
    }

    internal static nint Save()
    {
        List<string> lines = new();
        foreach ((nint key, int score) in Dictionaries[*(nint*)(_table + 0x10)])
            lines.Add($"highscore {Convert.ToHexString(Managed(key))} {score}");
        nint list = *(nint*)(_table + 0x18);
        for (int i = 0; i < *(int*)(list + 0x18); i++)
        {
            nint at = Mem.At(*(nint*)(list + 0x10), i, Record);
            lines.Add($"result {*(ushort*)at} {*(byte*)(at + 2)} {*(int*)(at + 4)}");
        }
        File.WriteAllLines(FilePath, lines);
        return 0;
    }

    private static nint Box(int value)
    {
        nint box = Il2CppRegistry.New(_intClass);
        *(int*)(box + 0x10) = value;
        return box;
    }

    private static nint View(nint klass, nint dict)
    {
        nint view = Il2CppRegistry.New(klass);
        *(nint*)(view + 0x10) = dict;
        return view;
    }

    private static nint CopyTo(nint view, nint* args, bool keys)
    {
        List<(nint Key, int Score)> entries = Dictionaries[*(nint*)(view + 0x10)];
        int index = *(int*)args[1];
        if (Mem.Length(args[0]) - index < entries.Count)
            throw new ArgumentException("Destination array is not long enough.");
        for (int i = 0; i < entries.Count; i++)
            if (keys)
                Mem.SetElement(args[0], index + i, entries[i].Key);
            else
                *(int*)Mem.At(args[0], index + i, 4) = entries[i].Score;
        return 0;
    }

    private static byte[] Managed(nint array)
    {
        byte[] bytes = new byte[Mem.Length(array)];
        for (int i = 0; i < bytes.Length; i++)
            bytes[i] = *(byte*)Mem.At(array, i, 1);
        return bytes;
    }

    private static nint Bytes(byte[] bytes)
    {
        nint array = Mem.Array(bytes.Length, 1);
        for (int i = 0; i < bytes.Length; i++)
            *(byte*)Mem.At(array, i, 1) = bytes[i];
        return array;
    }

    private static bool Same(nint a, nint b) => Managed(a).AsSpan().SequenceEqual(Managed(b));
}
