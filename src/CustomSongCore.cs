using System.Collections.Generic;
using System.Text;

namespace CustomSong
{
    internal static partial class CustomSongCore
    {
        internal const string Version = "1.1.5";

        private static bool _registered;
        private static bool _visualsWaiting;  // the catalogue arrived, but its visual rows were not laid out yet
        private static List<ChartPack> _packs = new List<ChartPack>();
        /// <summary>
        /// Native pointer to the game's song asset table, or zero until the catalogue is found. A
        /// hot reload with either pointer still zero only re-imports and restores nothing.
        /// </summary>
        private static nint _songData;
        private static nint _packData;

        private static string _root;
        /// <summary>
        /// Only kept while no watcher runs. It is compared on each song-select visit to decide
        /// whether to reload.
        /// </summary>
        private static string _fingerprint;

        // The charts folder is watched while the game runs, because Infalsus collects them when the game
        // starts and will not harvest ones it finds later.  The change is noted here, on whatever thread
        // the watcher runs on, and the work happens at the next song-select visit: rebuilding the pool part
        // way through a scene could leave the game half-filled.
        private static System.IO.FileSystemWatcher _watcher;
        /// <summary>
        /// Volatile because the watcher thread sets it while the main thread reads and clears it.
        /// </summary>
        private static volatile bool _chartsDirty;

        private static bool _hooksInstalled;
        private static long _songSelectMark;        // set when the scene changes to song select; 0 once the page has appeared

        private const string SongSelectSceneName = "SongSelectScene";

        // ---- entry points -------------------------------------------------------------------------------

        internal static void Loaded() { }

        internal static void Initialize()
        {
            try
            {
                // Without the decoder this returns before any import, so _packs stays empty and
                // Update never tries to register.
                if (!ChartCodec.Resolve())
                {
                    ModLog.Error("the game's chart decoder could not be reached; no charts will load");
                    return;
                }

                StreamingAssets.Resolve();

                _root = ChartFolderLibrary.Locate();

                // Infalsus collects charts from its charts folders while it boots and will not harvest
                // ones it finds later on, so without this the player would have to restart after every
                // change.  The folders are watched here and the work is held until the game has returned
                // to the song select screen.  A folder that cannot be watched costs the hot reload, not
                // the mod: the fingerprint poll below remains as the fallback.
                StartWatcher(_root);

                // The folder is marked before the import reads it, so a change flagged while it
                // runs is taken in at the next visit.
                _chartsDirty = false;
                // The fingerprint is only the fallback when the folder could not be watched.
                if (_watcher == null)
                    _fingerprint = Fingerprint(_root);
                _packs = ChartFolderLibrary.ImportPacks(_root, Validate);

                // The font is only installed if a chart actually uses it: the default build pays nothing.
                try { if (SongFont.Detect(_packs)) Hooks.InstallFont(); }
                catch (System.Exception e) { ModLog.Error("the song font could not be installed: " + ModLog.Describe(e)); }

                ChartPoolPatch.Apply();
            }
            catch (System.Exception ex)
            {
                ModLog.Error("chart loading failed: " + ModLog.Describe(ex));
            }
        }

        internal static void Update()
        {
            // Capture runs first on every frame, so the main thread's context is known before any
            // work is posted to it.
            MainThread.Capture();
            // Hooks go in on the first frame rather than at plugin load.
            if (!_hooksInstalled)
                InstallHooks();

            VideoBackground.Follow();
            AutoSwitch.NoteOpen("frame");
            AutoRow.Tick();
            LevelLabelHooks.Check();
            Hooks.TickNewTags();
            Auto.AutoResults.Poll();
            Replay.ReplayScreen.Poll();

            // Registration happens once. After success or failure only the per-frame polls above
            // keep running.
            if (_registered)
                return;
            // With no packs at start, _registered stays false, and OnSceneTransition then never
            // runs a reload.
            if (_packs.Count == 0)
                return;

            try
            {
                // the asset tables can be live for a frame or two before the catalogue fills
                if (!SongCatalog.TryGetAssets(out _songData, out _packData))
                {
                    if (SongCatalog.Unusable)
                        _registered = true;    // give up quietly rather than retry forever
                    return;
                }

                // The game's own tables are recorded before anything is added, so a hot reload can
                // put them back.
                SongCatalog.CaptureBaseline(_songData, _packData);
                RegisterPacks();
                ScoreStore.Prepare();
                ScoreStore.ScanResults(_songData);
                // This is set before the visuals are applied. ApplyPackVisuals may find no visual
                // table yet and return without writing.
                _registered = true;
                ApplyPackVisuals();
                JacketCatalog.WarmAll();
                ModLog.Load("charts registered");
            }
            catch (System.Exception ex)
            {
                // A failure also ends registration, so one exception is not raised again on every
                // frame.
                _registered = true;
                ModLog.Error("registering the custom songs failed: " + ModLog.Describe(ex));
            }
        }

