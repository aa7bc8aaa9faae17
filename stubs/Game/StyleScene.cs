// The game's STYLE settings screen: its panel (StylePanel) with the option rows (SettingsBar) under
// an anchor, a tooltip, each row's button wired to a closure of the row; the screen's setup at the
// image base + 0x6CBF20, the rows' pressed and hovered handlers at + 0x6D4A40 and + 0x6D1B70 (called
// through the detour table), and the helpers the screen's code uses (WireBar, ShowTooltip, HideTooltip).
// The texts are the game's Constrained2D with a FastText, which shows the string in its buffer.
// Commands: `style` opens the screen, `press <label>` presses a row (else a drawn button with that
// caption), `hover <label>` points at a row.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.Runtime;
using UnityEngine;

namespace StandInGame;

internal static partial class Game
{
    private static void StyleCommands()
    {
        StyleScene.Define();
        Commands["style"] = _ => { StyleScene.Open(); Frames(1); StyleScene.Print(); };
        Commands["press"] = words => { StyleScene.Press(string.Join(' ', words[1..])); Frames(2); StyleScene.Print(); };
        Commands["hover"] = words => { StyleScene.Hover(string.Join(' ', words[1..])); Frames(1); StyleScene.Print(); };
    }
}

internal static unsafe class StyleScene
{
    private const int RvaAwake = 0x6CBF20, RvaPressed = 0x6D4A40, RvaHovered = 0x6D1B70;
    private const string Scenes = "ifapp.Game.Scenes", Ui = "ifapp.Game.UI";

    // StylePanel, SettingsBar, the button's closure, UIButton, Constrained2D and FastText fields.
    private const int PanelSource = 0x58, PanelAnchor = 0x68, PanelTooltip = 0xC0;
    private const int BarButton = 0x28, BarTitle = 0x58, BarCaption = 0x60, BarIndex = 0x70, BarValue = 0x74, BarTooltip = 0x78;
    private const int ClosureIndex = 0x10, ClosureBar = 0x18;
    private const int ButtonClosure = 0x18;
    private const int C2dType = 0xEC, C2dText = 0x170, TextType = 4;
    private const int TextBuffer = 0x118;
    private const int ParamLayout = 0x04, ParamString = 0x10, LayoutDirect = 4;

    private static nint _panelClass, _barClass, _closureClass, _buttonClass, _c2dClass, _textClass;
    private static GameObject _screen;
    private static nint _panel, _hovered;

    internal static void Define()
    {
        Il2CppRegistry.Image image = Game.Image;
        _panelClass = Il2CppRegistry.DefineClass(image, Scenes, "StylePanel", 0xC8);
        Fields(_panelClass, ("_source", PanelSource), ("_anchor", PanelAnchor), ("_tooltip", PanelTooltip));
        Il2CppRegistry.AddMethod(_panelClass, "WireBar", 4, (nint)(delegate* unmanaged[Cdecl]<nint, nint, nint, nint, nint, void>)&WireBar);
        Il2CppRegistry.AddMethod(_panelClass, "ShowTooltip", 3, (nint)(delegate* unmanaged[Cdecl]<nint, int, float, nint, void>)&ShowTooltip);
        Il2CppRegistry.AddMethod(_panelClass, "HideTooltip", 1, (nint)(delegate* unmanaged[Cdecl]<nint, nint, void>)&HideTooltip);
        _barClass = Il2CppRegistry.DefineClass(image, Scenes, "SettingsBar", 0x80);
        Fields(_barClass, ("_button", BarButton), ("_title", BarTitle), ("_caption", BarCaption),
            ("_index", BarIndex), ("_value", BarValue), ("_tooltip", BarTooltip));
        _closureClass = Il2CppRegistry.DefineClass(image, Scenes, "SettingsBarClosure", 0x20);
        Fields(_closureClass, ("index", ClosureIndex), ("bar", ClosureBar));
        _buttonClass = Il2CppRegistry.DefineClass(image, Ui + ".Common", "UIButton", 0x20);
        Fields(_buttonClass, ("_closure", ButtonClosure));
        _c2dClass = Il2CppRegistry.DefineClass(image, Ui, "Constrained2D", 0x180);
        Fields(_c2dClass, ("_type", C2dType), ("_text", C2dText));
        _textClass = Il2CppRegistry.DefineClass(image, Ui, "FastText", 0x140);
        Fields(_textClass, ("_buffer", TextBuffer));
        Il2CppRegistry.AddMethod(_textClass, "SetTextParameters", 1,
            (nint)(delegate* unmanaged[Cdecl]<nint, nint, nint, void>)&SetTextParameters,
            (self, args) => { Stage(self, args[0]); return 0; });

        DetourTable.Register(Native.ImageBase + RvaAwake, (nint)(delegate* unmanaged[Cdecl]<nint, nint, void>)&Awake);
        DetourTable.Register(Native.ImageBase + RvaPressed, (nint)(delegate* unmanaged[Cdecl]<nint, nint, nint, nint, void>)&Pressed);
        DetourTable.Register(Native.ImageBase + RvaHovered, (nint)(delegate* unmanaged[Cdecl]<nint, nint, byte, nint, void>)&Hovered);
    }

