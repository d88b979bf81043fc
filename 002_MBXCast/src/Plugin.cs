/*
 * Connects MusicBee to the cast bridge as an output device, a docked bar and a settings page.
 * Initialise fills the plugin description, and either the PluginStartup notification or the first
 * dock panel runs Start. Start sets the storage folder, the log settings, a BridgeClient and a
 * NativeOutputAdapter wired to MusicBee's player through delegates. After that, player events,
 * output-device calls and seeks go to the adapter or bridge, while a two-second timer follows the
 * hub's log level and tells MusicBee when the device list changes. Before Start, the device
 * methods return false, zero or empty, Configure returns false and Log writes nothing.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using MBXCast;

namespace MusicBeePlugin
{
    /// <summary>
    /// MusicBee's entry point into mb_MBXCast.dll: the output device "MBXCast (Dedicated)" (NativeOutputAdapter over
    /// the bridge the ZalreRio plugin publishes in this process), the docked Cast bar and the settings panel.
    /// </summary>
    public partial class Plugin
    {
        /// <summary>
        /// Holds the output name the adapter saves, which loadLastOutput reads back. Uninstall
        /// deletes it too.
        /// </summary>
        private const string LastOutputFile = "mbxcast-last-output.txt";
        private const string LogFile = "mbxcast.log";
        private readonly PluginInfo _about = new PluginInfo();
        /// <summary>
        /// Serializes log appends, since Log runs from the timer thread as well as from MusicBee's
        /// calls and the adapter's callbacks.
        /// </summary>
        private readonly object _logGate = new object();
        private MusicBeeApiInterface _api;
        private string _storage;
        private CastLogSettings _logSettings;
        private BridgeClient _bridge;
        private NativeOutputAdapter _adapter;
        private CastPanel _panel;
        /// <summary>
        /// Fires Watch at once and then every 2000 ms. It is the first thing Close disposes.
        /// </summary>
        private System.Threading.Timer _watch;
        /// <summary>
        /// Records whether the last Watch saw the device listed. It starts false, so a first tick
        /// that finds the device listed still sends RenderingDevicesChanged.
        /// </summary>
        private bool _listed;

        public PluginInfo Initialise(IntPtr apiInterfacePtr)
        {
            // The API must be bound before this method or Start calls anything else in MusicBee.
            _api.Initialise(apiInterfacePtr);
            // Only the part before the first '+' or '-' is parsed, so "1.4.2-beta+abc" gives
            // 1.4.2. A string that fails to parse leaves version null and every number 0.
            Version.TryParse(AboutInfo.Version.Split('+', '-')[0], out Version version);
            _about.Type = PluginType.Upnp;
            _about.Name = AboutInfo.Product;
            _about.Description = AboutInfo.Tagline;
            _about.Author = AboutInfo.Author;
            _about.VersionMajor = (short)(version?.Major ?? 0);
            _about.VersionMinor = (short)(version?.Minor ?? 0);
            // Version.Build is -1 when only two parts are given, so "1.4" would give revision -1
            // without the floor of 0.
            _about.Revision = (short)Math.Max(0, version?.Build ?? 0);
            _about.MinApiRevision = 50;
            _about.ReceiveNotifications = ReceiveNotificationFlags.PlayerEvents;
            // Configure reuses this height for its own window when MusicBee hands it no panel.
            _about.ConfigurationPanelHeight = 420;
            return _about;
        }

        public void ReceiveNotification(string sourceFileUrl, NotificationType type)
        {
            try
            {
                // Startup builds everything. Any other notification that arrives before the
                // adapter exists is dropped.
                if (type == NotificationType.PluginStartup)
                    Start();
                else if (_adapter == null)
                    return;
                else if (type == NotificationType.PlayStateChanged)
                {
                    PlayState state = _api.Player_GetPlayState();
                    // Any play state other than playing, paused or stopped maps to null and is not
                    // forwarded.
                    string mapped = state == PlayState.Playing ? "PLAYING" : state == PlayState.Paused ? "PAUSED"
                        : state == PlayState.Stopped ? "STOPPED" : null;
                    if (mapped != null)
                        _ = _adapter.NotifyPlayStateAsync(mapped, sourceFileUrl ?? _api.NowPlaying_GetFileUrl());
                }
                else if (type == NotificationType.VolumeLevelChanged || type == NotificationType.VolumeMuteChanged)
                {
                    // One bridge snapshot decides whether the volume is ours to set. The same
                    // snapshot supplies the generation and session id sent with the change.
                    BridgeState state = _bridge.Read();
                    if (!_adapter.CanControlVolume(state))
                        return;
                    if (type == NotificationType.VolumeLevelChanged)
                        _ = _bridge.SetVolumeAsync(state.Generation, state.SessionId, _api.Player_GetVolume());
                    else
                        _ = _bridge.SetMutedAsync(state.Generation, state.SessionId, _api.Player_GetMute());
                }
            }
            catch (Exception error)
            {
                // Exceptions are logged rather than passed back into MusicBee.
                Log("Warning: MBXCast notification " + type + " failed: " + error.Message);
            }
        }

        private void Start()
        {
            // Start can be reached from both PluginStartup and OnDockablePanelCreated. Once the
            // bridge exists, the second call does nothing.
            if (_bridge != null)
                return;
            // _storage is set before the log settings so that their LoadWarning reaches the file.
            // Log drops every line while _storage is null.
            _storage = _api.Setting_GetPersistentStoragePath();
            _logSettings = new CastLogSettings(_storage);
            if (_logSettings.LoadWarning != null)
                Log("Warning: " + _logSettings.LoadWarning);
            _bridge = new BridgeClient(_storage, Log);
            // Gives the active output name, or null when MusicBee cannot list its outputs.
            _bridge.ReadOutputForPreferredDisable = () => Outputs()?.Item2;
            string lastOutput = Path.Combine(_storage, LastOutputFile);
            // The adapter sees MusicBee only through these delegates. The last output is kept
            // trimmed in a file and reads back as null when the file is absent. defaultOutput
            // picks the first name containing "default", otherwise the first name that is not the
            // adapter's own device. So {DeviceName, "Speakers"} gives "Speakers", and an empty
            // list gives null.
            _adapter = new NativeOutputAdapter(
                _bridge.Read,
                _bridge.PlaybackAsync,
                () => NativeOutputAdapter.MustAvoidSynchronousWait(Control.FromHandle(_api.MB_GetWindowHandle())),
                Log,
                followPrepare: _bridge.FollowPrepareAsync,
                followApply: _bridge.FollowApplyAsync,
                readOutputs: Outputs,
                setOutput: name => _api.Player_SetOutputDevice(name),
                loadLastOutput: () => File.Exists(lastOutput) ? File.ReadAllText(lastOutput).Trim() : null,
                saveLastOutput: name => File.WriteAllText(lastOutput, name ?? ""),
                stopCast: (generation, destination) => _bridge.ReleaseDestinationAsync(generation, destination),
                trace: _bridge.TracePlayback,
                preferred: (generation, action, request) => _bridge.PreferredAsync(generation, action, requestId: request),
                defaultOutput: names => names.FirstOrDefault(n => n.IndexOf("default", StringComparison.OrdinalIgnoreCase) >= 0)
                    ?? names.FirstOrDefault(n => n != NativeOutputAdapter.DeviceName),
                playState: () => _api.Player_GetPlayState().ToString(),
                currentFile: () => _api.NowPlaying_GetFileUrl(),
                requestPlay: () => _api.Player_PlayPause(),
                sendForItem: _bridge.PlaybackForItemAsync,
                pauseForConnection: () => _api.Player_PlayPause(),
                stopForConnection: () => _api.Player_Stop());
            // The handoff watcher starts only after the adapter is fully built.
            _adapter.StartHandoffWatcher();
            // A thread-pool timer with a due time of 0, so Watch runs once at start and then every
            // two seconds.
            _watch = new System.Threading.Timer(_ => Watch(), null, 0, 2000);
            Log("Info: MBXCast " + AboutInfo.Version + " started; storage " + _storage);
        }

        // The hub's log level for "Follow ZalreRio", and MusicBee's output list when the device comes or goes.
        private void Watch()
        {
            // Exceptions are caught here because an unhandled one on a timer's thread-pool thread
            // would end the process.
            try
            {
                // The hub's effective level is pushed on every tick, so when the log follows the
                // hub a change takes effect within one period.
                _logSettings.ObserveHubLevel(_bridge.ReadEffectiveLogLevel(), "ZalreRio");
                bool listed = _adapter.GetRenderingDevices().Length > 0;
                // MusicBee is told only when the listing flips, not on every tick. The
                // null-conditional skips the call when the API has no notification callback.
                if (listed == _listed)
                    return;
                _listed = listed;
                _api.MB_SendNotification?.Invoke(CallbackType.RenderingDevicesChanged);
            }
            catch (Exception error)
            {
                Log("Warning: MBXCast watch failed: " + error.Message);
            }
        }

        private (string[], string)? Outputs()
        {
            // The nullable tuple is null when MusicBee's call returns false, so callers read the
            // names and the active output only on success.
            return _api.Player_GetOutputDevices(out string[] names, out string active) ? (names, active) : ((string[], string)?)null;
        }

        /// <summary>
        /// Empty before Start.
        /// </summary>
        public string[] GetRenderingDevices() => _adapter?.GetRenderingDevices() ?? Array.Empty<string>();

        public int[] GetRenderingSettings() => new[] { 0, 44100, 2, 16 };

        public bool SetActiveRenderingDevice(string name) => _adapter != null && _adapter.SetActiveRenderingDevice(name);

        public bool PlayToDevice(string url, int streamHandle) => _adapter != null && _adapter.PlayToDevice(url, streamHandle);

        public bool QueueNext(string url) => false;

        public int GetPlayPosition() => _adapter?.GetPlayPosition() ?? 0;

        public bool SetPlayPosition(int positionMs)
        {
            if (_adapter == null)
                return false;
            // The seek starts without being awaited. True is reported whenever the adapter exists,
            // whatever the seek's outcome.
            _ = _adapter.SeekAsync(positionMs);
            return true;
        }

        // The docked Cast bar, placed by MusicBee in its layout.
        public int OnDockablePanelCreated(Control panel)
        {
            // MusicBee may create the panel before PluginStartup, so Start runs here if the bridge
            // is still missing.
            if (_bridge == null)
                Start();
            // Notice and ConnectionPlayMessage are read through lambdas, so the panel sees the
            // adapter's current values rather than ones captured now.
            _panel = new CastPanel(_bridge, () => _adapter.Notice, false, _adapter, () => _adapter.ConnectionPlayMessage)
            {
                Dock = DockStyle.Fill
            };
            // The panel can ask for the skin colours again. Its settings request opens Configure
            // in a window of its own, because no panel handle is passed.
            _panel.ThemeRequested += (s, e) => Theme(_panel);
            _panel.SettingsRequested += (s, e) => Configure(IntPtr.Zero);
            panel.Controls.Add(_panel);
            Theme(_panel);
            return _panel.ContentHeight;
        }

        private void Theme(Control control)
        {
            // Each skin element and colour component is read through MusicBee. The result,
            // together with the high-contrast flag and Log, is applied to the whole control tree.
            CastTheme.Read((element, component) => _api.Setting_GetSkinElementColour(element, ElementState.ElementStateDefault, component),
                SystemInformation.HighContrast, Log).Apply(control);
        }

        // MusicBee's preferences page hands a panel; without one (the About menu item) the page opens in its own window.
        public bool Configure(IntPtr panelHandle)
        {
            // Without Start there is no bridge to show, so the page reports false.
            if (_bridge == null)
                return false;
            Control host = panelHandle == IntPtr.Zero ? null : Control.FromHandle(panelHandle);
            Form window = null;
            // With no host panel, a window of the configured height is created. window stays null
            // when MusicBee supplies the panel.
            if (host == null)
                host = window = new Form { Text = "MBXCast", ClientSize = new Size(460, _about.ConfigurationPanelHeight), StartPosition = FormStartPosition.CenterParent };
            var settings = new CastPanel(_bridge, settings: true) { Dock = DockStyle.Fill };
            // The about text comes from this one snapshot at open time and is not refreshed while
            // the page stays up.
            BridgeState state = _bridge.Read();
            var about = new Label
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                MaximumSize = new Size(440, 0),
                Padding = new Padding(8),
                Text = AboutInfo.Product + " " + AboutInfo.Version + " - " + AboutInfo.Tagline + "\n" + AboutInfo.Author + "\n\n"
                    + string.Join("\n", AboutInfo.Bridge(state.Available, state.BridgeMachine),
                        AboutInfo.Instance(state.Available, _storage),
                        AboutInfo.Engine(state.Available, state.EngineAddress, state.EngineLocation, state.EngineAddressFallback),
                        AboutInfo.Cast(state.Available, state.Active, state.Fresh, state.MusicBeeOwned, state.CastMode, state.ReceiverName, state.PlayerState),
                        AboutInfo.Controller(state), AboutInfo.Driver(state.Available, state.QueueDriver),
                        _adapter.DescribeAttachment(state))
            };
            var level = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160 };
            // FollowHub leads the list. A pick is saved at once through SetSelection, which is why
            // SaveSettings has nothing to do.
            level.Items.AddRange(new object[] { CastLogSettings.FollowHub, "Trace", "Debug", "Info", "Warning", "Error" });
            level.SelectedItem = _logSettings.Selection;
            var levelText = new Label { AutoSize = true, Text = "Log level: " + _logSettings.SourceDescription, Padding = new Padding(0, 6, 0, 0) };
            level.SelectedIndexChanged += (s, e) =>
            {
                _logSettings.SetSelection((string)level.SelectedItem);
                levelText.Text = "Log level: " + _logSettings.SourceDescription;
            };
            var levelRow = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(8, 0, 8, 0) };
            levelRow.Controls.Add(level);
            levelRow.Controls.Add(levelText);
            // Docking runs from the last-added control, so the about label takes the top, the
            // level row sits under it and the settings panel fills the rest.
            host.Controls.Add(settings);
            host.Controls.Add(levelRow);
            host.Controls.Add(about);
            Theme(host);
            // Only a standalone window needs showing, and it is owned by MusicBee's main window. A
            // hosted page is already visible.
            window?.Show(Control.FromHandle(_api.MB_GetWindowHandle()));
            return true;
        }

        public void SaveSettings()
        {
            // Every change goes live through the bridge or CastLogSettings.
        }

        // The adapter's order: stop the preferred-speaker work, move MusicBee off the MBXCast output, then drop the panel and the bridge.
        public void Close(PluginCloseReason reason)
        {
            // The timer goes first so that no new Watch tick starts during teardown.
            // Preferred-speaker work stops before the adapter is disposed. The bridge, which the
            // adapter and panel use, goes last.
            _watch?.Dispose();
            _adapter?.StopPreferredForShutdown();
            _adapter?.Dispose();
            _panel?.Dispose();
            _bridge?.Dispose();
            Log("Info: MBXCast closed (" + reason + ")");
        }

        public void Uninstall()
        {
            // Deletes the log-level file, the last-output file and the log. File.Delete does
            // nothing for a file that is absent.
            foreach (string file in new[] { "mbxcast-log-level.txt", LastOutputFile, LogFile })
                File.Delete(Path.Combine(_storage ?? _api.Setting_GetPersistentStoragePath(), file));
        }

        private void Log(string line)
        {
            // Lines are dropped until Start sets _storage, and whenever the settings reject them.
            // While _logSettings is still null, the comparison with false fails and the line is
            // written.
            if (_storage == null || _logSettings?.ShouldWrite(line) == false)
                return;
            try
            {
                // Each line is stamped with local time to the millisecond. An IOException, such as
                // a locked file, drops the line instead of throwing.
                lock (_logGate)
                    File.AppendAllText(Path.Combine(_storage, LogFile), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + line + Environment.NewLine);
            }
            catch (IOException)
            {
            }
        }
    }
}