        // Everything here either wraps one of the game's own methods or registers the mod's own.
        private static void InstallHooks()
        {
            _hooksInstalled = true;

            Hooks.Install();

            AutoSwitchHook.Install();
            AutoRowHooks.Install();

            Auto.AutoHooks.Install();
            Auto.AutoResults.Install();

            Replay.ReplayScreen.Install();

            PackText.Install();
            SceneControl.Install();
            AudioOffset.Install();
            VideoBackground.Install();
            if (!ClearScore.Install()) ModLog.Error("clear score: the settings panel could not be patched; its row is left out");
        }

        internal static void OnSceneTransition(string destination)
        {
            // Nothing is reloaded before the first registration, and only entering song select
            // triggers it.
            if (!_registered)
                return;
            if (destination != SongSelectSceneName)
                return;
            HotReloadIfChanged();
            // The mark is taken after any reload, so it times from the end of that work.
            _songSelectMark = Timing.Now;
        }

        internal static long SongSelectMark => _songSelectMark;

        // The song select page has appeared; the mark set at the scene transition is cleared.
        internal static void PageArrived()
        {
            // Only the first arrival after a transition clears the mark; later ones do nothing.
            if (_songSelectMark == 0)
                return;
            _songSelectMark = 0;
        }

        // ---- hot reloading --------------------------------------------------------------------------------

        // Run between songs.  Every scan function in the catalog is written to *extend* what is already
        // there - a second pass appends another copy of every entry - so the rebuild puts the registration
        // tables back first, then re-threads this run's charts onto a fresh list.
        internal static void HotReloadIfChanged()
        {
            // With the watcher running the work is only paid for when something actually changed, rather
            // than re-deriving a fingerprint of every chart file on every visit; whatever set the flag is
            // drained here, on the song select page, which is the only place a rebuild is allowed to run.
            if (_watcher != null)
            {
                if (!_chartsDirty)
                    return;
                // Cleared before the rebuild, so a change made while the folder is read is taken in
                // at the next visit.
                _chartsDirty = false;
            }
            else
            {
                // A folder that is missing gives an empty fingerprint each time, so it never
                // counts as a change.
                if (Fingerprint(_root) == _fingerprint)
                    return;
            }

            if (!_registered || _songData == System.IntPtr.Zero || _packData == System.IntPtr.Zero)
            {
                // nothing has been registered, so there is nothing to restore
                _chartsDirty = false;
                if (_watcher == null) _fingerprint = Fingerprint(_root);
                _packs = ChartFolderLibrary.ImportPacks(_root, Validate);
                return;
            }

            try
            {
                ModLog.Load("charts changed on disk; reloading");
                SongCatalog.RestoreBaseline(_songData, _packData);

                // Every cache keyed on the previous run's charts is emptied, so removed charts do
                // not linger. Clearing the table set lets pack names be written again.
                _visualTables.Clear();
                ChartCatalog.Reset();
                AudioCatalog.Reset();
                JacketCatalog.Reset();
                JacketFactory.Reset();
                BackgroundCatalog.Reset();

                _chartsDirty = false;
                if (_watcher == null) _fingerprint = Fingerprint(_root);
                _packs = ChartFolderLibrary.ImportPacks(_root, Validate);

                // every mod charts folder gone leaves just the base game's songs
                if (_packs.Count == 0)
                {
                    SongCatalog.RefreshList(_songData);
                    PackText.RefreshLookup(_packData);
                    return;
                }

                RegisterPacks();
                ScoreStore.Refile();
                ScoreStore.ScanResults(_songData);
                ApplyPackVisuals();
                JacketCatalog.WarmAll();
                ModLog.Load("charts reloaded");
            }
            catch (System.Exception ex)
            {
                ModLog.Error("hot reload failed: " + ModLog.Describe(ex));
            }
        }