    private static void Fields(nint klass, params (string Name, int Offset)[] fields)
    {
        foreach ((string name, int offset) in fields)
            Il2CppRegistry.AddField(klass, name, offset);
    }

    /// <summary>A fresh STYLE screen (the previous one goes), its setup run as the game runs it.</summary>
    internal static void Open()
    {
        if (_screen != null)
            UnityEngine.Object.Destroy(_screen);
        _hovered = 0;
        _screen = new GameObject("StyleScene");
        _panel = _screen.AddComponent(_panelClass);
        GameObject rows = Child(_screen, "Rows");
        *(nint*)(_panel + PanelAnchor) = rows.transform.Pointer;
        *(nint*)(_panel + PanelSource) = Bar(rows, 0, "MIRROR", "Notes come from the other side");
        GameObject tip = Child(_screen, "Tooltip");
        tip.SetActive(false);
        *(nint*)(_panel + PanelTooltip) = TextBox(tip, "");
        ((delegate* unmanaged[Cdecl]<nint, nint, void>)DetourTable.Resolve(Native.ImageBase + RvaAwake))(_panel, 0);
    }

    private static GameObject Child(GameObject parent, string name)
    {
        GameObject go = new GameObject(name);
        go.transform.parent = parent.transform;
        return go;
    }

    private static nint Bar(GameObject rows, int index, string title, string tooltip)
    {
        GameObject go = Child(rows, title);
        nint bar = go.AddComponent(_barClass);
        *(nint*)(bar + BarButton) = go.AddComponent(_buttonClass);
        *(nint*)(bar + BarTitle) = TextBox(Child(go, "Title"), title);
        *(nint*)(bar + BarCaption) = TextBox(Child(go, "Value"), "OFF");
        *(int*)(bar + BarIndex) = index;
        *(nint*)(bar + BarTooltip) = IL2CPP.ManagedStringToIl2Cpp(tooltip);
        return bar;
    }

    internal static nint TextBox(GameObject go, string words)
    {
        nint c2d = go.AddComponent(_c2dClass);
        *(byte*)(c2d + C2dType) = TextType;
        *(nint*)(c2d + C2dText) = go.AddComponent(_textClass);
        Show(c2d, words);
        return c2d;
    }

    private static void Show(nint c2d, string words) =>
        *(nint*)(*(nint*)(c2d + C2dText) + TextBuffer) = IL2CPP.ManagedStringToIl2Cpp(words);

    private static string Shown(nint c2d) => IL2CPP.Il2CppStringToManaged(*(nint*)(*(nint*)(c2d + C2dText) + TextBuffer));

    private static List<nint> Bars()
    {
        List<nint> bars = new();
        if (_screen == null)
            return bars;
        Transform rows = new Transform(*(nint*)(_panel + PanelAnchor));
        for (int i = 0; i < rows.childCount; i++)
            foreach (Component c in rows.GetChild(i).gameObject.GetComponents<Component>())
                if (IL2CPP.il2cpp_object_get_class(c.Pointer) == _barClass)
                    bars.Add(c.Pointer);
        return bars;
    }

    private static nint BarTitled(string label) => Bars().Find(b => Shown(*(nint*)(b + BarTitle)) == label);

