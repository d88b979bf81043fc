using System;
using System.IO;
using System.Text.Json;
using System.Threading;

namespace ZalreRio.Core
{
    /// <summary>
    /// The hub's composition root, built by the plugin at Initialise: it loads the settings
    /// (&lt;storage&gt;/ZalreRio/zalrerio.json) and the log, keeps the resume point, and runs the
    /// hub's services between Start (the plugin's start sequence) and Stop (its teardown):
    /// the REST + WebSocket server, discovery and the schedulers.
    /// </summary>
    public sealed partial class HubController
    {
        private const string ResumeFileName = "resume.json";
        private static readonly Logger Log = HubLogger.GetLogger("Hub");
        private readonly object _resumeGate = new object();
        private DiscoveryModule _discovery;
        private int _started;

        public HubController(IMusicBeeApi api, string storagePath, SynchronizationContext ui)
        {
            UiContext = ui;
            MusicBee = api ?? throw new ArgumentNullException(nameof(api));
            if (string.IsNullOrEmpty(storagePath)) throw new ArgumentNullException(nameof(storagePath));
            StoragePath = storagePath;
            Settings = HubSettings.Load(storagePath);
            HubLogger.Configure(Settings);
            AutoQEngine = new AutoQEngine(api, Settings, Path.GetDirectoryName(Settings.SettingsPath));
            AutoQEngine.Bans.Banned += RecordBan;
            NotePlayer();
        }

        public IMusicBeeApi MusicBee { get; }

        /// <summary>MusicBee's persistent storage path; the hub's files are in its ZalreRio folder.</summary>
        public string StoragePath { get; }

        public HubSettings Settings { get; }

        public AutoQEngine AutoQEngine { get; }

        /// <summary>MusicBee's UI thread, for the queue edits that must run there (QueueHandlers.NativeProjectionUiContext).</summary>
        public SynchronizationContext UiContext { get; }

        /// <summary>Raised by the server as WebSocket clients come and go, with their count.</summary>
        public event Action<int> ClientCountChanged;

        public int ConnectedClientCount
        {
            get
            {
                int count = 0;
                CountClients(ref count);
                return count;
            }
        }

        /// <summary>Starts the hub's services once; a first run writes zalrerio.json with a new HubId.</summary>
        public void Start()
        {
            if (Interlocked.Exchange(ref _started, 1) == 1) return;
            if (string.IsNullOrEmpty(Settings.HubId)) Settings.HubId = Guid.NewGuid().ToString("N");
            if (!SaveSettings()) throw new IOException("Could not write " + Settings.SettingsPath);
            // The REST + WebSocket server (ZalreRio.REST) starts here.
            StartServer();
            AutoQEngine.RestoreRun();
            _sleepTimer = new StandalonePlaybackLimit(MusicBee, Settings, () => AutoQEngine.Radio.ProgramId != null, () => Clock(), true);
            OnPlayStateChanged(MusicBee.Player_GetPlayState());
            if (Settings.DiscoveryEnabled)
            {
                _discovery = new DiscoveryModule(Settings);
                _discovery.Start();
            }
            Log.Info("Hub {HubId} started on port {Port}; discovery {Discovery}",
                Settings.HubId, Settings.RestPort, _discovery != null ? "on" : "off");
        }

        /// <summary>Stops what Start started (also after a start that failed half-way) and saves the settings.</summary>
        public void Stop()
        {
            if (Interlocked.Exchange(ref _started, 0) == 0) return;
            try { _discovery?.Dispose(); }
            catch (Exception ex) { Log.Warn(ex, "Discovery did not stop cleanly"); }
            _discovery = null;
            _sleepTimer?.Dispose();
            StopServer();
            SaveSettings();
            Log.Info("Hub stopped");
        }

        public bool SaveSettings()
        {
            return Settings.Save(Settings.SettingsPath);
        }

        /// <summary>Sends a WebSocket event (PlayStateChanged, QueueChanged, ...) to the connected clients.</summary>
        public void Publish(string eventName, object data)
        {
            BroadcastEvent(eventName, data);
        }

        /// <summary>The track and position playback resumes at on the next start; (null, 0) when none was saved.</summary>
        public (string url, int positionMs) GetResumeData()
        {
            lock (_resumeGate)
            {
                try
                {
                    if (!File.Exists(ResumePath)) return (null, 0);
                    var data = JsonSerializer.Deserialize<ResumePoint>(File.ReadAllText(ResumePath));
                    return (data?.Url, data?.PositionMs ?? 0);
                }
                catch (Exception ex) when (ex is IOException || ex is JsonException || ex is UnauthorizedAccessException)
                {
                    Log.Warn("Resume data unreadable: {Message}", ex.Message);
                    return (null, 0);
                }
            }
        }

        public void SaveResumeData(string url, int positionMs)
        {
            lock (_resumeGate)
            {
                try
                {
                    File.WriteAllText(ResumePath, JsonSerializer.Serialize(new ResumePoint { Url = url, PositionMs = positionMs }));
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    Log.Warn("Resume data not saved: {Message}", ex.Message);
                }
            }
        }

        private string ResumePath => Path.Combine(Path.GetDirectoryName(Settings.SettingsPath), ResumeFileName);

        // The server's part of the hub (ZalreRio.REST) implements these.
        partial void StartServer();
        partial void StopServer();
        partial void BroadcastEvent(string eventName, object data);
        partial void CountClients(ref int count);

        internal sealed class ResumePoint
        {
            public string Url { get; set; }
            public int PositionMs { get; set; }
        }
    }
}
