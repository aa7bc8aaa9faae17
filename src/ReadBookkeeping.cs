/*
 * Finds three field offsets by name on first use and caches both outcomes, so the lookup and its
 * error message each happen at most once per process. The counters are left for other code to
 * update.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Il2CppInterop.Runtime;

namespace CustomSong;

/// <summary>
/// Keeps the native read bookkeeping consistent once the mod serves an entry at offset 0.
/// </summary>
internal static class ReadBookkeeping
{
    private const int NotReading = 2;

    private static bool _fieldsResolved, _fieldsMissing;
    internal static long Skipped, NotTaken, Released;

    private static nint _statics;
    private static nint _remove;
    private static nint _removeInfo;
    private static nint _contains;
    private static nint _containsInfo;
    private static bool _ready;
    private static bool _warned;

    private static int FieldDispatched = -1;
    private static int FieldCancelled = -1;
    private static int FieldState = -1;

    // Resolved once, by name.
    private static bool ResolveFields()
    {
        if (_fieldsResolved)
        {
            return true;
        }
        if (_fieldsMissing)
        {
            return false;
        }
        FieldDispatched = FieldResolver.Field("_hF", "_vSA");
        FieldCancelled = FieldResolver.Field("_hF", "_VSA");
        FieldState = FieldResolver.Field("_hF", "_tSA");
        // If any one of the three is missing, all three are treated as unusable for the rest of
        // the run.
        if (FieldDispatched < 0 || FieldCancelled < 0 || FieldState < 0)
        {
            _fieldsMissing = true;
            ModLog.Error("the read bookkeeping's fields could not be read by name in this build; a"
                + " served read will not release its block");
            return false;
        }
        _fieldsResolved = true;
        return true;
    }

    /// <summary>
    /// The attribute removes calls in builds without DEBUG; in DEBUG builds only the first call
    /// sets the flag.
    /// </summary>
    [Conditional("DEBUG")]
    private static void Report(string why)
    {
        if (_warned)
        {
            return;
        }
        _warned = true;
    }
}
