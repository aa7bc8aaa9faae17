namespace CustomSong;

internal static unsafe partial class GroupSpeed
{
    // A note record's movement fields: the times its head and tail reach the judgement line as
    // the pass moves it (ifapp.Game.Structure.Note, +0x78 and +0x7C).
    private const int NoteArrive = 0x78;
    private const int NoteLeave = 0x7C;

    /// The lane lists of the pass now running: an array of lanes, each an array of notes.
    private static nint _lists;
    private static readonly Dictionary<Curve, Curve> _merged = new();
    private static SceneDirectives.Entry[] _mergedFor;

    internal static void Observe(nint laneLists)
    {
        _lists = laneLists;
        _calls++;
    }

    /// The render pass is the one handed the track's render table.
    internal static bool IsRenderPass(nint laneLists) =>
        laneLists != nint.Zero && Memory.LooksLikeObject(_track) && laneLists == Memory.Ptr(_track + TrackRenderTable);

    /// Each grouped note's movement fields are moved to where its group's curve has carried it by
    /// [chartMs]; a note past the line falls on at unit speed.
    internal static void Apply(nint lnp, double chartMs)
    {
        Restore();
        _now.Clear();
        int lanes = NativeArray.Length(_lists);
        if (lanes > LaneCountLimit)
        {
            return;
        }
        int notes = 0;
        for (int l = 0; l < lanes; l++)
        {
            notes += NativeArray.Length(NativeArray.Get(_lists, l));
        }
        if (notes > NoteCountLimit)
        {
            return;
        }
        try
        {
            for (int l = 0; l < lanes; l++)
            {
                nint lane = NativeArray.Get(_lists, l);
                for (int i = 0; i < NativeArray.Length(lane); i++)
                {
                    nint note = NativeArray.Get(lane, i);
                    Curve curve = CurveOf(*(long*)note);
                    if (curve == null)
                    {
                        continue;
                    }
                    int start = *(int*)(note + NoteArrive), end = *(int*)(note + NoteLeave);
                    _frame.Add(new Warped { Note = note, Start = start, End = end });
                    *(int*)(note + NoteArrive) = Warp(curve, start, chartMs);
                    *(int*)(note + NoteLeave) = Warp(curve, end, chartMs);
                }
            }
            _applied = true;
            _applies++;
        }
        catch (Exception e)
        {
            NoteFailure("apply", e);
        }
    }

    /// The notes warped last get their own movement fields back.
    internal static void Restore()
    {
        if (!_applied)
        {
            return;
        }
        foreach (Warped w in _frame)
        {
            *(int*)(w.Note + NoteArrive) = w.Start;
            *(int*)(w.Note + NoteLeave) = w.End;
        }
        _frame.Clear();
        _applied = false;
    }

    /// The merged curve of the note's numbered group; null for a note the game moves itself.
    private static Curve CurveOf(long noteId)
    {
        int group = SceneDirectives.TimingGroupOf(noteId) & TimingGroupMask;
        if (group == 0 || !_curves.TryGetValue(group, out Curve curve))
        {
            return null;
        }
        if (!ReferenceEquals(_mergedFor, _source))
        {
            _merged.Clear();
            _mergedFor = _source;
        }
        if (!_merged.TryGetValue(curve, out Curve merged))
        {
            _merged[curve] = merged = Merge(_global, curve);
        }
        return merged;
    }

    /// Now plus the warped distance still to fall to [at]; [at] itself once it is reached.
    private static int Warp(Curve curve, int at, double chartMs)
    {
        if (at <= chartMs)
        {
            return at;
        }
        if (!_now.TryGetValue(curve, out double now))
        {
            _now[curve] = now = curve.Evaluate(chartMs);
        }
        return (int)Math.Round(chartMs + curve.Evaluate(at) - now);
    }
}
