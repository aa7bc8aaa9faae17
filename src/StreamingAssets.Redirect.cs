using Il2CppInterop.Runtime;

namespace CustomSong;

internal static unsafe partial class StreamingAssets
{
    // The game's asset manager: a catalogue of the files it reads whole, as four parallel arrays.
    private const string Manager = "AssetManager";

    /// <summary>
    /// The asset manager's fields, resolved once by name, and its instance; false when either is
    /// missing.
    /// </summary>
    internal static bool Resolve()
    {
        if (!_fieldsAsked)
        {
            _fieldsAsked = true;
            FieldFiles = FieldResolver.Field(Manager, "Files");
            FieldLengths = FieldResolver.Field(Manager, "Lengths");
            FieldFlags = FieldResolver.Field(Manager, "Flags");
            FieldChunks = FieldResolver.Field(Manager, "Chunks");
            SingletonField = FieldResolver.Field(Manager, "Instance");
            _fieldsMissing = FieldFiles < 0 || FieldLengths < 0 || FieldFlags < 0 || FieldChunks < 0 || SingletonField < 0;
        }
        if (_fieldsMissing)
            return false;
        nint instance = Memory.Ptr(FieldResolver.Statics(FieldResolver.ClassPointer(Manager)) + SingletonField);
        // A new manager starts its free-slot search from the beginning.
        if (instance != _manager)
            _next = 0;
        _manager = instance;
        return _manager != IntPtr.Zero && Memory.Ptr(_manager + FieldFiles) != IntPtr.Zero;
    }

    /// <summary>
    /// Adds the mod's own file as an entry named by its full path, in no chunk of the game's archive,
    /// so that a whole-file read of that name reads the file itself. A name already there is updated.
    /// </summary>
    internal static bool Register(string path, int flags, out string reason)
    {
        reason = null;
        if (!Resolve())
        {
            reason = "the game's asset manager could not be reached";
            return false;
        }
        int slot = Find(path);
        if (slot == None)
        {
            nint files = Memory.Ptr(_manager + FieldFiles);
            while (_next < NativeArray.Length(files) && NativeArray.Get(files, _next) != IntPtr.Zero)
                _next++;
            if (_next == NativeArray.Length(files))
                GrowTo(Math.Max(8, _next * 2));
            slot = _next++;
        }
        NativeArray.Set(Memory.Ptr(_manager + FieldFiles), slot, IL2CPP.ManagedStringToIl2Cpp(path));
        *(long*)NativeArray.At(Memory.Ptr(_manager + FieldLengths), slot) = new FileInfo(path).Length;
        *(int*)NativeArray.At(Memory.Ptr(_manager + FieldFlags), slot, 4) = flags;
        *(int*)NativeArray.At(Memory.Ptr(_manager + FieldChunks), slot, 4) = None;
        return true;
    }

    private static int Find(string name)
    {
        nint files = Memory.Ptr(_manager + FieldFiles);
        for (int i = 0; i < NativeArray.Length(files); i++)
            if (IL2CPP.Il2CppStringToManaged(NativeArray.Get(files, i)) == name)
                return i;
        return None;
    }

    /// <summary>The four arrays grow together, so an index means the same entry in each.</summary>
    private static void GrowTo(int length)
    {
        *(nint*)(_manager + FieldFiles) = NativeArray.Grow(Memory.Ptr(_manager + FieldFiles), length);
        *(nint*)(_manager + FieldLengths) = NativeArray.Grow(Memory.Ptr(_manager + FieldLengths), length);
        *(nint*)(_manager + FieldFlags) = NativeArray.Grow(Memory.Ptr(_manager + FieldFlags), length, 4);
        *(nint*)(_manager + FieldChunks) = NativeArray.Grow(Memory.Ptr(_manager + FieldChunks), length, 4);
    }
}
