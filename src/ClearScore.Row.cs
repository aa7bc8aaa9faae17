using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;

namespace CustomSong;

internal static unsafe partial class ClearScore
{
    // The game's menu text: made from a string, and set to one.
    private const string GameImage = "Game.dll";
    private const string TextNamespace = "ifapp.Game.UI";
    private const string TextClass = "MenuText";

    /// <summary>Adds the row to the built settings menu.</summary>
    private static void Add(nint self)
    {
        nint caption = _createText(IL2CPP.ManagedStringToIl2Cpp(Caption), IntPtr.Zero);
        // The row gets no action of its own: its confirmation is answered in AfterConfirm.
        _addRow(self, caption, IntPtr.Zero, IntPtr.Zero);
    }

    /// <summary>
    /// A row was pressed and the game's sheet opened: for this row the picked chart is aimed and
    /// the sheet asks the question.
    /// </summary>
    private static void AfterPress(Il2CppObjectBase __instance)
    {
        try
        {
            nint modal = Modal();
            nint item = Picked();
            if (!Ours(__instance) || !Memory.LooksLikeObject(modal) || item == IntPtr.Zero) return;
            _songId = *(ushort*)(item + SelectedId);
            _flag = *(byte*)(item + SelectedDifficulty);
            _key = new[] { (byte)_songId, (byte)(_songId >> 8), _flag };
            _aimed = true;
            Show(Memory.Ptr(modal + TitleBlock), Caption);
            Show(Memory.Ptr(modal + BodyBlock), Question);
            _asked = true;
        }
        catch (Exception e) { Fail(ModLog.Describe(e)); }
    }

    /// <summary>The sheet was confirmed: once this row's question was asked, the chart's scores go.</summary>
    private static void AfterConfirm(Il2CppObjectBase __instance)
    {
        try
        {
            if (!_asked || !Ours(__instance)) return;
            _asked = false;
            Forget();
        }
        catch (Exception e) { Fail(ModLog.Describe(e)); }
    }

    // The game's rows carry their own action; this row's handler has none.
    private static bool Ours(Il2CppObjectBase handler)
    {
        nint self = HarmonyHooks.Pointer(handler);
        return Memory.LooksLikeObject(self) && Memory.Ptr(self + ClosureAction) == IntPtr.Zero;
    }

    /// <summary>The picked song list item, or zero.</summary>
    private static nint Picked()
    {
        nint screen = FieldResolver.ClassPointer("ResultsScreen");
        screen = screen == IntPtr.Zero ? IntPtr.Zero : Memory.Ptr(FieldResolver.Statics(screen));
        nint item = Memory.LooksLikeObject(screen) ? Memory.Ptr(screen + SongList) : IntPtr.Zero;
        return Memory.LooksLikeObject(item) ? item : IntPtr.Zero;
    }

    // A text block shows the words in its heading text.
    private static void Show(nint block, string words)
    {
        if (Memory.LooksLikeObject(block))
            _setText(Memory.Ptr(block + HeadingText), IL2CPP.ManagedStringToIl2Cpp(words), words.Length);
    }

    /// <summary>Resolves the native helpers; false while any is missing.</summary>
    private static bool Resolve()
    {
        if (_addRow != null) return true;
        nint image = GameAssembly.Base;
        nint create = MethodResolver.ByRuntime(TextClass, "Create", GameImage, TextNamespace);
        nint set = MethodResolver.ByRuntime(TextClass, "SetText", GameImage, TextNamespace);
        if (image == IntPtr.Zero || create == IntPtr.Zero || set == IntPtr.Zero) return false;
        _createText = (delegate* unmanaged[Cdecl]<nint, nint, nint>)create;
        _setText = (delegate* unmanaged[Cdecl]<nint, nint, int, void>)set;
        // An entry that only jumps on is followed to the builder itself.
        nint entry = image + RvaAddRow;
        nint builder = NativeEntry.JumpTarget(entry);
        _addRow = (delegate* unmanaged[Cdecl]<nint, nint, nint, nint, void>)(builder != IntPtr.Zero ? builder : entry);
        return true;
    }

    /// <summary>The method info of the history list's generic method.</summary>
    private static nint Generic(string name, int parameters)
    {
        nint history = ScoreStore.Ready ? Memory.Ptr(ScoreStore.Table + ResultsHistory) : IntPtr.Zero;
        return history == IntPtr.Zero ? IntPtr.Zero
            : IL2CPP.il2cpp_class_get_method_from_name(IL2CPP.il2cpp_object_get_class(history), name, parameters);
    }

    private static void ForgetHistory(nint table, ushort song, byte flag)
    {
        if (!HistoryMethods())
        {
            ModLog.Error("clear score: the score history's methods were not found; its entries stay");
            return;
        }
        nint history = Memory.Ptr(table + ResultsHistory);
        // From the end, so a removal moves none of the entries still to be read.
        for (int i = _length(history) - 1; i >= 0; i--)
        {
            nint result = _item(history, i);
            if (*(ushort*)(result + ResultSong) == song && *(byte*)(result + ResultDifficulty) == flag)
                _removeAt(history, i);
        }
    }

    private static void ForgetHighscore(nint table, byte[] key)
    {
        nint highscores = Memory.Ptr(table + ResultsHighscores);
        nint stored = ScoreKeys.Stored(highscores, key);
        if (stored == IntPtr.Zero) return; // the chart has no high score
        NativeArray.Invoke(highscores, "Remove", out string reason, stored);
        if (reason != null) ModLog.Error("clear score: the high score could not be removed: " + reason);
    }
}
