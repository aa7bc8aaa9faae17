// Stand-in for the IL2CPP runtime's metadata: images, classes, fields and method infos as native
// blocks, with the managed entry behind each. A class block keeps its image at 0x00, its name and
// namespace (UTF-8) at 0x10 and 0x18 and its static-field block at 0xB8, as IL2CPP's class does; a
// field info keeps its offset at 0x18; a method info starts with the method's code pointer.
using System.Runtime.InteropServices;
using System.Text;

namespace Il2CppInterop.Runtime.Runtime;

public static unsafe class Il2CppRegistry
{
    public const int StaticFields = 0xB8;
    public const int FieldOffset = 0x18;
    private const int ClassBlock = 0x100;

    public delegate nint Invoker(nint self, nint* args);

    public sealed class Image
    {
        public nint Pointer;
        public string Name;
        public readonly List<Class> Classes = new();
    }

    public sealed class Class
    {
        public nint Pointer;
        public Image Image;
        public string Namespace, Name;
        public bool ValueType;
        public int InstanceSize;
        public nint Statics;
        public nint Element;    // an array class's element class and the bytes one element takes
        public int ElementSize;
        public readonly Dictionary<string, nint> Fields = new();
        public readonly List<Method> Methods = new();
    }

    public sealed class Method
    {
        public nint Info;
        public string Name;
        public int Parameters;
        public Invoker Invoke;
    }

    public static readonly List<Image> Images = new();
    private static readonly Dictionary<nint, Class> _classes = new();
    internal static readonly Dictionary<nint, Method> Invokers = new();
    internal static nint Domain = Alloc(16);
    internal static nint AssemblyTable;

    public static nint StringClass { get; private set; }
    private static nint _exceptionClass;

    static Il2CppRegistry()
    {
        Image corlib = DefineImage("mscorlib.dll");
        StringClass = DefineClass(corlib, "System", "String", 0x18);
        _exceptionClass = DefineClass(corlib, "System", "Exception", 0x20);
        AddField(_exceptionClass, "_message", 0x18);
    }

    /// <summary>
    /// Memory from NativeMemory.AllocZeroed is zeroed and never collected, unlike IL2CPP's
    /// garbage-collected heap.
    /// </summary>
    public static nint Alloc(int size) => (nint)NativeMemory.AllocZeroed((nuint)size);

    private static nint Utf8(string s)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(s + "\0");
        nint p = Alloc(bytes.Length);
        Marshal.Copy(bytes, 0, p, bytes.Length);
        return p;
    }

    public static Image DefineImage(string name)
    {
        Image found = Images.Find(i => i.Name == name);
        if (found != null)
            return found;
        Image image = new Image { Pointer = Alloc(16), Name = name };
        Images.Add(image);
        AssemblyTable = Alloc(IntPtr.Size * Images.Count);
        for (int i = 0; i < Images.Count; i++)
            ((nint*)AssemblyTable)[i] = Images[i].Pointer;
        return image;
    }

    public static Image ImageOf(nint pointer) => Images.Find(i => i.Pointer == pointer);

    public static Class ClassOf(nint klass) => klass != 0 && _classes.TryGetValue(klass, out Class c) ? c : null;

    public static nint DefineClass(Image image, string namespaze, string name, int instanceSize,
        bool valueType = false, int staticSize = 0)
    {
        nint klass = Alloc(ClassBlock);
        Class c = new Class
        {
            Pointer = klass, Image = image, Namespace = namespaze, Name = name,
            ValueType = valueType, InstanceSize = instanceSize,
            Statics = staticSize > 0 ? Alloc(staticSize) : 0,
        };
        *(nint*)klass = image.Pointer;
        *(nint*)(klass + 0x10) = Utf8(name);
        *(nint*)(klass + 0x18) = Utf8(namespaze);
        *(nint*)(klass + StaticFields) = c.Statics;
        image.Classes.Add(c);
        _classes[klass] = c;
        return klass;
    }

    public static void AddField(nint klass, string name, int offset)
    {
        // Only the name, parent and offset are written; the type slot at 0x08 stays zero, unlike a
        // real IL2CPP FieldInfo.
        nint field = Alloc(0x20);
        *(nint*)field = Utf8(name);
        *(nint*)(field + 0x10) = klass;
        *(int*)(field + FieldOffset) = offset;
        ClassOf(klass).Fields[name] = field;
    }

    /// <summary>A method info whose first word is its code pointer; the invoker serves il2cpp_runtime_invoke.</summary>
    public static nint AddMethod(nint klass, string name, int parameters, nint code, Invoker invoke = null)
    {
        nint info = Alloc(0x30);
        *(nint*)info = code;
        *(nint*)(info + 0x10) = Utf8(name);
        *(nint*)(info + 0x18) = klass;
        Method m = new Method { Info = info, Name = name, Parameters = parameters, Invoke = invoke };
        ClassOf(klass).Methods.Add(m);
        Invokers[info] = m;
        return info;
    }

    public static nint New(nint klass)
    {
        Class c = ClassOf(klass);
        // An object of a class not made here still gets a 16-byte header.
        nint obj = Alloc(Math.Max(0x10, c?.InstanceSize ?? 0x10));
        *(nint*)obj = klass;
        return obj;
    }

    internal static nint Raise(string type, string message)
    {
        // Every raised exception is of class System.Exception, with the type name folded into its
        // message as "type: message", where IL2CPP would raise an object of that exception's own
        // class.
        nint e = New(_exceptionClass);
        *(nint*)(e + 0x18) = IL2CPP.ManagedStringToIl2Cpp(type + ": " + message);
        return e;
    }
}
