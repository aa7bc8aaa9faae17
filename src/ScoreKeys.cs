using System;
using System.Collections.Generic;

namespace CustomSong;

/// <summary>
/// Rewrites the song ids under which custom songs' score records are stored,
/// so that records saved under an earlier build's ids are found again.
/// </summary>
internal static class ScoreKeys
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
}
