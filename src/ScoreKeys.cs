using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;

namespace CustomSong;

/// <summary>
/// Rewrites the song ids under which custom songs' score records are stored,
/// so that records saved under an earlier build's ids are found again.
/// </summary>
internal static unsafe class ScoreKeys
{
    internal static long Refiled;

    private const string Records = "GameResultsV4.highscores";
    private const string KeyCollection = "Dictionary.KeyCollection";
    private const string ValueCollection = "Dictionary.ValueCollection";

    private static void MigrateFailed(string why) =>
        ModLog.Error("the custom results' stored song ids could not be rewritten, so scores recorded under an earlier " +
                     "build's ids will not be found: " + why);
    private static nint Method(nint klass, string name, int parameters, string on)
    {
        // A zero class yields zero without calling the runtime, and still logs.
        var method = klass == IntPtr.Zero ? IntPtr.Zero : Il2CppInterop.Runtime.IL2CPP.il2cpp_class_get_method_from_name(klass, name, parameters);
        // Callers get zero back and must check it before invoking.
        if (method == IntPtr.Zero) ModLog.Error(on + "." + name + ": no method by that name in this build");
        return method;
    }

    // A high score's key is a byte array: the song id's low and high byte, then the difficulty.
    private static ushort IdOf(nint key) => (ushort)(*(byte*)NativeArray.At(key, 0, 1) | *(byte*)NativeArray.At(key, 1, 1) << 8);

    /// <summary>The song ids of the stored high scores; none when the dictionary cannot be read.</summary>
    internal static List<ushort> Ids(nint highscores)
    {
        List<ushort> ids = new List<ushort>();
        if (Entries(highscores, out nint keys, out _))
            for (int i = 0; i < NativeArray.Length(keys); i++)
                ids.Add(IdOf(NativeArray.Get(keys, i)));
        return ids;
    }

    /// <summary>
    /// Each high score whose song id moved is removed and added again under a key with the new id.
    /// All removals come first, so two songs that swap ids do not collide.
    /// </summary>
    internal static void Rewrite(nint highscores, Dictionary<ushort, ushort> moved)
    {
        if (!Entries(highscores, out nint keys, out nint values))
            return;
        nint klass = IL2CPP.il2cpp_object_get_class(highscores);
        nint remove = Method(klass, "Remove", 1, Records);
        nint add = Method(klass, "Add", 2, Records);
        if (remove == IntPtr.Zero || add == IntPtr.Zero)
            return;
        List<(nint Key, int Score)> again = new();
        for (int i = 0; i < NativeArray.Length(keys); i++)
        {
            nint key = NativeArray.Get(keys, i);
            if (!moved.TryGetValue(IdOf(key), out ushort to))
                continue;
            if (!Call(remove, highscores, key))
                return;
            nint rewritten = NativeArray.Grow(key, NativeArray.Length(key), 1);
            *(ushort*)NativeArray.At(rewritten, 0, 1) = to;
            again.Add((rewritten, *(int*)NativeArray.At(values, i, 4)));
        }
        foreach ((nint key, int score) in again)
        {
            int value = score;
            if (!Call(add, highscores, key, (nint)(&value)))
                return;
            Refiled++;
        }
    }

    /// <summary>The stored key with these bytes, or zero.</summary>
    internal static nint Stored(nint highscores, byte[] key)
    {
        if (Entries(highscores, out nint keys, out _))
            for (int i = 0; i < NativeArray.Length(keys); i++)
            {
                nint stored = NativeArray.Get(keys, i);
                if (new ReadOnlySpan<byte>((void*)NativeArray.At(stored, 0, 1), NativeArray.Length(stored)).SequenceEqual(key))
                    return stored;
            }
        return IntPtr.Zero;
    }

    /// <summary>The dictionary's keys and values copied out, index for index.</summary>
    private static bool Entries(nint highscores, out nint keys, out nint values)
    {
        keys = values = IntPtr.Zero;
        if (highscores == IntPtr.Zero)
            return false;
        nint getCount = Method(IL2CPP.il2cpp_object_get_class(highscores), "get_Count", 0, Records);
        nint keyView = Get(highscores, "get_Keys");
        nint valueView = Get(highscores, "get_Values");
        if (getCount == IntPtr.Zero || keyView == IntPtr.Zero || valueView == IntPtr.Zero)
            return false;
        if (!Call(getCount, highscores, out nint boxed))
            return false;
        int n = *(int*)(boxed + 0x10);
        keys = Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase.New(IL2CPP.il2cpp_object_get_class(keyView), n);
        values = Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase.New(IL2CPP.il2cpp_object_get_class(valueView), n, 4);
        int start = 0;
        return Call(Method(IL2CPP.il2cpp_object_get_class(keyView), "CopyTo", 2, KeyCollection), keyView, keys, (nint)(&start))
            && Call(Method(IL2CPP.il2cpp_object_get_class(valueView), "CopyTo", 2, ValueCollection), valueView, values, (nint)(&start));
    }

    private static nint Get(nint highscores, string getter)
    {
        nint method = Method(IL2CPP.il2cpp_object_get_class(highscores), getter, 0, Records);
        return method != IntPtr.Zero && Call(method, highscores, out nint view) ? view : IntPtr.Zero;
    }

    private static bool Call(nint method, nint self, params nint[] args) => Call(method, self, out _, args);

    /// <summary>False, logged, when the method is missing or raises.</summary>
    private static bool Call(nint method, nint self, out nint result, params nint[] args)
    {
        result = IntPtr.Zero;
        if (method == IntPtr.Zero)
            return false;
        nint exception = IntPtr.Zero;
        fixed (nint* p = args)
            result = IL2CPP.il2cpp_runtime_invoke(method, self, (void**)p, ref exception);
        if (exception == IntPtr.Zero)
            return true;
        MigrateFailed(Raised.Text(exception));
        return false;
    }
}
