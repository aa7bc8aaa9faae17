using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace CustomSong;

static unsafe partial class BinaryReadback
{
    // The decoder's tuple: Item1, the note records.
    const int TupleNotes = 0x10;

    /// <summary>
    /// The game sees each note's plain line: the track and its group flags in the upper half of
    /// Line are the plug-in's, kept per seed by Publish. Carrier notes (type 3) keep theirs.
    /// </summary>
    internal static void NormalizeLines(nint tuple, string seed)
    {
        if (!Memory.LooksLikeObject(tuple))
            return;
        nint notes = Memory.Ptr(tuple + TupleNotes);
        if (!Memory.LooksLikeObject(notes))
            return;
        long count = *(long*)(notes + Il2CppArrayBase.Length);
        int normalized = 0;
        for (long i = 0; i < count; i++) {
            nint note = notes + Il2CppArrayBase.Elements + (nint)(i * NoteStride);
            long line = *(long*)(note + NoteLine);
            if (*(int*)(note + NoteType) == 3 || line >>> 32 == 0)
                continue;
            *(long*)(note + NoteLine) = line & 0xFFFF_FFFFL;
            normalized++;
        }
        ModLog.Info($"chart '{seed}': {normalized} note lines normalised");
    }
}
