namespace CustomSong;

/// <summary>
/// The game's saved scores: the custom songs' results are found, refiled and saved.
/// </summary>
internal static unsafe class ScoreStore
{
    internal static bool Ready;

    /// <summary>The game's score table.</summary>
    internal static nint Table;

    // The class whose static Current holds the table, and the table's high scores and history.
    private const string Holder = "GameResultsV4";
    private const int Highscores = 0x10;    // _tovMNAF._cDM
    private const int History = 0x18;       // _tovMNAF._ufL
    // The history list's items and size, and one record: its song id at 0x0.
    private const int ListItems = 0x10;
    private const int ListSize = 0x18;
    private const int RecordSize = 0x10;

    /// <summary>The base name of the custom song each stored id belonged to at the last scan.</summary>
    private static readonly Dictionary<ushort, string> Owners = new();

    internal static void Prepare()
    {
        int field = FieldResolver.Field(Holder, "Current");
        Table = field < 0 ? IntPtr.Zero : Memory.Ptr(FieldResolver.Statics(FieldResolver.ClassPointer(Holder)) + field);
        Ready = Table != IntPtr.Zero;
        if (!Ready)
            ModLog.Error("the game's score table could not be found; the custom songs' scores will not follow them");
    }

    /// <summary>Notes which custom song owns each id the store holds.</summary>
    internal static void ScanResults(nint songData)
    {
        if (!Ready)
            return;
        Owners.Clear();
        foreach (ushort id in StoredIds())
            if (SongCatalog.BaseNameOf(id) is string owner)
                Owners[id] = owner;
    }

    private static List<ushort> StoredIds()
    {
        List<ushort> ids = ScoreKeys.Ids(Memory.Ptr(Table + Highscores));
        nint list = Memory.Ptr(Table + History);
        for (int i = 0; i < *(int*)(list + ListSize); i++)
            ids.Add(*(ushort*)NativeArray.At(Memory.Ptr(list + ListItems), i, RecordSize));
        return ids;
    }

    /// <summary>
    /// After the songs were settled again: the records of a song whose id changed are moved to its
    /// new id, and the store is saved.
    /// </summary>
    internal static void Refile()
    {
        if (!Ready)
            return;
        Dictionary<ushort, ushort> moved = new();
        foreach (KeyValuePair<ushort, string> owner in Owners)
            if (SongCatalog.IdOf(owner.Value) is ushort now && now != owner.Key)
                moved[owner.Key] = now;
        if (moved.Count == 0)
            return;
        nint list = Memory.Ptr(Table + History);
        for (int i = 0; i < *(int*)(list + ListSize); i++)
        {
            ushort* song = (ushort*)NativeArray.At(Memory.Ptr(list + ListItems), i, RecordSize);
            if (moved.TryGetValue(*song, out ushort to))
                *song = to;
        }
        ScoreKeys.Rewrite(Memory.Ptr(Table + Highscores), moved);
        Save();
    }

    internal static void Save()
    {
        nint holder = FieldResolver.ClassPointer(Holder);
        nint save = holder == IntPtr.Zero ? IntPtr.Zero : Il2CppInterop.Runtime.IL2CPP.il2cpp_class_get_method_from_name(holder, "Save", 0);
        nint exception = IntPtr.Zero;
        if (save != IntPtr.Zero)
            Il2CppInterop.Runtime.IL2CPP.il2cpp_runtime_invoke(save, IntPtr.Zero, null, ref exception);
        if (save == IntPtr.Zero || exception != IntPtr.Zero)
            ModLog.Error("the scores could not be saved: " + (save == IntPtr.Zero ? "no Save method" : Raised.Text(exception)));
    }
}
