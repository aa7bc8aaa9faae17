using Il2CppInterop.Runtime;
using UnityEngine;

namespace CustomSong;

internal static unsafe partial class Credit
{
    /// <summary>
    /// Writes the chart designer's credit for the song the transition opens: a copy of the
    /// illustration block under its row carries the caption and the designer; the block itself
    /// gets the illustrator caption.
    /// </summary>
    internal static void FromTransition(nint self, nint songInfo, byte difficulty)
    {
        try
        {
            nint block = Memory.Ptr(self + LayerIllustrator);
            if (!Memory.LooksLikeObject(block) || !Memory.LooksLikeObject(songInfo)) return;
            GameObject? original = new Component(block).gameObject;
            Transform? row = original != null ? original.transform.parent : null;
            if (row == null) return;
            if (!Alive(_clone) || !ParentedUnder(_clone, row))
            {
                GameObject copy = UnityEngine.Object.Instantiate(original!, row);
                copy.name = CloneName;
                _clone = copy.Pointer;
            }
            if (_textsOwner != _clone)
            {
                List<nint> texts = new List<nint>();
                Collect(new GameObject(_clone).transform, texts);
                _texts = texts.ToArray();
                _textsOwner = _clone;
                _written = null;
            }
            Write(Designer(songInfo, LevelLabel.IndexOf(difficulty)));
            Relabel(block);
        }
        catch (Exception e) { Guard("the chart designer credit", e); }
    }

    /// <summary>The designer of the song's chart of that difficulty, or None.</summary>
    private static string Designer(nint songInfo, int index)
    {
        nint charts = Memory.Ptr(songInfo + SongCharts);
        if (index < 0 || index >= NativeArray.Length(charts)) return None;
        string name = IL2CPP.Il2CppStringToManaged(Memory.Ptr(NativeArray.At(charts, index, ChartStride) + ChartDesigner));
        return string.IsNullOrEmpty(name) ? None : name;
    }

    /// <summary>Every text under the block, in order.</summary>
    private static void Collect(Transform block, List<nint> texts)
    {
        foreach (Component c in block.gameObject.GetComponentsInChildren<Component>(true))
        {
            if (c == null || Memory.ClassName(c.Pointer) != "Constrained2D") continue;
            nint text = Memory.Ptr(c.Pointer + WidgetText.ConstrainedText);
            if (Memory.ClassName(text) == "FastText") texts.Add(text);
        }
    }
}
