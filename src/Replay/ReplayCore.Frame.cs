using CustomSong.Auto;

namespace CustomSong.Replay;

internal static unsafe partial class ReplayCore
{
    /// <summary>The play driver of the song now playing.</summary>
    internal static nint Driver;
    /// <summary>The lanes the player holds from the next pass on.</summary>
    internal static ulong Scheduled;
    private static Chart? _stale;
    private static int _held = int.MinValue;

    /// <summary>The lanes the driver holds this frame, a bit each (side * 10 + quarter).</summary>
    internal static ulong Held
    {
        get
        {
            if (Driver == nint.Zero) return 0;
            if (_held == int.MinValue) _held = FieldResolver.Field("_VD", "_heldLanes");
            return _held < 0 ? 0 : *(ulong*)(Driver + _held);
        }
    }

    /// <summary>A gameplay frame at `now`: a new driver is a new song; the player or the recorder follows the chart the note pass reads.</summary>
    internal static void Frame(nint self, double now)
    {
        ResultsSkip.GameplayRunning = true;
        if (self != Driver)
        {
            Driver = self;
            Scheduled = 0;
            // The note pass has not read the new chart yet: the one current is the last song's.
            _stale = AutoSong.Current.Chart;
            OnSong();
        }
        Chart chart = AutoSong.Current.Chart;
        if (_faulted || chart == _stale || !chart.Loaded) return;
        try
        {
            if (Playing)
            {
                if (_player != null) return;
                if (Data != null && Data.Matches(chart)) _player = new ReplayPlayer(chart, Data);
                else Stop("the recording is of another chart");
            }
            else if (!Ran && _recorder?.Chart != chart)
            {
                // The same chart read again continues the run; another starts a new one.
                if (_recorder != null && _recorder.CanAdopt(chart, now * 1000.0)) _recorder.Adopt(chart);
                else _recorder = new ReplayRecorder(chart);
            }
        }
        catch (Exception e) { Fault("frame", e); }
    }

    /// <summary>After the gameplay frame: a replay holds the lanes its player scheduled.</summary>
    internal static void OzPost(nint self)
    {
        if (Playing && _player != null && !_faulted && self == Driver)
            AutoSong.Current.Bar.Hold(self, Scheduled);
    }
}