        // Put this run's charts through the settlement and write every registration table from the result.
        private static void RegisterPacks()
        {
            // Settlement may drop packs. Only the settled list is registered and kept.
            List<ChartPack> settled = SongCatalog.SettlePacks(_packs, _songData);
            if (settled.Count == 0)
            {
                _packs = settled;
                ModLog.Error("no custom song could be registered");
                return;
            }
            // Audio is registered before the songs are injected into the list.
            int audio = RegisterAudio(settled);
            int songs = SongCatalog.InjectPacks(_songData, _packData, settled);
            // _packs takes the settled list even when no song could be injected, so the visuals
            // use the settled pack ids.
            _packs = settled;
            if (songs == 0)
            {
                ModLog.Error("the custom songs could not be added to the game's song list");
                return;
            }
            ModLog.Load($"audio: {audio}, songs: {songs}, packs: {settled.Count}");
        }

        // The pack names and visuals go onto the game's visual table once it exists; until then this
        // is tried again later.
        private static void ApplyPackVisuals()
        {
            if (_packs.Count == 0)
                return;

            if (!PackText.TryGetVisuals(out nint assets))
            {
                // The wait is noted once per stretch of waiting; a later success resets it.
                if (!_visualsWaiting)
                    _visualsWaiting = true;
                return;
            }
            _visualsWaiting = false;

            if (!ApplyVisualsTo(assets))
                return;
            // The lookup is only refreshed after the visuals were actually written.
            PackText.RefreshLookup(_packData);
        }

        /// <summary>
        /// Returns false, writing nothing, when there are no packs, any pack id is negative, or the
        /// rows cannot be prepared. For pack ids 3, 7 and 5 the rows are prepared up to 7.
        /// </summary>
        internal static bool ApplyVisualsTo(nint assets)
        {
            if (_packs.Count == 0)
                return false;

            int top = 0;
            foreach (ChartPack pk in _packs)
            {
                if (pk.PackId < 0)
                    return false;
                if (pk.PackId > top)
                    top = pk.PackId;
            }

            // the rows are laid out for the highest pack id before anything is written into them
            if (!PackText.PrepareVisualRows(assets, top))
                return false;

            // Add returns false for a table already seen, so names are written only on the first
            // pass over each table.
            bool first = _visualTables.Add(assets);
            foreach (ChartPack pk in _packs)
            {
                if (first)
                {
                    if (pk.Names != null)
                        PackText.SetPackName(pk.PackId, pk.Names);
                    else
                        PackText.SetPackName(pk.PackId, pk.Name);
                }
                PackText.SetPackVisuals(assets, pk.PackId, pk);
            }
            return true;
        }

        // The asset tables already laid out this run; a table seen again gets its visuals but not its
        // names a second time.
        private static readonly HashSet<nint> _visualTables = new HashSet<nint>();

        /// <summary>
        /// After this, the next ApplyVisualsTo writes the pack names again.
        /// </summary>
        internal static void InvalidateVisualTables()
        {
            _visualTables.Clear();
        }

        internal static void RescanResults()
        {
            // Does nothing before scores are ready or before the song table has been found.
            if (!ScoreStore.Ready || _songData == System.IntPtr.Zero)
                return;
            ScoreStore.ScanResults(_songData);
        }

        internal static void Shutdown()
        {
            // The watcher is disposed first, so no flag is raised while the hooks come out.
            _watcher?.Dispose();
            _watcher = null;
            Hooks.Uninstall();
        }

        // ---- audio --------------------------------------------------------------------------------------

        // Each audio file is added on its own and left out on failure, so a bad file costs one
        // difficulty's music rather than the whole song.
        private static int RegisterAudio(List<ChartPack> packs)
        {
            // Returning 0 here still lets RegisterPacks go on to inject the songs, without custom
            // audio.
            if (!StreamingAssets.Resolve())
            {
                ModLog.Error("the game's asset manager could not be reached, so no custom audio can be registered");
                return 0;
            }

            int count = 0;
            foreach (ChartPack pk in packs)
            {
                foreach (ChartInfo chart in pk.Charts)
                {
                    // Index -1 registers the chart's main audio.
                    if (AudioCatalog.Add(chart.BaseName, chart.SongPath, -1, out string err))
                        count++;
                    else
                        ModLog.Error($"'{chart.Name}' was left out: " + err);
                    if (chart.Songs != null)
                    {
                        for (int d = 0; d < chart.Songs.Length; d++)
                        {
                            // Difficulty audio that is missing or is the same file as the main
                            // audio is skipped, so no file is added twice.
                            if (chart.Songs[d] == null || chart.Songs[d] == chart.SongPath)
                                continue;
                            if (AudioCatalog.Add(chart.BaseName, chart.Songs[d], d, out err))
                                count++;
                            else
                                ModLog.Error($"'{chart.Name}' difficulty {d} audio was left out: {err}");
                        }
                    }
                }
            }
            return count;
        }

