using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace CustomSong;

/// <summary>
/// The game's IL2CPP arrays: length at 0x18, elements from 0x20.
/// </summary>
internal static unsafe class NativeArray
{
    private const int LengthAt = 0x18;
    private const int ElementsAt = 0x20;

    /// <summary>Zero for a zero array.</summary>
    internal static int Length(nint array) => array == IntPtr.Zero ? 0 : (int)*(long*)(array + LengthAt);

    internal static nint At(nint array, int index, int size = 8) => array + ElementsAt + index * size;

    internal static nint Get(nint array, int index) => *(nint*)At(array, index);

    internal static void Set(nint array, int index, nint value) => *(nint*)At(array, index) = value;

    /// <summary>A new array of the same class holding the old one's elements, then zeros up to length.</summary>
    internal static nint Grow(nint array, int length, int size = 8)
    {
        nint grown = Il2CppArrayBase.New(IL2CPP.il2cpp_object_get_class(array), length, size);
        long bytes = (long)Math.Min(Length(array), length) * size;
        Buffer.MemoryCopy((void*)At(array, 0), (void*)At(grown, 0), bytes, bytes);
        return grown;
    }

    /// <summary>The method's result, or zero with the raised message in reason.</summary>
    internal static nint Invoke(nint obj, string name, out string reason, params nint[] args)
    {
        reason = null;
        nint method = obj == IntPtr.Zero ? IntPtr.Zero
            : IL2CPP.il2cpp_class_get_method_from_name(IL2CPP.il2cpp_object_get_class(obj), name, args.Length);
        if (method == IntPtr.Zero)
        {
            reason = name + " could not be found";
            return IntPtr.Zero;
        }
        nint exception = IntPtr.Zero;
        nint result;
        fixed (nint* p = args)
            result = IL2CPP.il2cpp_runtime_invoke(method, obj, (void**)p, ref exception);
        if (exception != IntPtr.Zero)
            reason = name + " raised: " + Raised.Text(exception);
        return result;
    }
}
