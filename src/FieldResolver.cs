using Il2CppInterop.Runtime;

namespace CustomSong;

/// <summary>
/// The game's fields and classes looked up by their (obfuscated) names in the runtime's metadata.
/// </summary>
internal static unsafe class FieldResolver
{
    /// <summary>IL2CPP keeps a class's static-field block at this offset of the class.</summary>
    private const int ClassStaticFields = 0xB8;

    /// <summary>The field's offset, or -1 when the class or field is absent.</summary>
    internal static int Field(string klass, string field) => Lookup(klass, field);

    /// <summary>The field's offset, or negative when the class or field is absent.</summary>
    internal static int Lookup(string type, string field)
    {
        nint klass = ClassPointer(type);
        if (klass == IntPtr.Zero) return -1;
        nint info = IL2CPP.il2cpp_class_get_field_from_name(klass, field);
        return info == IntPtr.Zero ? -1 : (int)IL2CPP.il2cpp_field_get_offset(info);
    }

    /// <summary>The first class of that bare name in any loaded image, or zero.</summary>
    internal static nint ClassPointer(string name)
    {
        uint count = 0;
        nint* assemblies = IL2CPP.il2cpp_domain_get_assemblies(IL2CPP.il2cpp_domain_get(), ref count);
        for (uint a = 0; a < count; a++)
        {
            nint image = IL2CPP.il2cpp_assembly_get_image(assemblies[a]);
            uint classes = IL2CPP.il2cpp_image_get_class_count(image);
            for (uint c = 0; c < classes; c++)
            {
                nint klass = IL2CPP.il2cpp_image_get_class(image, c);
                if (IL2CPP.il2cpp_class_get_name_(klass) == name) return klass;
            }
        }
        return IntPtr.Zero;
    }

    /// <summary>The class's static-field block, or zero.</summary>
    internal static nint Statics(nint klass) => Memory.Ptr(klass + ClassStaticFields);
}
