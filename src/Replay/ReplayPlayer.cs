using System;
using CustomSong.Auto;
using UnityEngine;

namespace CustomSong.Replay;

internal sealed partial class ReplayPlayer
{
    /// <summary>
    /// The forward scans in Window only work when Notes is sorted by StartMs.
    /// </summary>
    private const double BackMs = 500.0;
    private const double AheadMs = 250.0;

    private readonly Chart _chart;
    private readonly ReplayData _data;
    private double _tickSeconds;
    private int _from, _to;
    private bool _tabDown;

    internal long Presses, Flicks;

    internal int Drift;
    private const int DriftLogLimit = 8;
    private int _driftLogged;

    private static nint _trackClass;
    private static nint _trackGetter;
    private static nint _drawCursor;
    private static nint _drawMarker;
    private static nint _pushSample;
    private static nint _clearSamples;
    private static bool _trackAsked;
    private static bool _trackLogged;

    private float _seenRaw;
    private double _seenTime;
    private bool _seen;
    private static bool _gestureAsked;
    private int _tick = -1;
    private double _lastMs = double.NegativeInfinity;
    private double _windowMs = double.NegativeInfinity;

    // Length of the Notes array the window was last built on; -1 before the
    // first frame, so the first frame always starts the window afresh.
    private int _notesLength = -1;
    private bool[] _confirmed = Array.Empty<bool>();

    internal ReplayPlayer(Chart chart, ReplayData data)
    {
        _chart = chart;
        _data = data;
    }

    // Keeps [_from, _to) on the notes from BackMs behind to AheadMs ahead of nowMs.
    private void Window(double nowMs)
    {
        var notes = _chart.Notes;
        // A different length means a different Notes array. Indices kept from the old one could
        // point past its end.
        if (notes.Length != _notesLength)
        {
            _notesLength = notes.Length;
            _from = 0; _to = 0;
        }
        // Only a jump back of more than 600 ms restarts the scan. With the window last at 10000,
        // now 9300 resets it and 9500 does not. Smaller jitter keeps _from, which only moves
        // forward.
        if (nowMs < _windowMs - 600.0)
        {
            _from = 0; _to = 0;              // the chart has been rewound
        }
        _windowMs = nowMs;
        while (_from < notes.Length && notes[_from].StartMs < nowMs - BackMs)
            _from++;
        // Keeps the range non-negative after _from has skipped past _to.
        if (_to < _from)
            _to = _from;
        while (_to < notes.Length && notes[_to].StartMs <= nowMs + AheadMs)
            _to++;
    }
}
