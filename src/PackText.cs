using Il2CppInterop.Runtime;

namespace CustomSong;

/// <summary>
/// The packs' names and visuals on the game's pack tables, and the game's language.
/// </summary>
internal static unsafe class PackText
{
    private const string NamesClass = "PackNames";
    private const string SettingsClass = "GameSettings";
    private const string VisualsClass = "PackVisuals";
    private const int Languages = 5;

    // Field offsets of the visual table and one of its rows.
    private const int VisualRows = 0x10;
    private const int RowCover = 0x10;
    private const int RowSongCount = 0x18;

    private static nint _names;
    private static nint _language;
    private static nint _visuals;

    /// <summary>The statics of the name table, the language and the visual table, resolved once by name.</summary>
    internal static void Install()
    {
        if (_names != IntPtr.Zero)
            return;
        _names = Static(NamesClass, "Names");
        _language = Static(SettingsClass, "Language");
        _visuals = Static(VisualsClass, "Instance");
        if (_names == IntPtr.Zero || _language == IntPtr.Zero || _visuals == IntPtr.Zero)
            ModLog.Error("the game's pack names or visuals could not be found; custom packs show without them");
    }

    private static nint Static(string klass, string field)
    {
        int offset = FieldResolver.Field(klass, field);
        nint statics = offset < 0 ? IntPtr.Zero : FieldResolver.Statics(FieldResolver.ClassPointer(klass));
        return statics == IntPtr.Zero ? IntPtr.Zero : statics + offset;
    }

    /// <summary>The game's language, 0 to 4.</summary>
    internal static int Language()
    {
        Install();
        return _language == IntPtr.Zero ? 0 : Math.Clamp(*(int*)_language, 0, Languages - 1);
    }

    internal static bool TryGetVisuals(out nint assets)
    {
        Install();
        assets = Memory.Ptr(_visuals);
        return assets != IntPtr.Zero && NativeArray.Length(Memory.Ptr(assets + VisualRows)) > 0;
    }

    /// <summary>Rows up to top, each new one a row of the game's own kind, still empty.</summary>
    internal static bool PrepareVisualRows(nint assets, int top)
    {
        nint rows = Memory.Ptr(assets + VisualRows);
        int length = NativeArray.Length(rows);
        if (length > top)
            return true;
        if (length == 0)
            return false;
        nint rowClass = IL2CPP.il2cpp_object_get_class(NativeArray.Get(rows, 0));
        rows = NativeArray.Grow(rows, top + 1);
        for (int id = length; id <= top; id++)
            NativeArray.Set(rows, id, IL2CPP.il2cpp_object_new(rowClass));
        *(nint*)(assets + VisualRows) = rows;
        return true;
    }

    internal static void SetPackName(int packId, string name) => SetPackName(packId, new[] { name });

    /// <summary>A language without a name of its own shows the first name given.</summary>
    internal static void SetPackName(int packId, string[] names)
    {
        nint table = Memory.Ptr(_names);
        if (table == IntPtr.Zero)
            return;
        if (NativeArray.Length(table) <= packId)
            *(nint*)_names = table = NativeArray.Grow(table, packId + 1);
        string fallback = names.FirstOrDefault(n => n != null);
        nint row = NativeArray.Grow(NativeArray.Get(table, 0), Languages);
        for (int lang = 0; lang < Languages; lang++)
            NativeArray.Set(row, lang, IL2CPP.ManagedStringToIl2Cpp(lang < names.Length && names[lang] != null ? names[lang] : fallback));
        NativeArray.Set(table, packId, row);
    }

    /// <summary>The pack's card: its song count and a cover made from the game's first.</summary>
    internal static void SetPackVisuals(nint assets, int packId, ChartPack pack)
    {
        nint rows = Memory.Ptr(assets + VisualRows);
        nint row = NativeArray.Get(rows, packId);
        *(int*)(row + RowSongCount) = pack.Charts.Count;
        // a new row has none, and a reload's JacketFactory.Reset lets go of the old one: make it again
        if (JacketFactory.Holds(Memory.Ptr(row + RowCover)))
            return;
        nint cover = JacketFactory.CloneFrom(Memory.Ptr(NativeArray.Get(rows, 0) + RowCover), out string reason);
        if (cover == IntPtr.Zero)
            ModLog.Error($"pack '{pack.Name}' has no cover: {reason}");
        *(nint*)(row + RowCover) = cover;
    }

    /// <summary>The game rebuilds its lookup of packs by id.</summary>
    internal static void RefreshLookup(nint packData)
    {
        NativeArray.Invoke(packData, "Refresh", out string reason);
        if (reason != null)
            ModLog.Error("the pack list could not be refreshed: " + reason);
    }
}
