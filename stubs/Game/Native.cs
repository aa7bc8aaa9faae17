// The native side of the stand-in game: its stand-in of the Win32 and GameAssembly exports
// (native/win32.c), the plug-in's imports mapped onto it, and the block that stands for the game's
// image (GameAssembly.dll), where methods hooked by RVA live at base + RVA.
using System.Reflection;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.Runtime;

namespace StandInGame;

internal static unsafe partial class Native
{
    private const int ImageSize = 0x1000000;
    private const int PeHeader = 0x40;
    private const int OptionalHeaderSize = 0xF0;
    private const int CodeStart = 0x1000;

    private static nint _library;

    /// <summary>The stand-in GameAssembly.dll image.</summary>
    internal static nint ImageBase { get; private set; }

    [LibraryImport("win32", StringMarshalling = StringMarshalling.Utf8)]
    internal static partial void standin_set_module(string name, nint handle);

    [LibraryImport("win32", StringMarshalling = StringMarshalling.Utf8)]
    internal static partial void standin_set_export(nint module, string name, nint fn);

    [LibraryImport("win32")]
    private static partial void standin_set_string_class(nint klass);

    internal static void Start()
    {
        string path = Path.Combine(AppContext.BaseDirectory, "libwin32.so");
        _library = NativeLibrary.Load(path);
        NativeLibrary.SetDllImportResolver(typeof(Native).Assembly, (name, _, _) => name == "win32" ? _library : 0);
        ImageBase = Il2CppRegistry.Alloc(ImageSize);
        WriteHeader((byte*)ImageBase);
        ChartPool.Build(ImageBase);
        standin_set_module("GameAssembly.dll", ImageBase);
        standin_set_string_class(Il2CppRegistry.StringClass);
    }

    // "MZ", e_lfanew at 60, "PE\0\0", NumberOfSections at +6, SizeOfOptionalHeader at +20, then the
    // section table: ".text" with its VirtualSize, VirtualAddress and Characteristics.
    private static void WriteHeader(byte* image)
    {
        *(ushort*)image = 0x5A4D;
        *(int*)(image + 60) = PeHeader;
        byte* pe = image + PeHeader;
        *(uint*)pe = 0x4550;
        *(ushort*)(pe + 4) = 0x8664;
        *(ushort*)(pe + 6) = 1;
        *(ushort*)(pe + 20) = OptionalHeaderSize;
        byte* section = pe + 24 + OptionalHeaderSize;
        System.Text.Encoding.ASCII.GetBytes(".text", new Span<byte>(section, 8));
        *(uint*)(section + 8) = ImageSize - CodeStart;
        *(uint*)(section + 12) = CodeStart;
        *(uint*)(section + 36) = 0x6000_0020; // code, execute, read
    }

    /// <summary>The plug-in's kernel32 and GameAssembly imports resolve to the stand-in.</summary>
    internal static void Resolve(Assembly plugin)
    {
        NativeLibrary.SetDllImportResolver(plugin, (name, _, _) =>
            name is "kernel32" or "kernel32.dll" or "GameAssembly" ? _library : 0);
    }
}
