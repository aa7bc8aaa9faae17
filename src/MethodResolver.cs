using Il2CppInterop.Runtime;

namespace CustomSong;

/// <summary>
/// The game's compiled methods found through the runtime's metadata.
/// </summary>
internal static unsafe class MethodResolver
{
    /// <summary>
    /// The code pointer of the method's info (its first word), or zero when the class or method
    /// is absent.
    /// </summary>
    internal static nint ByRuntime(string klass, string method, string image, string namespaze)
    {
        nint type = IL2CPP.GetIl2CppClass(image, namespaze, klass);
        if (type == IntPtr.Zero) return IntPtr.Zero;
        nint info = IL2CPP.il2cpp_class_get_method_from_name(type, method, -1);
        return Memory.Ptr(info);
    }

    /// <summary>The class of that namespace and name in any loaded image, or zero.</summary>
    internal static nint ClassByFullName(string namespaze, string name)
    {
        uint count = 0;
        nint* assemblies = IL2CPP.il2cpp_domain_get_assemblies(IL2CPP.il2cpp_domain_get(), ref count);
        for (uint a = 0; a < count; a++)
        {
            nint klass = IL2CPP.il2cpp_class_from_name(IL2CPP.il2cpp_assembly_get_image(assemblies[a]), namespaze, name);
            if (klass != IntPtr.Zero) return klass;
        }
        return IntPtr.Zero;
    }
}
