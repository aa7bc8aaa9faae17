using Il2CppInterop.Runtime;
using UnityEngine;

namespace CustomSong;

internal static partial class AutoRow
{
    // The game's image, and the namespaces of the STYLE screen's classes and of its texts.
    private const string GameImage = "Game.dll";
    private const string Screens = "ifapp.Game.Scenes";
    private const string Widgets = "ifapp.Game.UI";

    /// <summary>Every frame: adds the row to a pending panel and keeps it up to date.</summary>
    internal static unsafe void Tick()
    {
        if (_failed)
            return;
        try
        {
            if (_pending != IntPtr.Zero && !Add())
                return;
            if (!Present)
                return;
            Label();
            // The row's value follows the switch, whoever toggled it.
            if (*(int*)(_row + _barValue) != (AutoSwitch.On ? 1 : 0))
                Apply();
        }
        catch (Exception e) { Fail(ModLog.Describe(e)); }
    }

    // The game's own row is copied below the others and wired to the game's handlers as its own.
    private static unsafe bool Add()
    {
        nint panel = _pending;
        _pending = IntPtr.Zero;
        if (!Resolve())
            return false;
        nint source = Memory.Ptr(panel + _panelSource);
        nint anchor = Memory.Ptr(panel + _panelAnchor);
        if (!Memory.LooksLikeObject(source) || !Memory.LooksLikeObject(anchor))
            return Fail("the STYLE panel holds no row to copy");
        Transform list = new Transform(anchor);
        GameObject clone = UnityEngine.Object.Instantiate(new Component(source).gameObject, list);
        clone.name = Title;
        nint row = Find(clone, ClassName(source));
        if (row == IntPtr.Zero)
            return Fail("the copied row has no " + ClassName(source));
        _panel = panel;
        _clone = clone.Pointer;
        _row = row;
        _labelled = false;
        int index = list.childCount - 1;
        *(int*)(_row + _barIndex) = index;
        *(int*)(_row + _barValue) = AutoSwitch.On ? 1 : 0;
        _wire(panel, _row, Memory.Ptr(_row + _barButtons), index, IntPtr.Zero);
        return true;
    }

    // The game's helpers, looked up by name once.
    private static unsafe bool Resolve()
    {
        if (_resolved)
            return true;
        _wire = (delegate* unmanaged[Cdecl]<nint, nint, nint, nint, nint, void>)
            MethodResolver.ByRuntime("StylePanel", "WireBar", GameImage, Screens);
        _showTooltip = (delegate* unmanaged[Cdecl]<nint, int, float, nint, void>)
            MethodResolver.ByRuntime("StylePanel", "ShowTooltip", GameImage, Screens);
        _hideTooltip = (delegate* unmanaged[Cdecl]<nint, nint, void>)
            MethodResolver.ByRuntime("StylePanel", "HideTooltip", GameImage, Screens);
        if (_wire == null || _showTooltip == null || _hideTooltip == null || TextSetter() == IntPtr.Zero)
            return Fail("the STYLE screen's helpers were not found");
        _resolved = true;
        return true;
    }

    // The row's value and captions show the switch.
    private static unsafe void Apply()
    {
        if (!Present)
            return;
        *(int*)(_row + _barValue) = AutoSwitch.On ? 1 : 0;
        WriteCaptions();
    }

    /// <summary>Shows the row's tooltip.</summary>
    internal static unsafe void Describe()
    {
        nint tooltip = Memory.Ptr(_panel + _panelTooltip);
        if (!Present || !Memory.LooksLikeObject(tooltip))
            return;
        Write(Text(tooltip), TooltipText);
        _showTooltip(tooltip, *(int*)(_row + _barIndex), DefaultPitch, IntPtr.Zero);
    }

    /// <summary>Hides the row's tooltip.</summary>
    internal static unsafe void Conceal()
    {
        nint tooltip = Memory.Ptr(_panel + _panelTooltip);
        if (Present && Memory.LooksLikeObject(tooltip))
            _hideTooltip(tooltip, IntPtr.Zero);
    }

    /// <summary>Writes the row's title; returns how many texts were written.</summary>
    private static int WriteTitle() => Write(Text(Memory.Ptr(_row + _barTitle)), Title) ? 1 : 0;

    // Every text of the row but its title shows ON or OFF.
    private static void WriteCaptions()
    {
        nint title = Text(Memory.Ptr(_row + _barTitle));
        string caption = AutoSwitch.On ? OnCaption : OffCaption;
        foreach (nint text in Texts())
        {
            if (text != title)
                Write(text, caption);
        }
    }

    // The texts of every text-typed Constrained2D under a game object.
    private static List<nint> Texts(GameObject root)
    {
        List<nint> found = new List<nint>();
        foreach (nint c2d in C2Ds(root))
        {
            nint text = Text(c2d);
            if (text != IntPtr.Zero)
                found.Add(text);
        }
        return found;
    }

    // A Constrained2D's text, or zero when it is no text.
    private static unsafe nint Text(nint c2d)
    {
        if (!Memory.LooksLikeObject(c2d) || *(byte*)(c2d + _c2dType) != TextType)
            return IntPtr.Zero;
        nint text = Memory.Ptr(c2d + _c2dText);
        return Memory.LooksLikeObject(text) ? text : IntPtr.Zero;
    }

    // The game's text setter, FastText.SetTextParameters, looked up until found.
    private static nint TextSetter()
    {
        if (_setTextParameters != IntPtr.Zero)
            return _setTextParameters;
        nint text = MethodResolver.ClassByFullName(Widgets, "FastText");
        return _setTextParameters = text == IntPtr.Zero ? IntPtr.Zero : IL2CPP.il2cpp_class_get_method_from_name(text, "SetTextParameters", 1);
    }

    /// <summary>Stages the words as the text's direct parameter and hands it to the game's own setter.</summary>
    internal static unsafe bool Write(nint text, string words)
    {
        if (text == IntPtr.Zero || TextSetter() == IntPtr.Zero)
            return false;
        // stackalloc zeroes the block: the keys and runtime slots start clear.
        byte* block = stackalloc byte[TextParametersSize];
        *(int*)(block + TextParamKey) = 0;
        *(int*)(block + TextParamLayout) = TextLayoutDirect;
        *(nint*)(block + TextParam0String) = IL2CPP.ManagedStringToIl2Cpp(words);
        *(int*)(block + TextParam0Length) = words.Length;
        nint arg = (nint)block;
        Invoke(_setTextParameters, text, &arg, "text");
        return true;
    }

    /// <summary>The byte at `index` of the byte table whose pointer is at `field` in the statics.</summary>
    private static unsafe byte Byte(nint statics, int field, int index)
    {
        nint table = statics == IntPtr.Zero ? IntPtr.Zero : Memory.Ptr(statics + field);
        return table == IntPtr.Zero ? (byte)0 : *(byte*)(table + index);
    }

    /// <summary>The word at `index` of the word table whose pointer is at `field` in the statics.</summary>
    private static unsafe ushort Word(nint statics, int field, int index)
    {
        nint table = statics == IntPtr.Zero ? IntPtr.Zero : Memory.Ptr(statics + field);
        return table == IntPtr.Zero ? (ushort)0 : *(ushort*)(table + index);
    }
}