        // ---- change detection ---------------------------------------------------------------------------

        // Watch the charts folder and carry any change across to the next song-select visit.  Nothing
        // beyond the flag happens here, because the callbacks run on a watcher thread, mid-scene and
        // possibly mid-frame, and a rebuild there could leave the game half-filled.
        private static void StartWatcher(string root)
        {
            // A missing folder leaves _watcher null, which switches change detection to the
            // fingerprint poll.
            if (string.IsNullOrEmpty(root) || !System.IO.Directory.Exists(root))
                return;
            try
            {
                _watcher = new System.IO.FileSystemWatcher(root)
                {
                    IncludeSubdirectories = true,
                    NotifyFilter = System.IO.NotifyFilters.FileName | System.IO.NotifyFilters.DirectoryName |
                                   System.IO.NotifyFilters.Size | System.IO.NotifyFilters.LastWrite,
                    InternalBufferSize = 65536,
                };
                _watcher.Changed += OnChartsChanged;
                _watcher.Created += OnChartsChanged;
                _watcher.Deleted += OnChartsChanged;
                _watcher.Renamed += OnChartsRenamed;
                _watcher.Error += OnChartsWatcherError;
                // Raising is enabled only after every handler is attached.
                _watcher.EnableRaisingEvents = true;
            }
            catch (System.Exception)
            {
                // Any failure leaves no watcher, so the fingerprint poll takes over.
                _watcher?.Dispose();
                _watcher = null;
            }
        }

        // A single write can arrive as a burst, and a watcher that overflowed is treated as a change:
        // the next visit rescans the folder whole.
        private static void OnChartsChanged(object sender, System.IO.FileSystemEventArgs e) => _chartsDirty = true;
        /// <summary>
        /// RenamedEventArgs derives from FileSystemEventArgs, so renames share the change handler.
        /// </summary>
        private static void OnChartsRenamed(object sender, System.IO.RenamedEventArgs e) => OnChartsChanged(sender, e);
        private static void OnChartsWatcherError(object sender, System.IO.ErrorEventArgs e) => _chartsDirty = true;

        /// <summary>
        /// One line per relevant file, as "path|length|ticks", for example "…/song.ogg|48000|T" for
        /// a 48000-byte file written at tick T. An error part way through returns the lines built
        /// so far, which compare as different.
        /// </summary>
        private static string Fingerprint(string root)
        {
            // A missing folder gives an empty string.
            if (string.IsNullOrEmpty(root) || !System.IO.Directory.Exists(root))
                return string.Empty;

            StringBuilder sb = new StringBuilder();
            try
            {
                foreach (string file in System.IO.Directory.GetFiles(root, "*", System.IO.SearchOption.AllDirectories))
                {
                    if (!Relevant(file))
                        continue;
                    System.IO.FileInfo fi = new System.IO.FileInfo(file);
                    sb.Append(file).Append('|').Append(fi.Length).Append('|')
                      .Append(fi.LastWriteTimeUtc.Ticks).Append('\n');
                }
            }
            catch (System.Exception) { }
            return sb.ToString();
        }

        private static bool Relevant(string path)
        {
            string name = System.IO.Path.GetFileName(path).ToLowerInvariant();
            // These two names count whatever their extension.
            if (name == "if" || name == "pack.json")
                return true;
            string ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
            // charts, audio, images and videos all count, so adding or changing any of them is noticed
            return ext == ".spc" || ext == ".ogg" || ext == ".mp3" || ext == ".wav"
                || ext == ".png" || ext == ".jpg" || ext == ".jpeg" || ext == ".mp4" || ext == ".falsum";
        }
    }
}
