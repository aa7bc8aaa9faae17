using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace CustomSong;

/// <summary>
/// Redirects whole-file reads and their metadata for the mod's own files.
/// </summary>
internal static partial class StreamingAssets
{
    private static bool _fieldsAsked;
    private static bool _fieldsMissing;

    /// <summary>
    /// Marks an index that refers to no entry.
    /// </summary>
    private const int None = -1;

    private static nint _manager;
    private static int _next;

    /// <summary>
    /// -1 until resolved by name.
    /// </summary>
    private static int FieldFiles = -1, FieldLengths = -1, FieldFlags = -1, FieldChunks = -1;
    private static int SingletonField = -1;
}
