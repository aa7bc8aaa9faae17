namespace CustomSong.Auto;

/// <summary>
/// Autoplay's song: each frame it holds the lanes a player would hold for the notes of the
/// current chart.
/// </summary>
internal static unsafe class AutoSong
{
    // LogicalNotePlayer: its track and the chart's note records. Track: the music engine, whose
    // chart time is in seconds.
    private const int TrackEngine = 2096;
    private const int EngineChartTime = 208;
    // _VD: the lanes held this frame, a bit for each of the eight lanes: the four quarters of the
    // track on the ground, then in the sky.
    private const string DriverHeld = "_heldLanes";
    private const string PlayerTrack = "_track", PlayerNotes = "_notes";
    private const int SideSky = 4;
    private const int TypeTap = 1, TypeHold = 2, TypeFlick = 4, TypeSkyArea = 5;

    // Looked up by name on first use; negative when the game has no such field.
    private static int _held = int.MinValue, _track = int.MinValue, _notes = int.MinValue;

    /// <summary>The song being played.</summary>
    internal static readonly Run Current = new Run();

    /// <summary>A gameplay frame begins: with autoplay on the run is autoplay's; off, its lanes are let go.</summary>
    internal static void Frame(nint self, double now)
    {
        if (!AutoHooks.Writing)
        {
            LetGo(self, now);
            return;
        }
        AutoMark.Ran = true;
        Current.Driver = self;
    }

    /// <summary>Releases the lanes autoplay holds, so none stays held once it stops.</summary>
    internal static void LetGo(nint self, double now)
    {
        if (Current.Driver == IntPtr.Zero)
            return;
        Current.Bar.Hold(Current.Driver, 0);
        Current.Driver = IntPtr.Zero;
    }

    /// <summary>The note pass at `chartTime`: a new player is a new song, taken up with its engine and chart.</summary>
    internal static void Observe(nint lnp, double chartTime)
    {
        if (lnp == Current.Player)
            return;
        if (_track == int.MinValue)
        {
            _track = FieldResolver.Field("LogicalNotePlayer", PlayerTrack);
            _notes = FieldResolver.Field("LogicalNotePlayer", PlayerNotes);
        }
        nint track = _track < 0 ? IntPtr.Zero : Memory.Ptr(lnp + _track);
        if (!Memory.LooksLikeObject(track))
            return;
        Current.Player = lnp;
        Current.Engine = Memory.Ptr(track + TrackEngine);
        Current.Chart = Chart.Read(_notes < 0 ? IntPtr.Zero : Memory.Ptr(lnp + _notes));
        Current.Bar.Floor = double.NegativeInfinity;
        // A new run: it is autoplay's once a frame of it is driven.
        AutoMark.Ran = false;
    }

    /// <summary>
    /// The lanes held at `ms` when the last pass judged up to `floor`: a tap or flick is pressed
    /// in the first pass at or after its time; a hold is held from its start to its end; a sky
    /// area likewise, on the lane under its centre at `ms`.
    /// </summary>
    internal static ulong Lanes(Chart.Note[] notes, double floor, double ms)
    {
        ulong held = 0;
        foreach (Chart.Note n in notes)
        {
            if (n.StartMs > ms)
                break;
            float centre = n.StartCenter;
            switch (n.Type)
            {
                case TypeTap or TypeFlick when n.StartMs > floor:
                    break;
                case TypeHold when n.EndMs > floor:
                    break;
                case TypeSkyArea when n.EndMs > floor:
                    double along = n.EndMs > n.StartMs ? Math.Min(1.0, (ms - n.StartMs) / (n.EndMs - n.StartMs)) : 1.0;
                    centre += (float)((n.EndCenter - n.StartCenter) * along);
                    break;
                default:
                    continue;
            }
            held |= 1UL << (n.Side == SideSky ? 4 : 0) + Math.Clamp((int)MathF.Round(centre * 4), 0, 3);
        }
        return held;
    }

    /// <summary>The song's music engine, its chart and the bar of it autoplay has judged.</summary>
    internal sealed class Run
    {
        internal nint Engine;
        internal readonly Bar Bar = new Bar();
        internal Chart Chart = new Chart();
        internal nint Player, Driver;
    }

    /// <summary>The song's timer bar: how far the note passes have judged.</summary>
    internal sealed class Bar
    {
        /// <summary>The chart time (whole ms) the last note pass judged.</summary>
        internal double Floor = double.NegativeInfinity;

        /// <summary>After the timer has run: the lanes held at its chart time, for the pass to judge.</summary>
        internal void Pin(nint timer)
        {
            if (Current.Engine == IntPtr.Zero)
                return;
            double ms = *(double*)(Current.Engine + EngineChartTime) * 1000.0;
            Hold(timer, Lanes(Current.Chart.Notes, Floor, ms));
        }

        internal void Hold(nint driver, ulong lanes)
        {
            if (_held == int.MinValue)
                _held = FieldResolver.Field("_VD", DriverHeld);
            if (_held >= 0)
                *(ulong*)(driver + _held) = lanes;
        }
    }
}
