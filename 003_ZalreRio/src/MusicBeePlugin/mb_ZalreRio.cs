/*
 * MusicBee's entry point. Initialise claims this instance's place in the process-wide registry,
 * marks setup done, then builds the adapter, storage path, UI context, HubController and the
 * play-state, resume and timer helpers, and wires settings and menus. ReceiveNotification forwards
 * MusicBee notifications to the controller and publishes hub events; the startup notification
 * hands BeginStart an ordered start sequence on a thread-pool worker. Close passes Teardown to the
 * lifetime and waits at most CloseTimeout. The window and cast partial methods are implemented in
 * the other parts of this class.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using ZalreRio.Core;
using ZalreRio.WebSocket;

namespace MusicBeePlugin
{
    /// <summary>
    /// MusicBee's entry point into mb_ZalreRio.dll. Initialise does the light setup once per
    /// runtime (API, storage path, UI context, HubController with the settings and the log, the
    /// play-state, resume and timer helpers, the Tools menu); MusicBee's startup notification
    /// runs the start sequence on a worker; Close runs the teardown exactly once, possibly on
    /// that worker, so it never waits on MusicBee's UI thread.
    /// </summary>
    public partial class Plugin
    {
        private const string MenuRoot = "mnuTools/ZalreRio/";
        /// <summary>
        /// Static, so it is shared by every Plugin instance in the process; it decides which
        /// instance runs and which one Configure targets.
        /// </summary>
        private static readonly PluginInstanceRegistry<Plugin> Registry = new PluginInstanceRegistry<Plugin>();
        /// <summary>
        /// How long Close waits for Teardown before returning.
        /// </summary>
        private static readonly TimeSpan CloseTimeout = TimeSpan.FromSeconds(10);
        private static readonly Logger Log = HubLogger.GetLogger("Plugin");
        private readonly PluginInfo _about = new PluginInfo();
        /// <summary>
        /// Set only through Registry.TryAcquire. While it is null, every MusicBee entry point
        /// returns early.
        /// </summary>
        private PluginStartupLifetime? _lifetime;
        private MusicBeeApiInterface _api;
        private IMusicBeeApi? _adapter;
        private string? _storagePath;
        private SynchronizationContext? _ui;
        private HubController? _controller;
        private PluginPlayStateObserver? _playState;
        private PluginResumeManager? _resume;
        private PluginTimerManager? _timers;

        public PluginInfo Initialise(IntPtr apiInterfacePtr)
        {
            Version version = typeof(Plugin).Assembly.GetName().Version;
            _about.Type = PluginType.General;
            _about.Name = "ZalreRio";
            _about.Description = "REST and WebSocket hub for MusicBee";
            _about.Author = "DORVELOR";
            // Version parts are cast to short; the assembly's Build number is reported as the
            // revision.
            _about.VersionMajor = (short)version.Major;
            _about.VersionMinor = (short)version.Minor;
            _about.Revision = (short)version.Build;
            _about.MinApiRevision = 50;
            _about.ReceiveNotifications = ReceiveNotificationFlags.PlayerEvents | ReceiveNotificationFlags.TagEvents;
            // Zero requests no embedded panel; Configure opens the Settings window instead.
            _about.ConfigurationPanelHeight = 0;
            // Must come before any _api use, including the refusal message below.
            _api.Initialise(apiInterfacePtr);
            lock (Registry.Gate)
            {
                // Checked under the registry gate. Acquisition is attempted only while this
                // instance has no lifetime; a refusal shows the reason and returns without any
                // setup.
                if (_lifetime == null && !Registry.TryAcquire(this, Teardown, out _lifetime))
                {
                    _api.MB_SetBackgroundTaskMessage?.Invoke("ZalreRio not started: " + Registry.RefusalReason);
                    return _about;
                }
                // When SetupDone refuses, the rest of the setup is skipped.
                if (!_lifetime!.Lifecycle.SetupDone())
                    return _about;
            }

            _adapter = new MusicBeeApiAdapter(_api);
            _storagePath = System.IO.Path.GetFullPath(_adapter.Setting_GetPersistentStoragePath());
            // The calling thread's context is captured first. CreateWindowContext can then replace
            // it with MusicBee's window context, which keeps this one as its fallback.
            _ui = SynchronizationContext.Current;
            CreateWindowContext(_ui, ref _ui);
            _controller = new HubController(_adapter, _storagePath, _ui);
            // Opening the settings is posted to the UI context when one exists, so callers on
            // other threads do not open it themselves.
            _controller.OpenSettings = () => { if (_ui != null) _ui.Post(_ => ShowSettings(), null); else ShowSettings(); };
            Log.Info("ZalreRio {Version} set up; storage {Path}", version, _storagePath);
            _playState = new PluginPlayStateObserver(() => _adapter.Player_GetPlayState());
            _resume = new PluginResumeManager(_controller, _adapter);
            // The timers get lambdas, so they read the current client count and settings each
            // time.
            _timers = new PluginTimerManager(() => _controller.ConnectedClientCount, () => _controller.Settings,
                _resume.OnResumeSaveTick, BroadcastPosition);
            _controller.ClientCountChanged += _timers.OnClientCountChanged;
            // Removed again in the teardown's hub step.
            _controller.Settings.Changed += SettingsChanged;
            AddMenuItems();
            StartCharms();
            return _about;
        }

        public void ReceiveNotification(string sourceFileUrl, NotificationType type)
        {
            // _lifetime is read once, so the checks and BeginStart below use the same lifetime.
            PluginStartupLifetime? lifetime = _lifetime;
            // Notifications that arrive before setup or after close are ignored.
            if (lifetime == null || lifetime.Lifecycle.IsClosed || _controller == null)
                return;
            try
            {
                switch (type)
                {
                    case NotificationType.PluginStartup:
                        BeginStart(lifetime);
                        break;
                    case NotificationType.PlayStateChanged:
                        _controller.NotePlayback();
                        _playState!.Observe(state =>
                        {
                            _resume!.OnPlayStateChanged(state, () => _playState.IsPlaying);
                            _timers!.SetPlayState(state == ZalreRio.Core.PlayState.Playing);
                            PlaybackTransitionTracker.Record(state);
                            _controller.OnPlayStateChanged(state);
                            _controller.Publish("PlayStateChanged", new PlayStateChangedData { State = state.ToString() });
                        });
                        break;
                    case NotificationType.TrackChanged:
                        // The order matters here: the skip is recorded and the resume state is
                        // updated before the TrackChanged event is published and AutoQ refills.
                        _controller.RecordSkip();
                        _resume!.NotifyTrackChanged();
                        _resume.OnTrackChanged(sourceFileUrl, _adapter!.NowPlaying_GetDuration());
                        _controller.Publish("TrackChanged", new { fileUrl = sourceFileUrl });
                        _controller.OnTrackChanged(sourceFileUrl);
                        _controller.AutoQEngine.RefreshAndQueue();
                        break;
                    case NotificationType.NowPlayingListChanged:
                        int index = _adapter!.NowPlayingList_GetCurrentIndex();
                        int total = 0;
                        while (!string.IsNullOrEmpty(_adapter.NowPlayingList_GetListFileUrl(total))) total++;
                        _controller.Publish("QueueChanged", new QueueChangedData { Action = "changed", Index = index, TotalTracks = total });
                        _controller.RecordQueueChange();
                        break;
                    case NotificationType.VolumeLevelChanged:
                    case NotificationType.VolumeMuteChanged:
                        _controller.Publish("VolumeChanged", new VolumeChangedData { Volume = _adapter!.Player_GetVolume(), Muted = _adapter.Player_GetMute() });
                        _controller.RecordVolumeChange();
                        break;
                    case NotificationType.TagsChanged:
                    case NotificationType.RatingChanged:
                        // An unparsable or empty rating leaves rating at 0.
                        int.TryParse(_adapter!.Library_GetFileTag(sourceFileUrl, ZalreRio.Core.MetaDataType.Rating), out int rating);
                        _controller.Publish("MetadataChanged", new MetadataChangedData
                        {
                            FileUrl = sourceFileUrl,
                            Rating = rating,
                            Love = _adapter.Library_GetFileTag(sourceFileUrl, ZalreRio.Core.MetaDataType.RatingLove)
                        });
                        break;
                }
            }
            catch (Exception ex)
            {
                // Every failure is logged here and never reaches MusicBee.
                Log.Warn(ex, "Notification {Type} failed", type);
            }
        }

        public bool Configure(IntPtr panelHandle)
        {
            // The registry picks which instance shows Settings; a missing lifetime counts as
            // closed.
            Registry.ResolveConfigurationTarget(this, _lifetime?.Lifecycle.IsClosed ?? true).ShowSettings();
            return true;
        }

        public void SaveSettings()
        {
            // A no-op before setup.
            _controller?.SaveSettings();
        }

        public void Close(PluginCloseReason reason)
        {
            PluginStartupLifetime? lifetime = _lifetime;
            if (lifetime == null)
                return;
            Log.Info("Closing ({Reason})", reason);
            // A false return only logs a warning, and this method returns after CloseTimeout.
            if (!lifetime.Close(CloseTimeout))
                Log.Warn("Teardown still running after {Seconds} s", CloseTimeout.TotalSeconds);
        }

        public void Uninstall()
        {
            // Nothing outside <storage>/ZalreRio is ZalreRio's; the folder stays for a reinstall.
            Log.Info("Uninstalled; settings stay in {Path}", _controller?.Settings.SettingsPath);
        }

        private void BeginStart(PluginStartupLifetime lifetime)
        {
            // A refused start, such as a repeated startup notification, is only logged.
            if (!lifetime.TryBeginStart(out string? refusal))
            {
                Log.Info("Start not begun: {Reason}", refusal);
                return;
            }
            // The start steps run off MusicBee's notification thread.
            Task.Run(() =>
            {
                try
                {
                    var clock = Stopwatch.StartNew();
                    // The hub starts first because the cast step uses its server. The sequence is
                    // given the closed check and a per-step timing callback.
                    StartupOutcome outcome = new PluginStartupSequence()
                        .Add("hub", _controller!.Start)
                        .Add("cast", () => StartCastOutput())
                        .Add("timers", () => _timers!.SetPlayState(_adapter!.Player_GetPlayState() == ZalreRio.Core.PlayState.Playing))
                        .Add("resume", () =>
                        {
                            // A null Shuffle section counts as no resume.
                            if (_controller.Settings.Shuffle?.ResumeOnStart ?? false)
                                _resume!.TryResumePlayback();
                        })
                        .Run(() => lifetime.Lifecycle.IsClosed,
                            (name, ms) => Log.Debug("Start step {Step} done in {Ms} ms", name, ms));
                    // A canceled or failed sequence marks the start failed; only an error is
                    // logged as one.
                    if (outcome.Completed)
                    {
                        lifetime.Lifecycle.CompleteStart();
                        Log.Info("Start sequence completed in {Ms} ms", clock.ElapsedMilliseconds);
                    }
                    else
                    {
                        lifetime.Lifecycle.FailStart();
                        if (outcome.Canceled)
                            Log.Info("Start sequence canceled: ZalreRio is closing");
                        else
                            Log.Error(outcome.Error, "Start sequence failed at step {Step}", outcome.FailedStep);
                    }
                }
                finally
                {
                    // Runs whether the sequence finished, failed or threw.
                    lifetime.WorkerExited();
                }
            });
        }

        private void Teardown()
        {
            Exception? first = null;
            // Each step catches its own exception, so every later step still runs, and only the
            // first failure is kept.
            void Step(string name, Action action)
            {
                try { action(); }
                catch (Exception ex)
                {
                    first ??= ex;
                    Log.Error(ex, "Teardown step {Step} failed", name);
                }
            }

            // The resume position is saved while the hub is still up. Cast is disposed before the
            // hub stops.
            Step("resume", () => _resume?.SaveFinalPosition());
            Step("timers", () => _timers?.Dispose());
            Step("play state", () => _playState?.Dispose());
            Step("cast", () => StopCastOutput());
            Step("windows", () => CloseWindows());
            Step("hub", () =>
            {
                if (_controller == null) return;
                _controller.Settings.Changed -= SettingsChanged;
                _controller.Stop();
            });
            Log.Info("Teardown done");
            // Gives the log queue up to 50 × 20 ms = 1 s to drain.
            for (int i = 0; i < 50 && HubLogger.QueueDepth > 0; i++) Thread.Sleep(20);
            // The first failure is rethrown only after every step has run.
            if (first != null) throw first;
        }

        private void SettingsChanged(HubSettings settings)
        {
            // Settings edits take effect on the running position and resume timers.
            _timers?.RefreshPositionInterval();
            _timers?.UpdateResumeSaveTimer();
        }

        private void BroadcastPosition()
        {
            // Called by the position timer; nothing is published before the controller exists.
            _controller?.Publish("PositionChanged", new PositionChangedData
            {
                Position = _adapter!.Player_GetPosition(),
                Duration = _adapter.NowPlaying_GetDuration()
            });
        }

        private void AddMenuItems()
        {
            // Hosts without menu support get no entries.
            if (_api.MB_AddMenuItem == null) return;
            _api.MB_AddMenuItem(MenuRoot + "Settings", "ZalreRio: Settings", (sender, e) => ShowSettings());
            _api.MB_AddMenuItem(MenuRoot + "AutoQ Workbench", "ZalreRio: AutoQ Workbench", (sender, e) =>
            {
                // shown stays false when the window part returns early, which leads to the "not in
                // this build" message.
                bool shown = false;
                ToggleWorkbench(ref shown);
                if (!shown) WindowUnavailable("AutoQ Workbench");
            });
            _api.MB_AddMenuItem(MenuRoot + "Client Management", "ZalreRio: Client Management", (sender, e) =>
            {
                bool shown = false;
                ShowClientManagement(ref shown);
                if (!shown) WindowUnavailable("Client Management");
            });
        }

        private void ShowSettings()
        {
            bool shown = false;
            ShowSettingsWindow(ref shown);
            if (!shown) WindowUnavailable("Settings");
        }

        private void WindowUnavailable(string name)
        {
            Log.Warn("The {Window} window is not in this build", name);
            // Also shown in MusicBee's status text when the host provides that call.
            _api.MB_SetBackgroundTaskMessage?.Invoke("ZalreRio: the " + name + " window is not in this build");
        }

        // The window parts of the plugin implement these: MusicBee's window as UI context
        // (MusicBeeWindowContext), and the Settings, AutoQ Workbench and Client Management windows.
        // CloseWindows runs in the teardown, possibly on the start worker: it may Post to the UI, never Send.
        partial void CreateWindowContext(SynchronizationContext? initialiseContext, ref SynchronizationContext? ui);
        partial void ShowSettingsWindow(ref bool shown);
        partial void ToggleWorkbench(ref bool shown);
        partial void ShowClientManagement(ref bool shown);
        partial void CloseWindows();
        /// <summary>
        /// Runs as the "cast" start step, after "hub".
        /// </summary>
        partial void StartCastOutput();
        /// <summary>
        /// Runs in the teardown before the hub stops.
        /// </summary>
        partial void StopCastOutput();
    }
}
