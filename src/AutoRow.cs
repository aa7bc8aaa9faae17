/*
 * Lets the player switch automatic play on and off from the STYLE screen, and reaches the game's
 * native objects through raw pointers. AutoRow keeps the panel and row addresses and checks that
 * they still lead to live components before using them. It walks Unity hierarchies and picks out
 * components by their IL2CPP class name. AutoRowHooks runs the game's hover handler first, then
 * shows or hides the tooltip when the row under the pointer is the AUTO row. AutoSwitch holds the
 * on/off flag and reports whether the STYLE panel is open, which the IMGUI overlay reads every
 * frame.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.FieldInfo;
using UnityEngine;

namespace CustomSong
{
    // The AUTO row, added to the STYLE screen's own list of style options, below the game's rows.
    internal static partial class AutoRow
    {
        private const string Title = "AUTO";
        private const float DefaultPitch = 0.03714882f;
        private const int BatchMain = 0x90;
        private const int BatchOther = 0x98;
        private const int BatchMainCalc = 0xA0;
        private const int BatchOtherCalc = 0xA8;
        private const int CalcSize = 0x3C;
        private const int BatchMainCount = 0xE0;
        private const int BatchOtherCount = 0xE4;
        private const int PendingQueue = 0x38;
        private const int YgItems = 0x10, YgCount = 0x18, YgCapacity = 0x1C;
        private const int ScrollBound = 0x80;
        private const string OffCaption = "OFF";
        private const string OnCaption = "ON";
        private const byte TextType = 4;

        /// <summary>
        /// Each function pointer uses the Cdecl convention, and its trailing nint is the
        /// method-info argument that IL2CPP-compiled methods take last.
        /// </summary>
        private static unsafe delegate* unmanaged[Cdecl]<nint, nint, void> _reset;
        private static unsafe delegate* unmanaged[Cdecl]<nint, int, nint, void> _select;
        private static unsafe delegate* unmanaged[Cdecl]<nint, int, nint, void> _state;
        private static unsafe delegate* unmanaged[Cdecl]<byte, nint, void> _recompute;
        private static unsafe delegate* unmanaged[Cdecl]<nint, nint, nint, nint, nint, void> _wire;
        private static unsafe delegate* unmanaged[Cdecl]<nint, nint, ushort> _admit;
        private static unsafe delegate* unmanaged[Cdecl]<nint, nint, void> _touch;
        /// <summary>
        /// _pending holds a panel that Attach received while it was not the current one, and it
        /// stays there until it is taken up.
        /// </summary>
        private static nint _panel, _pending, _row, _scroll;
        private static float _bound;
        private static nint _enabled, _setEnabled;
        private static unsafe delegate* unmanaged[Cdecl]<nint, nint, byte, nint, void> _setText;
        private static unsafe delegate* unmanaged[Cdecl]<nint, int, float, nint, void> _showTooltip;
        private static unsafe delegate* unmanaged[Cdecl]<nint, nint, void> _hideTooltip;
        private static unsafe delegate* unmanaged[Cdecl]<nint, nint, void> _layoutTooltip;
        private static nint _clone;
        private static int _repaint;

        /// <summary>
        /// _failed is set only by Fail, and from then on Attach ignores every panel for the rest of
        /// the run.
        /// </summary>
        private static bool _resolved, _failed;
        private static int _attempts;
        private static bool _applied;

        private const int TextParametersSize = 0x50;
        private const int TextParamKey = 0x00;
        private const int TextParamLayout = 0x04;
        private const int TextParam0Length = 0x08, TextParam0String = 0x10, TextParam0Key = 0x18;
        private const int TextParamRuntimeString = 0x20, TextParam1Key = 0x48;
        private const int TextLayoutDirect = 4;
        private const int TextDirtyMesh = 0x19;
        private static nint _setTextParameters, _processDirty;
        /// <summary>
        /// Label sets this before it writes, so a title or caption write that throws is not tried
        /// again.
        /// </summary>
        private static bool _labelled;

        private const int RecheckInterval = 60;
        /// <summary>
        /// Starts at the full interval rather than at zero.
        /// </summary>
        private static int _recheck = RecheckInterval;

        private const string TooltipText = "Automatically plays the chart's notes";
        /// <summary>
        /// Note writes 1 on enter and 2 on leave, so 0 means no hover has been seen yet.
        /// </summary>
        private static byte _hoverNote;
        private static bool _hovered;

        // Field offsets in the game's panel, row, layout and text objects.
        private static int _panelSource = 0x58;
        /// <summary>
        /// Unlike the constants above, these fields are writable. Named(fallback, type, field)
        /// returns either a looked-up offset or the fallback it is given.
        /// </summary>
        private static int _panelAnchor = 0x68;
        private static int _panelScroll = 0x90;
        private static int _panelTooltip = 0xC0;
        private static int _barSelf = 0x20;
        private static int _barTitle = 0x58;
        private static int _barIndex = 0x70;
        private static int _barValue = 0x74;
        private static int _barSelected = 0x48;
        private static int _barTooltip = 0x78;
        private static int _c2dId = 0x178;
        private static int _c2dOffsetX = 0xE0;
        private static int _c2dOffsetY = 0xE4;
        private static int _c2dSize = 0xC8;
        private static int _c2dType = 0xEC;
        private static int _c2dText = 0x170;
        private static int _textFont = 0x20;
        private static int _textBuffer = 0x118;
        private static int _textSubmeshes = 0x130;
        private static int _textScale = 0x13C;
        private static int _barButtons = 0x28;

        /// <summary>
        /// These are keyed by native address, so a new object placed at a freed object's address
        /// maps to the same entry.
        /// </summary>
        private static readonly HashSet<nint> _written = new HashSet<nint>();
        private static readonly Dictionary<nint, string> _expected = new Dictionary<nint, string>();
        private static readonly Dictionary<nint, nint> _lastWritten = new Dictionary<nint, nint>();

        internal static bool Present
        {
            get
            {
                // The plausibility check comes first, so a wrapper is never built over a zero or
                // implausible pointer.
                if (!Memory.LooksLikeObject(_row))
                    return false;
                // Unity's overloaded null test treats a destroyed object as null. Any throw also
                // reads as absent, so a row destroyed with its scene makes this false.
                try { return new Component(_row).gameObject != null; }
                catch { return false; }
            }
        }

        // Called with the STYLE panel.  A panel that already holds the row has it applied again; a new
        // panel is kept as pending.
        internal static void Attach(nint panel)
        {
            if (_failed || !Memory.LooksLikeObject(panel))
                return;
            // If the panel matches _panel but its row has been destroyed, the code falls through
            // and the panel is treated as new, becoming pending.
            if (panel == _panel && Present)
            {
                Apply();
                return;
            }
            // Repeated calls with the same pending panel change nothing.
            if (panel == _pending)
                return;
            _pending = panel;
        }

        /// <summary>
        /// Switches on every inactive descendant of the clone, but not the clone itself, and
        /// returns their addresses so they can be switched off again. A child that is active itself
        /// but sits under an inactive parent is not recorded.
        /// </summary>
        private static List<nint> Open(GameObject clone)
        {
            List<nint> off = new List<nint>();
            // The walk is pre-order, so a parent is already active when its children are visited.
            Each(clone.transform, (t) =>
            {
                var go = t.gameObject;
                if (go != null && !go.activeSelf)
                {
                    go.SetActive(true);
                    off.Add(go.Pointer);
                }
            });
            return off;
        }

        /// <summary>
        /// True when go is the object that owns c2d, or lies anywhere beneath it. For example, with
        /// c2d on Row and go at Row/Label/Text, the climb goes Text, Label, Row and matches at Row.
        /// </summary>
        private static bool Holds(nint c2d, nint go)
        {
            if (!Memory.LooksLikeObject(c2d) || !Memory.LooksLikeObject(go))
                return false;
            try
            {
                GameObject owner = new Component(c2d).gameObject;
                if (owner == null)
                    return false;
                Transform target = new GameObject(go).transform;
                if (target == null)
                    return false;
                for (Transform t = target; t != null; t = t.parent)
                {
                    if (t.gameObject.Pointer == owner.Pointer)
                        return true;
                }
            }
            catch (Exception) { }
            return false;
        }


        // Every transform under a game object, each followed by its own children.
        private static void Each(Transform parent, System.Action<Transform> visit)
        {
            // Recursion goes as deep as the hierarchy. A null child is skipped along with its
            // whole subtree.
            for (int i = 0; i < parent.childCount; i++)
            {
                Transform child = parent.GetChild(i);
                if (child == null)
                    continue;
                visit(child);
                Each(child, visit);
            }
        }

        // The static storage of the game's '_wi' class.
        private static nint WiStatics()
        {
            nint klass = FieldResolver.ClassPointer("_wi");
            // Statics is never asked for the storage of a class that was not found.
            return klass == System.IntPtr.Zero ? System.IntPtr.Zero : FieldResolver.Statics(klass);
        }

        // Every UIButton anywhere under a game object.
        private static List<nint> Buttons(GameObject root)
        {
            List<nint> found = new List<nint>();
            // The true argument includes inactive objects, and the result also holds the root's
            // own components.
            var all = root.GetComponentsInChildren<Component>(true);
            if (all == null)
                return found;
            foreach (var c in all)
            {
                if (c == null)
                    continue;
                // The match is on the exact runtime class name, so a subclass with a different
                // name is left out. A null name never matches.
                if (ClassName(c.Pointer) != "UIButton")
                    continue;
                found.Add(c.Pointer);
            }
            return found;
        }

        private static nint Component(nint owner, string className)
        {
            try
            {
                GameObject go = new Component(owner).gameObject;
                // Looks only at the game object that owns the component, not at its children. Zero
                // means not found or failed.
                return go == null ? IntPtr.Zero : Find(go, className);
            }
            catch (Exception) { return IntPtr.Zero; }
        }

        private static bool Contains(List<nint> haystack, nint needle)
        {
            for (int i = 0; i < haystack.Count; i++)
            {
                if (haystack[i] == needle)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// A null array counts as zero.
        /// </summary>
        private static int Count(Material[] array) => array == null ? 0 : array.Length;

        private static void Label()
        {
            // Labelling happens once, and only after the row exists and the text-parameter method
            // has been resolved.
            if (!Present || _labelled)
                return;
            if (_setTextParameters == IntPtr.Zero)
                return;
            _labelled = true;

            WriteTitle();
            WriteCaptions();
        }

        private static unsafe void Invoke(nint method, nint instance, nint* args, string what)
        {
            if (method == System.IntPtr.Zero)
                return;
            IntPtr exception = System.IntPtr.Zero;
            // args must point to an array of argument pointers, in the form il2cpp_runtime_invoke
            // expects.
            Il2CppInterop.Runtime.IL2CPP.il2cpp_runtime_invoke(method, instance, (void**)args, ref exception);
        }

        private static List<nint> Texts()
        {
            List<nint> all = new List<nint>();
            // If the clone pointer is not plausible, the list comes back empty rather than null.
            if (!Memory.LooksLikeObject(_clone))
                return all;
            return Texts(new GameObject(_clone));
        }

        private static string Bits(nint statics, int id)
        {
            // A negative id and the value 0xFFFF both give the fixed text "bits-".
            if (id < 0 || id == 0xFFFF)
                return "bits-";
            // For id 5, i is 37 for the four byte reads and j is 42 for the two word reads.
            int i = 32 + id;
            int j = 32 + id * 2;
            return $"Q{Byte(statics, 176, i)} r{Byte(statics, 184, i)} " +
                   $"R{Byte(statics, 192, i)} s{Byte(statics, 200, i)} " +
                   $"S{Word(statics, 208, j)} t{Word(statics, 216, j)}";
        }

        private static nint Part(GameObject root, string name)
        {
            // Returns the first match in the order GetComponentsInChildren gives, or zero if none
            // matches.
            foreach (nint c2d in C2Ds(root))
            {
                if (Name(c2d) == name)
                    return c2d;
            }
            return System.IntPtr.Zero;
        }

        /// <summary>
        /// Requiring Present first means an address that matches _row after the row is gone is not
        /// claimed.
        /// </summary>
        internal static bool Ours(nint row) => Present && row == _row;

        internal static void Note(byte entered)
        {
            // For example, entered 0 stores 2 and clears _hovered, while any nonzero value stores
            // 1.
            _hoverNote = entered == 0 ? (byte)2 : (byte)1;
            _hovered = entered != 0;
        }

        internal static string Named(nint component)
        {
            return Name(component);
        }

        private static string Name(nint c2d)
        {
            try
            {
                GameObject go = new Component(c2d).gameObject;
                // The placeholders "<null>" and "<?>" never equal a real object name, so a
                // comparison against them simply fails.
                return go == null ? "<null>" : go.name;
            }
            catch (Exception) { return "<?>"; }
        }

        private static bool Active(nint c2d)
        {
            try
            {
                GameObject go = new Component(c2d).gameObject;
                // activeInHierarchy is false when any ancestor is inactive, even if this object is
                // active itself.
                return go != null && go.activeInHierarchy;
            }
            catch (Exception) { return false; }
        }

        // Every Constrained2D anywhere under a game object.
        private static List<nint> C2Ds(GameObject root)
        {
            List<nint> found = new List<nint>();
            var all = root.GetComponentsInChildren<Component>(true);
            if (all == null)
                return found;
            foreach (var c in all)
            {
                if (c == null)
                    continue;
                if (ClassName(c.Pointer) != "Constrained2D")
                    continue;
                found.Add(c.Pointer);
            }
            return found;
        }

        // The first component on a game object whose class has the given name.
        private static nint Find(GameObject go, string className)
        {
            if (go == null) return IntPtr.Zero;
            // GetComponents searches this object only. The first match in component order wins.
            var all = go.GetComponents<Component>();
            if (all == null) return IntPtr.Zero;
            foreach (var c in all)
            {
                if (c == null) continue;
                if (ClassName(c.Pointer) == className)
                    return c.Pointer;
            }
            return IntPtr.Zero;
        }

        // The IL2CPP class name of a native object, or null.
        private static string ClassName(nint component)
        {
            try
            {
                nint klass = Il2CppInterop.Runtime.IL2CPP.il2cpp_object_get_class(component);
                // The name comes from the object's class and has no namespace. Any failure returns
                // null.
                return klass == System.IntPtr.Zero ? null : Il2CppInterop.Runtime.IL2CPP.il2cpp_class_get_name_(klass);
            }
            catch (Exception) { return null; }
        }

        private static bool Fail(string why)
        {
            // Returns false so a bool method can end with return Fail(...). The failure stops
            // Attach for good.
            _failed = true;
            ModLog.Error("AUTO row: " + why + "; the row will not be added");
            return false;
        }

        // A field offset looked up by name, with the recorded value as the fallback.
        private static int Named(int fallback, string type, string field)
        {
            int offset = FieldResolver.Lookup(type, field);
            // A negative result from Lookup means the field was not found. For example,
            // Named(0x58, ...) with a lookup of -1 returns 0x58.
            if (offset < 0)
                return fallback;
            return offset;
        }

        // The native code pointer of a UnityEngine method, found through the runtime's class metadata.
        private static unsafe nint NativeEntry(string type, string method, int parameters)
        {
            nint klass = Il2CppInterop.Runtime.IL2CPP.GetIl2CppClass("UnityEngine.CoreModule.dll", "UnityEngine", type);
            if (klass == System.IntPtr.Zero)
                return System.IntPtr.Zero;
            // The method is chosen by name and parameter count, so two overloads with the same
            // count cannot be told apart.
            nint info = Il2CppInterop.Runtime.IL2CPP.il2cpp_class_get_method_from_name(klass, method, parameters);
            if (info == System.IntPtr.Zero)
                return System.IntPtr.Zero;
            // Reads the first pointer-sized field of the method-info structure.
            return *(nint*)info;
        }
    }

    internal static partial class AutoRowHooks
    {
        private const int RvaPressed = 0x6D4A40;
        private const int RvaHovered = 0x6D1B70;
        private const int ClosureIndex = 0x10;
        private const int ClosureRow = 0x18;

        private static NativeHook<PressFn> _pressed;
        private static PressFn _pressedTramp;
        private static NativeHook<HoverFn> _hovered;
        private static HoverFn _hoveredTramp;
        /// <summary>
        /// Counts only the hovers over the AUTO row that were fully handled.
        /// </summary>
        private static int _hovers;
        private static bool _asked;

        // The game's own hover handler runs first; for the AUTO row the tooltip is shown or hidden after it.
        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        private static void HoverDetour(nint row, nint button, byte entered, nint methodInfo)
        {
            // When no trampoline is set, the game's own handler does not run.
            _hoveredTramp?.Invoke(row, button, entered, methodInfo);

            bool ours;
            // No exception may leave an UnmanagedCallersOnly method into native code, so every
            // failure is caught here.
            try { ours = AutoRow.Ours(row); }
            catch (Exception) { return; }
            if (!ours)
                return;

            try
            {
                // The hover state is noted before the tooltip is shown or hidden.
                AutoRow.Note(entered);
                if (entered != 0)
                    AutoRow.Describe();
                else
                    AutoRow.Conceal();
                _hovers++;
            }
            catch (Exception ex)
            {
                ModLog.WarnRelease("AUTO row: the hover could not be read: " + ModLog.Describe(ex));
            }
        }

        /// <summary>
        /// Matches the detour's parameter list, so the game's original handler can be called
        /// through it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void HoverFn(nint row, nint button, byte entered, nint methodInfo);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void PressFn(nint closure, nint button, nint hit, nint methodInfo);
    }

    internal static class AutoSwitch
    {
        // off at launch, always
        internal static bool On;

        // the STYLE panel; whether it is still alive is checked before it is used
        private static nint _panel;
        /// <summary>
        /// The last value seen from PageIsOpen. NoteOpen changes it only when that value flips.
        /// </summary>
        private static bool _wasOpen;

        internal static void Attach(nint panel)
        {
            // An implausible pointer is ignored, and the previous panel is kept.
            if (Memory.LooksLikeObject(panel))
                _panel = panel;
        }

        internal static bool PageIsOpen
        {
            get
            {
                if (!Memory.LooksLikeObject(_panel))
                    return false;
                try
                {
                    GameObject go = new Component(_panel).gameObject;
                    // activeInHierarchy makes a panel under a hidden parent count as closed.
                    return go != null && go.activeInHierarchy;
                }
                catch { return false; }  // gone with the old scene
            }
        }

        internal static void Toggle()
        {
            // The overlay's button calls this from OnGUI, on the main thread.
            On = !On;
        }

        internal static void NoteOpen(string from)
        {
            // Both the frame update and the GUI pass call this, so whichever runs first in a frame
            // picks up the change.
            bool open = PageIsOpen;
            if (open == _wasOpen)
                return;
            _wasOpen = open;
        }
    }
}
