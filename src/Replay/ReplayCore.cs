using System;

namespace CustomSong.Replay;

/// <summary>
/// Records a run and plays the recorded run back. The recorder captures each
/// note refresh of a manual play; the player drives the notes of a replayed
/// run. The recording is kept while the player stays on the results screen
/// or restarts, and is dropped when the session is left.
/// </summary>
internal static partial class ReplayCore
{
    internal static bool Pending, Playing, Ran;
    internal static ReplayData? Data;
    private static ReplayRecorder? _recorder;
    private static ReplayPlayer? _player;

    internal static bool HasRecording => Data != null && Data.Recorded > 0;

    /// <summary>A song began: play an armed recording back, continue a replay on restart, or play manually.</summary>
    internal static void OnSong()
    {
        // While heading to results, a song start is ignored until ResultsScreenUp clears the mark.
        if (_toResults) return;
        // This is read before any reset; it is still set only on a restart from gameplay, because
        // OnGameplayLeft clears it on the way to results.
        bool continuing = Playing;
        ReplayData? existing = Data;
        _player = null;
        // Each song starts with the fault switch off again.
        _faulted = false;
        // An armed replay needs at least one recorded entry; an empty recording falls through to
        // manual play.
        if (Pending && existing != null && existing.Recorded > 0)
        {
            Pending = false; // the arm is consumed
            Playing = true;
            Ran = true;
            Data = existing;
            CustomSong.Auto.AutoMark.Ran = false;
            // With no recorder and Ran set, nothing is recorded during a replay.
            _recorder = null;
            CustomSong.Auto.AutoResults.BlockParticles(true);
            return;
        }
        if (continuing && existing != null)
        {
            Playing = true; // results -> restart: the same run again
            Ran = true;
            Data = existing;
            CustomSong.Auto.AutoMark.Ran = false;
            _recorder = null;
            CustomSong.Auto.AutoResults.BlockParticles(true);
            return;
        }
        // In manual play, particles follow the auto switch.
        Playing = false;
        Ran = false;
        CustomSong.Auto.AutoResults.BlockParticles(AutoSwitch.On);
    }

    /// <summary>A note refresh: the player schedules and corrects while playing back; otherwise the recorder captures it. A fault stops both for the run.</summary>
    internal static void Hb(nint engine, double chartMs)
    {
        // After a fault nothing runs until the next OnSong clears the switch.
        if (_faulted) return;
        try
        {
            if (Playing)
            {
                _player?.Hb(engine, chartMs);
                // Scheduling runs before correction for the same chart time.
                _player?.Correct(chartMs);
            }
            else if (!Ran)
            {
                _recorder?.Hb(chartMs);
            }
        }
        catch (Exception e)
        {
            Fault("note refresh", e);
        }
    }

    /// <summary>The player's answer for a flick note, or 0 for the game's own test.</summary>
    internal static int Flick(nint note)
    {
        if (_faulted || !Playing || _player == null) return 0;
        try { return _player.Flick(note); }
        catch (Exception e) { Fault("flick", e); return 0; }
    }

    internal static void OnTransition(string from, string to)
    {
        if (from == "GameScene") ResultsSkip.GameplayRunning = false;
        if (from == "GameScene" && to == "ResultsScene")
        {
            // This is set first, so a song start fired during the calls below is ignored.
            _toResults = true;
            ReplayScreen.Finished();
            // OnGameplayLeft leaves Ran set, so the check below still tells a replay from a manual
            // play.
            OnGameplayLeft();
            if (Ran) ReplayScreen.RestoreResultBlock();
            return;
        }
        if (from == "GameScene" && to == "GameScene")
        {
            // A replay restart keeps the run; a manual reload drops it.
            if (Playing) return;
            Forget();
            return;
        }
        if (from == "GameScene")
        {
            // A gameplay exit to another screen drops the staged run.
            Forget();
            return;
        }
        // Going from results to gameplay keeps the recording for a restart.
        if (from == "ResultsScene" && to != "GameScene")
        {
            // Leaving results for another screen ends the session.
            Forget();
            ReplayScreen.Forget();
        }
    }

    /// <summary>Results are leaving: forget the screen's state.</summary>
    internal static void OnLeavingResults() => ReplayScreen.Forget();

    /// <summary>
    /// The results screen is up: songs may start again.
    /// </summary>
    internal static void ResultsScreenUp()
    {
        _toResults = false;
        ReplayScreen.Finished();
    }

    /// <summary>
    /// Gameplay is over: a manual play's recording becomes the stored data.
    /// </summary>
    private static void OnGameplayLeft()
    {
        if (_recorder != null)
        {
            // A replay writes no recording.
            if (!Ran) Data = _recorder.Finish();
        }
        _recorder = null;
        _player = null;
        Playing = false;
    }

    // -- safety switch (once faulted, this run plays/records no further) --
    private static bool _faulted;
    private static int _faults;
    private static bool _toResults;

    private static void Stop(string reason)
    {
        Playing = false;
        Ran = false;
        Data = null;
        // The gauge's own autoplay word must not survive to the next manual play.
        CustomSong.Auto.AutoMark.Ran = false;
        CustomSong.Auto.AutoResults.BlockParticles(AutoSwitch.On);
    }

    /// <summary>Drops the staged run and returns the state to its base until the next song.</summary>
    private static void Forget()
    {
        Data = null;
        _recorder = null;
        _player = null;
        Playing = false;
        Ran = false;
        // The arm is dropped too, and clearing the results mark lets the next song start.
        Pending = false;
        _toResults = false;
    }

    private static void Fault(string where, Exception e)
    {
        _faulted = true;
        // Every fault is counted, but _faults is never reset, so only the first one since load is
        // logged.
        if (++_faults > 1) return; // the log names the first occurrence
        ModLog.Error($"replay: {where} faulted, replay disabled: {ModLog.Describe(e)}");
    }
}
