namespace CustomSong.Replay;

internal sealed partial class ReplayRecorder
{
    /// <summary>Captures the note refresh at `chartMs`: the lanes held, and the notes of the window the pass has judged.</summary>
    internal void Hb(double chartMs)
    {
        var ticks = _data.Ticks;
        // The render pass repeats the judge pass's time; the ticks stay in time order.
        if (ticks.Count > 0 && chartMs <= ticks[^1].Ms) return;
        byte held = (byte)ReplayCore.Held;
        _edges = (byte)(held & ~_held);
        _held = held;
        ticks.Add(new ReplayData.Tick { Ms = chartMs, Held = _held, Edges = _edges, Raw = _raw, Clamped = _clamped });
        Window(chartMs);
        var notes = _chart.Notes;
        for (int i = _from; i < _to; i++)
        {
            if (!double.IsNaN(_frameDelta[i])) continue;
            byte grade = _chart.Judged(notes[i]);
            if (grade == 0) continue;
            _frameDelta[i] = chartMs - notes[i].StartMs;
            var point = new ReplayData.Point { Grade = grade, Kind = (byte)notes[i].Type, Delta = _frameDelta[i], Recorded = true };
            // Notes of one id keep their points in the order they were judged.
            _data.Points[notes[i].NoteId] = _data.Points.TryGetValue(notes[i].NoteId, out var had) ? [.. had, point] : [point];
            _data.Recorded++;
        }
    }
}
