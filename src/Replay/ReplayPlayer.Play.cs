using System.Numerics;
using CustomSong.Auto;

namespace CustomSong.Replay;

internal sealed unsafe partial class ReplayPlayer
{
    // ifapp.Game.Structure.Note as Chart reads it; the engine's chart time (seconds) as AutoSong reads it.
    private const int NoteId = 0x00, NoteType = 0x14, NoteStart = 0x18, TypeFlick = 4;
    private const int EngineChartTime = 208;

    /// <summary>
    /// After the note pass at `chartMs`: the next recorded frame's lanes are scheduled, with the
    /// presses of any recorded frame skipped; past the last frame the game returns to its results.
    /// </summary>
    internal void Hb(nint engine, double chartMs)
    {
        // The render pass repeats the judge pass's time.
        if (chartMs == _lastMs) return;
        _lastMs = chartMs;
        var ticks = _data.Ticks;
        if (ticks.Count == 0 || chartMs >= ticks[^1].Ms)
        {
            ReplayScreen.RequestReturn();
            return;
        }
        int next = _data.TickAt(chartMs) + 1;
        ulong held = ticks[next].Held;
        for (int k = _tick + 1; k < next; k++) held |= ticks[k].Edges;
        Presses += BitOperations.PopCount(held & ~ReplayCore.Scheduled);
        _tick = next;
        ReplayCore.Scheduled = held;
    }

    /// <summary>Corrects the judged notes around `chartMs` to the recorded ones.</summary>
    internal void Correct(double chartMs)
    {
        Window(chartMs);
        var notes = _chart.Notes;
        if (_confirmed.Length != notes.Length) _confirmed = new bool[notes.Length];
        for (int i = _from; i < _to; i++)
        {
            if (_confirmed[i]) continue;
            ref byte judged = ref _chart.Judged(notes[i]);
            if (judged == 0) continue;
            _confirmed[i] = true;
            var points = Recorded(notes[i].NoteId, out int k);
            // The recorded run judged this note outside its window: nothing to check it by.
            if (k < 0) continue;
            points[k].Checked = true;
            if (points[k].Grade == judged) continue;
            Drift++;
            if (_driftLogged++ < DriftLogLimit)
                ModLog.WarnRelease($"replay: note {notes[i].NoteId} at {notes[i].StartMs} ms was judged {judged}, recorded {points[k].Grade}; corrected");
            judged = points[k].Grade;
        }
    }

    /// <summary>
    /// The recorded answer for a flick note: 1 (flicked) from the chart time the recorded run
    /// judged it at, -1 before then or when it was lost; 0 for the game's own test.
    /// </summary>
    internal int Flick(nint note)
    {
        if (*(int*)(note + NoteType) != TypeFlick) return 0;
        var points = Recorded(*(long*)(note + NoteId), out int k);
        if (k < 0) return 0;
        Flicks++;
        double now = *(double*)(AutoSong.Current.Engine + EngineChartTime) * 1000.0;
        return points[k].Grade != 3 && now >= *(int*)(note + NoteStart) + points[k].Delta - 0.5 ? 1 : -1;
    }

    // The recorded points of the note id and the first not yet checked (-1 for none).
    private ReplayData.Point[] Recorded(long id, out int k)
    {
        k = _data.Points.TryGetValue(id, out var points) ? Array.FindIndex(points, p => !p.Checked) : -1;
        return points!;
    }
}
