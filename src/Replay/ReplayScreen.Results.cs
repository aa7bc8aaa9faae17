using System.Runtime.InteropServices;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;

namespace CustomSong.Replay;

internal static unsafe partial class ReplayScreen
{
    private const string InputNamespace = "ifapp.Game.System", InputClass = "InputManager";
    private const int ObjectFields = 0x10;

    /// <summary>The results screen's frame: a new screen is taken up with its retry button.</summary>
    private static void UpdatePostfix(Il2CppObjectBase __instance)
    {
        nint scene = HarmonyHooks.Pointer(__instance);
        if (scene == _scene || scene == nint.Zero) return;
        try
        {
            Forget();
            _scene = scene;
            _retry = Memory.Ptr(scene + FieldOffset(IL2CPP.il2cpp_object_get_class(scene), "_retryButton", RetryFallback));
            // The results a manual run left are kept for a replay to put back.
            if (!ReplayCore.Ran) _resultBlock = Copy(ResultsStatics(), ResultBlockSize);
            ReplayCore.ResultsScreenUp();
        }
        catch (Exception e)
        {
            if (!_labelWarned) ModLog.WarnRelease("replay: the results screen could not be read: " + ModLog.Describe(e));
            _labelWarned = true;
        }
    }

    /// <summary>A click: the retry button's may start a replay.</summary>
    private static void ClickedPrefix(Il2CppObjectBase __instance)
    {
        try
        {
            if (_retry != nint.Zero && HarmonyHooks.Pointer(__instance) == _retry) RetryStarting();
        }
        catch (Exception) { }
    }

    /// <summary>The story's encounter check after a play: a replay leaves what the recorded run left.</summary>
    private static void EncounterComputedPostfix(Il2CppObjectBase __instance)
    {
        nint self = HarmonyHooks.Pointer(__instance);
        if (!Memory.LooksLikeObject(self)) return;
        try
        {
            if (!ReplayCore.Ran) _encounterBlock = Copy(self + ObjectFields, EncounterBlockSize);
            else if (_encounterBlock != null) Marshal.Copy(_encounterBlock, 0, self + ObjectFields, EncounterBlockSize);
        }
        catch (Exception e)
        {
            if (!_encounterLogged) ModLog.WarnRelease("replay: the story's state could not be kept: " + ModLog.Describe(e));
            _encounterLogged = true;
        }
    }

    /// <summary>Puts back the results block the replay overwrote.</summary>
    internal static void RestoreResultBlock()
    {
        nint statics = ResultsStatics();
        if (_resultBlock != null && statics != nint.Zero) Marshal.Copy(_resultBlock, 0, statics, ResultBlockSize);
    }

    private static byte[] Copy(nint at, int size)
    {
        if (at == nint.Zero) return null;
        var bytes = new byte[size];
        Marshal.Copy(at, bytes, 0, size);
        return bytes;
    }

    /// <summary>Finds the texts on the retry button; false when there are none.</summary>
    private static bool ResolveTexts()
    {
        // Found once per screen, so the originals stay paired with their texts.
        if (_texts is { Length: > 0 }) return true;
        var list = new List<nint>();
        FromButton(list);
        _texts = list.ToArray();
        return _texts.Length > 0;
    }

    private static string GetText(nint text) => WidgetText.Read(text);

    /// <summary>Whether the game's keyboard state holds the key down.</summary>
    private static bool KeyDown(int key)
    {
        try
        {
            if (_inputClass == nint.Zero)
            {
                _inputClass = MethodResolver.ClassByFullName(InputNamespace, InputClass);
                if (_inputClass == nint.Zero) return false;
                _instanceOffset = FieldOffset(_inputClass, "Instance", InstanceFallback);
                _keyboardStateOffset = FieldOffset(_inputClass, "_keyboardState", KeyboardStateFallback);
            }
            nint statics = FieldResolver.Statics(_inputClass);
            nint input = statics == nint.Zero ? nint.Zero : Memory.Ptr(statics + _instanceOffset);
            nint state = Memory.LooksLikeObject(input) ? Memory.Ptr(input + _keyboardStateOffset) : nint.Zero;
            return Memory.LooksLikeObject(state) && key < NativeArray.Length(state) && *(byte*)NativeArray.At(state, key, 1) != 0;
        }
        catch (Exception) { return false; }
    }
}