    /// <summary>The row's button is clicked; with no such row, the drawn button of that caption.</summary>
    internal static void Press(string label)
    {
        nint bar = BarTitled(label);
        if (bar == 0)
        {
            GUI.Press(label);
            return;
        }
        nint button = *(nint*)(bar + BarButton);
        ((delegate* unmanaged[Cdecl]<nint, nint, nint, nint, void>)DetourTable.Resolve(Native.ImageBase + RvaPressed))(
            *(nint*)(button + ButtonClosure), button, 0, 0);
    }

    /// <summary>The pointer leaves the row it was on and enters this one.</summary>
    internal static void Hover(string label)
    {
        var hovered = (delegate* unmanaged[Cdecl]<nint, nint, byte, nint, void>)DetourTable.Resolve(Native.ImageBase + RvaHovered);
        if (_hovered != 0)
            hovered(_hovered, *(nint*)(_hovered + BarButton), 0, 0);
        _hovered = BarTitled(label);
        if (_hovered != 0)
            hovered(_hovered, *(nint*)(_hovered + BarButton), 1, 0);
    }

    internal static void Print()
    {
        if (_screen == null)
        {
            Console.WriteLine("no STYLE screen is open");
            return;
        }
        Console.WriteLine("STYLE");
        foreach (nint bar in Bars())
        {
            // A row's title, then every other text of it.
            string line = "  " + Shown(*(nint*)(bar + BarTitle)) + ":";
            foreach (Component c in new Component(bar).gameObject.GetComponentsInChildren<Component>(true))
                if (IL2CPP.il2cpp_object_get_class(c.Pointer) == _c2dClass && c.Pointer != *(nint*)(bar + BarTitle))
                    line += " " + Shown(c.Pointer);
            Console.WriteLine(line);
        }
        nint tip = *(nint*)(_panel + PanelTooltip);
        if (new Component(tip).gameObject.activeSelf)
            Console.WriteLine("  tooltip: " + Shown(tip));
        string drawn = string.Join(" ", GUI.Drawn.Where(d => d.Kind != "box").Select(d => d.Kind == "button" ? $"[{d.Text}]" : d.Text));
        if (drawn.Length > 0)
            Console.WriteLine("  " + drawn);
    }

    // ---- the game's native code -------------------------------------------------------------

    // The setup: each row's button is wired to the row.
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void Awake(nint panel, nint methodInfo)
    {
        var wire = (delegate* unmanaged[Cdecl]<nint, nint, nint, nint, nint, void>)&WireBar;
        foreach (nint bar in Bars())
            wire(panel, bar, *(nint*)(bar + BarButton), *(int*)(bar + BarIndex), 0);
    }

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void WireBar(nint panel, nint bar, nint button, nint index, nint methodInfo)
    {
        nint closure = Il2CppRegistry.New(_closureClass);
        *(int*)(closure + ClosureIndex) = (int)index;
        *(nint*)(closure + ClosureBar) = bar;
        *(nint*)(button + ButtonClosure) = closure;
    }

    // A press flips the row's option.
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void Pressed(nint closure, nint button, nint hit, nint methodInfo)
    {
        nint bar = *(nint*)(closure + ClosureBar);
        *(int*)(bar + BarValue) ^= 1;
        Show(*(nint*)(bar + BarCaption), *(int*)(bar + BarValue) != 0 ? "ON" : "OFF");
    }

    // Entering a row shows its tooltip; leaving hides it.
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void Hovered(nint bar, nint button, byte entered, nint methodInfo)
    {
        nint tip = *(nint*)(_panel + PanelTooltip);
        if (entered == 0)
        {
            new Component(tip).gameObject.SetActive(false);
            return;
        }
        *(nint*)(*(nint*)(tip + C2dText) + TextBuffer) = *(nint*)(bar + BarTooltip);
        new Component(tip).gameObject.SetActive(true);
    }

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void ShowTooltip(nint tooltip, int index, float pitch, nint methodInfo) =>
        new Component(tooltip).gameObject.SetActive(true);

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void HideTooltip(nint tooltip, nint methodInfo) => new Component(tooltip).gameObject.SetActive(false);

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void SetTextParameters(nint text, nint parameters, nint methodInfo) => Stage(text, parameters);

    // A direct parameter puts its string in the text's buffer.
    private static void Stage(nint text, nint parameters)
    {
        if (*(int*)(parameters + ParamLayout) == LayoutDirect)
            *(nint*)(text + TextBuffer) = *(nint*)(parameters + ParamString);
    }
}
