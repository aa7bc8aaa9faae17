using System;
using CustomSong.Auto;
using UnityEngine;

namespace CustomSong.Replay;

/// <summary>
/// Records one human run: which lanes were held at each rendered frame, and which
/// notes the engine judged.
/// </summary>
internal sealed partial class ReplayRecorder
{
    private const double BackMs = 500.0;
    private const double AheadMs = 250.0;

    private readonly ReplayData _data = new();
    private Chart _chart;
    private byte _held, _edges;
    /// <summary>
    /// Header sizes this to the chart's note count, and every entry starts as NaN.
    /// </summary>
    private double[] _frameDelta = Array.Empty<double>();
    private float _raw = float.NaN, _clamped = float.NaN;
    private int _from, _to;
    private bool _flickLogged;
    private double _windowMs = double.NegativeInfinity;

    internal ReplayRecorder(Chart chart)
    {
        _chart = chart;
        Header();
    }

    /// <summary>Fills the whole-chart header from the current chart.</summary>
    private void Header()
    {
        var notes = _chart.Notes;
        _data.NoteCount = notes.Length;
        // An empty chart stores 0 for both. Matches never compares them when the count is zero.
        _data.FirstMs = notes.Length != 0 ? notes[0].StartMs : 0;
        _data.LastMs = notes.Length != 0 ? notes[^1].StartMs : 0;
        long sum = 0;
        for (int i = 0; i < notes.Length; i++)
            sum ^= notes[i].NoteId;
        _data.Checksum = sum;
        // Adopt calls Header too, so this per-note array is rebuilt and cleared. Ticks and Points
        // in _data are kept.
        _frameDelta = new double[notes.Length];
        Fill();
    }

    private void Fill()
    {
        for (int i = 0; i < _frameDelta.Length; i++) _frameDelta[i] = double.NaN;
    }

    /// <summary>The chart this recording belongs to.</summary>
    internal Chart Chart => _chart;

    /// <summary>
    /// True when this run can be continued on `chart` as if it had always been one.
    /// Two things have to hold: the chart is the exact same one (every identity the
    /// header stores), and the new chart appeared no more than three seconds before
    /// the last recorded frame.
    /// </summary>
    internal bool CanAdopt(Chart chart, double nowMs)
    {
        if (chart == null || !_data.Matches(chart)) return false;
        double last = _data.Ticks.Count > 0 ? _data.Ticks[^1].Ms : double.NegativeInfinity;
        // With the last tick at 60000, any nowMs from 57000 on is accepted. With no ticks yet,
        // every nowMs passes.
        return nowMs >= last - 3000;
    }

    /// <summary>
    /// Continue on a new instance of the same chart from the next frame on.
    /// Everything already recorded stays.
    /// </summary>
    internal void Adopt(Chart chart)
    {
        _chart = chart;
        Header();
        // The old indices belong to the previous Notes array. A window time of negative infinity
        // means the first call never counts as a rewind.
        _from = 0; _to = 0;
        _windowMs = double.NegativeInfinity;
    }

    /// <summary>Finishes the run and hands over the recording.</summary>
    internal ReplayData Finish() => _data;

    /// <summary>
    /// Keeps [_from, _to) on the notes from BackMs behind to AheadMs ahead of `nowMs`.
    /// </summary>
    private void Window(double nowMs)
    {
        var notes = _chart.Notes;
        // Unlike the player, this has no length check. Adopt resets the window instead.
        if (nowMs < _windowMs - 600.0)
        {
            _from = 0; _to = 0;               // the chart has been rewound
        }
        _windowMs = nowMs;
        while (_from < notes.Length && notes[_from].StartMs < nowMs - BackMs)
            _from++;
        if (_to < _from)
            _to = _from;
        while (_to < notes.Length && notes[_to].StartMs <= nowMs + AheadMs)
            _to++;
    }
}
