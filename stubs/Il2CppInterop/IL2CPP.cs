// Stand-in for Il2CppInterop's IL2CPP runtime API: the game's classes, objects, strings and
// method infos live in native memory (NativeMemory), laid out as IL2CPP lays them out; the
// stand-in game defines them through Runtime.Il2CppRegistry.
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.Runtime;

namespace Il2CppInterop.Runtime;

public static unsafe class IL2CPP
{
    public static nint il2cpp_domain_get() => Il2CppRegistry.Domain;

    public static nint* il2cpp_domain_get_assemblies(nint domain, ref uint size)
    {
        size = (uint)Il2CppRegistry.Images.Count;
        return (nint*)Il2CppRegistry.AssemblyTable;
    }

    // An image stands for its own assembly.
    public static nint il2cpp_assembly_get_image(nint assembly) => assembly;

    public static uint il2cpp_image_get_class_count(nint image) =>
        Il2CppRegistry.ImageOf(image) is { } i ? (uint)i.Classes.Count : 0;

    public static nint il2cpp_image_get_class(nint image, uint index) =>
        Il2CppRegistry.ImageOf(image) is { } i && index < i.Classes.Count ? i.Classes[(int)index].Pointer : 0;

    public static nint il2cpp_class_from_name(nint image, string namespaze, string name) =>
        Il2CppRegistry.ImageOf(image)?.Classes.Find(c => c.Namespace == namespaze && c.Name == name)?.Pointer ?? 0;

    public static nint GetIl2CppClass(string assemblyName, string namespaze, string className)
    {
        foreach (Il2CppRegistry.Image image in Il2CppRegistry.Images)
            if (image.Name == assemblyName)
                return il2cpp_class_from_name(image.Pointer, namespaze, className);
        return 0;
    }

    public static string il2cpp_class_get_name_(nint klass) => Il2CppRegistry.ClassOf(klass)?.Name;

    public static bool il2cpp_class_is_valuetype(nint klass) => Il2CppRegistry.ClassOf(klass)?.ValueType ?? false;

    public static nint il2cpp_class_get_element_class(nint klass) => Il2CppRegistry.ClassOf(klass)?.Element ?? 0;

    public static int il2cpp_array_element_size(nint arrayClass) => Il2CppRegistry.ClassOf(arrayClass)?.ElementSize ?? 0;

    /// <summary>
    /// Does nothing here, unlike IL2CPP, which runs the class's static constructor the first time
    /// it is asked.
    /// </summary>
    public static void il2cpp_runtime_class_init(nint klass) { }

    public static nint il2cpp_object_get_class(nint obj) => obj == 0 ? 0 : *(nint*)obj;

    public static nint il2cpp_class_get_field_from_name(nint klass, string name) =>
        Il2CppRegistry.ClassOf(klass) is { } c && c.Fields.TryGetValue(name, out nint f) ? f : 0;

    public static uint il2cpp_field_get_offset(nint field) => *(uint*)(field + Il2CppRegistry.FieldOffset);

    /// <summary>A parameter count of -1 takes the first method of that name.</summary>
    public static nint il2cpp_class_get_method_from_name(nint klass, string name, int argsCount)
    {
        if (Il2CppRegistry.ClassOf(klass) is not { } c)
            return 0;
        foreach (Il2CppRegistry.Method m in c.Methods)
            if (m.Name == name && (argsCount < 0 || m.Parameters == argsCount))
                return m.Info;
        return 0;
    }

    /// <summary>Calls the handler registered for the method; a handler that throws raises an IL2CPP exception.</summary>
    public static nint il2cpp_runtime_invoke(nint method, nint obj, void** param, ref nint exc)
    {
        exc = 0;
        if (!Il2CppRegistry.Invokers.TryGetValue(method, out Il2CppRegistry.Method m) || m.Invoke == null)
        {
            exc = Il2CppRegistry.Raise("MissingMethodException", "no invoker");
            return 0;
        }
        try { return m.Invoke(obj, (nint*)param); }
        catch (Exception e)
        {
            exc = Il2CppRegistry.Raise(e.GetType().Name, e.Message);
            return 0;
        }
    }

    public static nint il2cpp_object_new(nint klass) => Il2CppRegistry.New(klass);

    public static nint ManagedStringToIl2Cpp(string str)
    {
        if (str == null)
            return 0;
        nint s = Il2CppRegistry.Alloc(0x14 + 2 * (str.Length + 1));
        *(nint*)s = Il2CppRegistry.StringClass;
        *(int*)(s + 0x10) = str.Length;
        fixed (char* c = str)
            Buffer.MemoryCopy(c, (void*)(s + 0x14), 2 * str.Length, 2 * str.Length);
        return s;
    }

    public static string Il2CppStringToManaged(nint il2CppString) =>
        il2CppString == 0 ? null : new string((char*)(il2CppString + 0x14), 0, *(int*)(il2CppString + 0x10));
}
