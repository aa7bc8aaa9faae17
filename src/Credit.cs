using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace CustomSong;

/// <summary>
/// The chart designer's credit: a caption and the designer's name, written
/// into the preview layer's two texts, and the illustrator caption on the
/// illustration block. A write that is already showing is skipped.
/// </summary>
internal static partial class Credit
{
    // Field offsets of the layer, its Constrained2D component, the text and the song's charts.
    private const int LayerIllustrator = 0x2B0;
    private const int C2dAnchor = 0xD8;
    /// <summary>
    /// The layout keeps these fields in Constrained2D's order; a field moving in the game changes
    /// every offset.
    /// </summary>
    private const int C2dOffset = 0xE0;
    private const int C2dType = 0xEC;
    private const int C2dRenderableScale = 0xF0;
    private const int C2dId = 0x178;
    private const int TextAlignment = 0x34;
    private const int SongCharts = 0x18;
    private const int ChartStride = 0x30;
    private const int ChartDesigner = 0x10;

    private const string CloneName = "ChartDesignerContainer";
    private const string None = "-";
    private const float MirrorShift = 15f;

    private static nint _clone;
    private static nint[]? _texts;
    private static nint _textsOwner;
    private static string? _written;
    private static bool _mirrored;
    private static float _rowOffsetX;
    private static float _rowOffsetY;
    private static int _errors;

    /// <summary>The captions, one per game language.</summary>
    private static readonly string[] Captions = { "谱面设计", "譜面設計", "Chart Design", "譜面デザイン", "채보 디자인" };
    private static readonly string[] IllustratorCaptions = { "插画师", "插畫師", "Illustrator", "イラスト", "일러스트" };

    /// <summary>
    /// Language must return 0 to 4, since each caption table has five entries; any other index
    /// throws.
    /// </summary>
    private static string Caption() => Captions[PackText.Language()];
    private static string IllustratorCaption() => IllustratorCaptions[PackText.Language()];

    /// <summary>The credit is written from the transition hook; it is installed when that hook is.</summary>
    internal static bool Install()
    {
        // The credit is written only from the transition detour, so without that hook there is
        // nowhere to write it.
        return LevelLabelHooks.WatchesTransition;
    }
    // Whether the copy's transform is parented under the row.
    private static bool ParentedUnder(nint copy, Transform row)
    {
        try
        {
            // The native pointer is wrapped to reach its transform.
            Transform mine = new GameObject(copy).transform;
            Transform? parent = mine != null ? mine.parent : null;
            // Pointers are compared because two wrappers of the same native object are different
            // managed objects.
            return parent != null && parent.Pointer == row.Pointer;
        }
        catch (Exception) { return false; }
    }

    private static void Relabel(nint block)
    {
        Component? any = new Component(block);
        if (any == null) return;
        Transform? owner = any.gameObject.transform;
        if (owner == null) return;
        nint caption = FirstText(owner);
        if (caption == IntPtr.Zero) return;
        string illustratorCaption = IllustratorCaption();
        // Already showing the caption: nothing to write.
        if (WidgetText.Shows(caption, illustratorCaption)) return;
        LevelLabel.ReleaseFont(caption);
        SetText(caption, illustratorCaption);
    }

    private static void Write(string designer)
    {
        // The caption goes into the first text and the designer into the second, so both must
        // exist.
        if (_texts == null || _texts.Length < 2) return;
        string caption = Caption();
        // The key joins caption and name, so a new language or a new designer both count as a
        // change.
        string pair = caption + "\n" + designer;
        if (_written == pair) return;
        LevelLabel.ReleaseFont(_texts[0]);
        LevelLabel.ReleaseFont(_texts[1]);
        SetText(_texts[0], caption);
        SetText(_texts[1], designer);
        // The pair is recorded only after both writes, so an exception in between makes the next
        // call write again.
        _written = pair;
    }

    /// <summary>Language change: the next write goes through again.</summary>
    internal static void Relanguage() => _written = null;

    /// <summary>
    /// Stages the text and toggles its node so it is rebuilt; true when the
    /// text holds the new string.
    /// </summary>
    private static bool SetText(nint text, string? words)
    {
        if (!Memory.LooksLikeObject(text) || words == null) return false;
        // The native string is made first; if that fails, the text is left untouched.
        nint created = WidgetText.NewString(words);
        if (created == IntPtr.Zero) return false;
        WidgetText.WriteRaw(text, words);
        Toggle(text);
        // True only when the text now holds this exact created string.
        return WidgetText.Holds(text, created);
    }

    /// <summary>Hides and shows the node, dropping the text's own cached vertex output.</summary>
    private static void Toggle(nint text)
    {
        try
        {
            GameObject? node = new Component(text).gameObject;
            // An inactive node is skipped, because toggling it would leave it shown.
            if (node == null || !node.activeSelf) return;
            node.SetActive(false);
            node.SetActive(true);
        }
        catch (Exception) { }
    }

    /// <summary>The node's Constrained2D component, or zero.</summary>
    private static nint Constrained(Transform? node)
    {
        return node != null ? Component(node.gameObject.Pointer, "Constrained2D") : IntPtr.Zero;
    }

    private static nint Component(nint gameObject, string className)
    {
        if (!Memory.LooksLikeObject(gameObject)) return IntPtr.Zero;
        try
        {
            // The wrapper type is only Component, so each component is matched by its native class
            // name.
            Component[]? all = new GameObject(gameObject).GetComponents<Component>();
            if (all == null) return IntPtr.Zero;
            foreach (Component c in all)
            {
                if (c == null) continue;
                nint p = c.Pointer;
                if (p == IntPtr.Zero) continue;
                // The first component of that class wins.
                if (Memory.ClassName(p) == className) return p;
            }
        }
        catch (Exception) { }
        return IntPtr.Zero;
    }

    private static nint FirstText(Transform block)
    {
        List<nint> texts = new List<nint>();
        Collect(block, texts);
        // The first text in Collect's order, or zero when the block holds none.
        return texts.Count > 0 ? texts[0] : IntPtr.Zero;
    }

    /// <summary>Whether the instance is still reachable at all — destroyed instances read as null.</summary>
    private static bool Alive(nint gameObject)
    {
        try { return new GameObject(gameObject) != null; }
        catch (Exception) { return false; }
    }

    private static void Guard(string what, Exception e)
    {
        // Only the first failure is logged, as the credit is written on every transition.
        if (_errors++ == 0) ModLog.Error($"credit: {what} could not be written: {ModLog.Describe(e)}");
    }
}
