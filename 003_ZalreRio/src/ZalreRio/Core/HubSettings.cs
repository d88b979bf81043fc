/*
 * Holds every hub setting as one object that System.Text.Json reads from zalrerio.json and writes
 * back to it. Load builds the object from <storage>/ZalreRio/zalrerio.json, or from defaults when
 * that file is missing, and fills in the runtime-only paths. Properties marked JsonIgnore are
 * derived or runtime state and are never written. Save writes through a temporary file under a
 * static lock; Mutate runs an edit and that save under the same lock, then raises Changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalreRio.Core
{
    /// <summary>
    /// All is the zero value, so settings that never set FilteringMode, in code or in the file,
    /// read as All.
    /// </summary>
    public enum FilteringMode
    {
        All,
        Range,
        Specific
    }

    /// <summary>
    /// The hub's settings: the root of zalrerio.json in the ZalreRio folder under MusicBee's
    /// storage path, with the [SettingsSection] classes as its sections. Edits that must persist
    /// go through Mutate, which saves the file and raises Changed.
    /// </summary>
    public class HubSettings
    {
        /// <summary>
        /// PathFor joins FolderName and FileName under MusicBee's storage path; Load puts
        /// LogFileName in the same folder, so the log sits beside zalrerio.json.
        /// </summary>
        public const string FolderName = "ZalreRio";
        public const string FileName = "zalrerio.json";
        public const string LogFileName = "zalrerio.log";
        /// <summary>
        /// Static, so saves from every instance are serialised; Mutate takes it and then calls
        /// Save, which takes it again, and C#'s lock is re-entrant on one thread.
        /// </summary>
        private static readonly object SaveGate = new object();

        /// <summary>
        /// Raised only by Mutate, after the lock is released and whether or not the save succeeded;
        /// HubLogger.Configure subscribes to pick up a new LogLevel or LogPath.
        /// </summary>
        public event Action<HubSettings> Changed;

        // ---- Sections ----
        public CastSettings Cast { get; set; } = new CastSettings();
        /// <summary>
        /// Each section has an initialiser, so a file that omits a section still yields its
        /// defaults, but an explicit null in the file sets it to null; readers such as
        /// SmfmFieldProvider guard with ?. for that case.
        /// </summary>
        public TruedatSettings Truedat { get; set; } = new TruedatSettings();
        public ShuffleSettings Shuffle { get; set; } = new ShuffleSettings();
        public TranscodeSettings Transcode { get; set; } = new TranscodeSettings();
        public MediaSettings Media { get; set; } = new MediaSettings();
        public DiagnosticsSettings Diagnostics { get; set; } = new DiagnosticsSettings();
        public PerformanceSettings Performance { get; set; } = new PerformanceSettings();
        public LyricsFallbackSettings LyricsFallback { get; set; } = new LyricsFallbackSettings();
        public DashboardLayoutSettings DashboardLayout { get; set; } = new DashboardLayoutSettings();
        public AutoQSettings AutoQ { get; set; } = new AutoQSettings();
        public ThemeSettings Theme { get; set; } = new ThemeSettings();
        public CharmBarSettings CharmBar { get; set; } = new CharmBarSettings();
        public CustomFieldsSettings CustomFields { get; set; } = new CustomFieldsSettings();
        public MBXU.Search.SearchSettings Search { get; set; } = new MBXU.Search.SearchSettings();
        public List<EndpointConfig> Endpoints { get; set; } = new List<EndpointConfig>();
        /// <summary>
        /// No initialiser: AriaAllowedPrograms, BannedPeers, ClientBans, ClientNames,
        /// CharmLaunchAllowedSchemes and FooterLinks stay null when the file lacks them.
        /// </summary>
        public List<AriaAllowedProgram> AriaAllowedPrograms { get; set; }

        // ---- Hub identity, network and access ----
        public string HubId { get; set; }
        public int RestPort { get; set; } = 8080;
        public string ShellAddress { get; set; }
        public bool AllowRemoteConnections { get; set; }
        public bool AllowInternalProxy { get; set; }
        public FilteringMode FilteringMode { get; set; }
        public string FilterBaseIp { get; set; }
        public int FilterLastOctetMax { get; set; }
        public List<string> FilterAllowedIps { get; set; } = new List<string>();
        public string[] BannedPeers { get; set; }
        public ClientBan[] ClientBans { get; set; }
        /// <summary>
        /// These are nullable and have their own converters, so a file without AccessProfile or
        /// PartyAdmission leaves them null rather than giving them an enum value.
        /// </summary>
        [JsonConverter(typeof(NetworkAccessProfileConverter))] public NetworkAccessProfile? AccessProfile { get; set; }
        [JsonConverter(typeof(PartyAdmissionModeConverter))] public PartyAdmissionMode? PartyAdmission { get; set; }
        public bool BasicAuthEnabled { get; set; }
        public string BasicAuthPasswordHash { get; set; }
        public List<ApiKeyRecord> ApiKeys { get; set; } = new List<ApiKeyRecord>();
        /// <summary>
        /// Basic auth counts as on only when both the switch and a stored hash are present; enabled
        /// with an empty hash reads false.
        /// </summary>
        [JsonIgnore] public bool IsBasicAuthEffective => BasicAuthEnabled && !string.IsNullOrEmpty(BasicAuthPasswordHash);
        /// <summary>
        /// The null check covers an explicit null list in the file; a single key in the list is
        /// enough.
        /// </summary>
        [JsonIgnore] public bool IsApiKeyEffective => ApiKeys != null && ApiKeys.Count > 0;
        public Dictionary<string, string> ClientNames { get; set; }
        public WebSocketAuthMode WebSocketAuth { get; set; }
        public int RateLimitPinAttemptsPerMinute { get; set; } = 5;
        public bool DiscoveryEnabled { get; set; }
        public string DiscoveryName { get; set; }
        public bool SyncEnabled { get; set; }
        public string SyncRole { get; set; }
        public bool RemoteAppEnabled { get; set; }
        public bool RemoteAppApiDisabled { get; set; }

        // ---- API read-only switches and disables ----
        public bool ApiReadOnlyMode { get; set; }
        public bool ApiReadOnlyPlayer { get; set; }
        public bool ApiReadOnlyPlayerPlayback { get; set; }
        public bool ApiReadOnlyPlayerSeek { get; set; }
        public bool ApiReadOnlyPlayerVolume { get; set; }
        public bool ApiReadOnlyQueue { get; set; }
        public bool ApiReadOnlyQueueAdd { get; set; }
        public bool ApiReadOnlyQueueRemove { get; set; }
        public bool ApiReadOnlyQueueReorder { get; set; }
        public bool ApiReadOnlyLibrary { get; set; }
        public bool ApiReadOnlyLibraryTags { get; set; }
        public bool ApiReadOnlyLibraryDelete { get; set; }
        public bool ApiReadOnlyPlaylists { get; set; }
        public bool ApiReadOnlyPlaylistsCreate { get; set; }
        public bool ApiReadOnlyPlaylistsDelete { get; set; }
        public bool ApiReadOnlyPlaylistsModify { get; set; }
        public bool ApiDisableBanlist { get; set; }
        public bool ApiDisableLoved { get; set; }
        public bool ApiDisableLyricsFallback { get; set; }
        public bool ApiDisablePartyMode { get; set; }
        public bool ApiDisablePlayCountUpdates { get; set; }
        public bool ApiDisablePlayReporting { get; set; }
        public bool ApiDisableProxy { get; set; }
        public bool ApiDisableRatings { get; set; }
        public bool ApiDisableReactions { get; set; }
        public bool ApiDisableUndoHistory { get; set; }

        // A group switch (the whole player, queue, library or playlists) covers each of its actions.
        [JsonIgnore] public bool IsPlayerPlaybackReadOnly => ApiReadOnlyMode || ApiReadOnlyPlayer || ApiReadOnlyPlayerPlayback;
        /// <summary>
        /// Example: ApiReadOnlyPlayer alone makes playback, seek and volume read-only while queue,
        /// library and playlist actions stay writable; ApiReadOnlyMode alone makes all eleven of
        /// these properties true. Each is computed on every read.
        /// </summary>
        [JsonIgnore] public bool IsPlayerSeekReadOnly => ApiReadOnlyMode || ApiReadOnlyPlayer || ApiReadOnlyPlayerSeek;
        [JsonIgnore] public bool IsPlayerVolumeReadOnly => ApiReadOnlyMode || ApiReadOnlyPlayer || ApiReadOnlyPlayerVolume;
        [JsonIgnore] public bool IsQueueAddReadOnly => ApiReadOnlyMode || ApiReadOnlyQueue || ApiReadOnlyQueueAdd;
        [JsonIgnore] public bool IsQueueRemoveReadOnly => ApiReadOnlyMode || ApiReadOnlyQueue || ApiReadOnlyQueueRemove;
        [JsonIgnore] public bool IsQueueReorderReadOnly => ApiReadOnlyMode || ApiReadOnlyQueue || ApiReadOnlyQueueReorder;
        [JsonIgnore] public bool IsLibraryTagsReadOnly => ApiReadOnlyMode || ApiReadOnlyLibrary || ApiReadOnlyLibraryTags;
        [JsonIgnore] public bool IsLibraryDeleteReadOnly => ApiReadOnlyMode || ApiReadOnlyLibrary || ApiReadOnlyLibraryDelete;
        [JsonIgnore] public bool IsPlaylistsCreateReadOnly => ApiReadOnlyMode || ApiReadOnlyPlaylists || ApiReadOnlyPlaylistsCreate;
        [JsonIgnore] public bool IsPlaylistsDeleteReadOnly => ApiReadOnlyMode || ApiReadOnlyPlaylists || ApiReadOnlyPlaylistsDelete;
        [JsonIgnore] public bool IsPlaylistsModifyReadOnly => ApiReadOnlyMode || ApiReadOnlyPlaylists || ApiReadOnlyPlaylistsModify;

        // ---- Features and behaviour ----
        public bool ProtectMetadata { get; set; }
        public bool PartyAllowStreaming { get; set; }
        public bool MoodExportDisabled { get; set; }
        public bool MoodTagWriteDisabled { get; set; }
        public bool DisableMedia { get; set; }
        public bool DisableStreaming { get; set; }
        public bool DisableAppRestart { get; set; }
        public bool DisableRemoteConfig { get; set; }
        public bool DisableDeviceWake { get; set; }
        public bool DisableSetlistAwareTransport { get; set; }
        public bool DisableTagEditNotice { get; set; }
        public bool DisableExploreButton { get; set; }
        public bool OnlyShowLocalImages { get; set; }
        public bool RequireCharmRegistration { get; set; }
        public bool RuntimePromptsEnabled { get; set; } = true;
        public bool AriaEnabled { get; set; }
        public string[] CharmLaunchAllowedSchemes { get; set; }
        public string ExtraTransportButton { get; set; }
        public string HudExtraTransportButton { get; set; }
        public bool BroadcastPosition { get; set; } = true;
        public int PositionUpdateIntervalMs { get; set; } = 1000;
        public bool LowBandwidthMode { get; set; }
        public int? StopPlaybackAfterMinutes { get; set; }
        public bool FinishCurrentTrackAtLimit { get; set; }
        public bool RearmSleepTimerAfterStop { get; set; }
        public bool DebugMode { get; set; }
        /// <summary>
        /// HubLogger.Apply parses this case-insensitively; an unknown, empty or null value falls
        /// back to Debug, so "warn" gives Warn and "verbose" gives Debug.
        /// </summary>
        public string LogLevel { get; set; } = "Debug";
        public bool HideFooterLinks { get; set; }
        public List<FooterLink> FooterLinks { get; set; }
        /// <summary>
        /// Builds a new list on each call, so a caller that edits or keeps the result shares
        /// nothing with other callers.
        /// </summary>
        public static List<FooterLink> GetDefaultFooterLinks() => new List<FooterLink> { new FooterLink { Label = "Dashboard", Url = "/dashboard" }, new FooterLink { Label = "Diagnostics", Url = "/diag" } };

        // ---- Runtime, not saved ----
        [JsonIgnore] public string SettingsPath { get; set; }
        /// <summary>
        /// Load sets both paths after deserialising and JsonIgnore keeps them out of the file, so
        /// every Load rebuilds them; the log writer reopens its file whenever LogPath changes.
        /// </summary>
        [JsonIgnore] public string LogPath { get; set; }

        /// <summary>The mood catalog (mbxmoods.json) named by hand; empty = found under the storage path.</summary>
        public string MoodsFilePath { get; set; }

        /// <summary>Where the mood catalog is, as ResolveMoodsPath last found it.</summary>
        [JsonIgnore] public string ResolvedMoodsFilePath { get; private set; }

        /// <summary>Resolves the mood catalog: MoodsFilePath when set, else mbxmoods.json beside these settings or in MusicBee's storage.</summary>
        public string ResolveMoodsPath(string storagePath)
        {
            // The search root is the settings folder once SettingsPath is set, and storagePath
            // before that; the result is stored in ResolvedMoodsFilePath as well as returned.
            return ResolvedMoodsFilePath = PRIVIVIK.PathHelper.FindMoodsFile(MoodsFilePath,
                string.IsNullOrEmpty(SettingsPath) ? storagePath : Path.GetDirectoryName(SettingsPath), storagePath);
        }
        [JsonIgnore] public string ResolvedPagesPath => string.IsNullOrEmpty(SettingsPath) ? null : Path.Combine(Path.GetDirectoryName(SettingsPath), "pages");
        [JsonIgnore] public NativeQueueAuthority CastQueueAuthority { get; } = new NativeQueueAuthority();
        [JsonIgnore] public NativeCastPreferredSpeaker PreferredSpeakerRuntime { get; set; }

        public static string PathFor(string storagePath) => Path.Combine(storagePath, FolderName, FileName);

        /// <summary>Reads &lt;storage&gt;/ZalreRio/zalrerio.json; defaults when there is none yet.</summary>
        public static HubSettings Load(string storagePath)
        {
            // A missing file, or one that holds only the JSON null, yields a fresh HubSettings;
            // malformed JSON and read errors are not caught here and reach the caller.
            string path = PathFor(storagePath);
            var settings = File.Exists(path)
                ? JsonSerializer.Deserialize<HubSettings>(File.ReadAllText(path), JsonOptions.Read) ?? new HubSettings()
                : new HubSettings();
            settings.SettingsPath = path;
            settings.LogPath = Path.Combine(Path.GetDirectoryName(path), LogFileName);
            return settings;
        }

        /// <summary>Writes the settings to path (through a temporary file); false when that failed.</summary>
        public bool Save(string path)
        {
            // An empty path fails at once and writes no log line; Mutate reaches this when both
            // storagePath and SettingsPath are empty.
            if (string.IsNullOrEmpty(path)) return false;
            lock (SaveGate)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    string temp = path + ".tmp";
                    // The whole JSON goes to the .tmp first, so a failure while serialising or
                    // writing leaves the existing file as it was.
                    File.WriteAllText(temp, JsonSerializer.Serialize(this, JsonOptions.Default));
                    // File.Move with two arguments throws when the target exists, so the old file
                    // is deleted first.
                    if (File.Exists(path)) File.Delete(path);
                    File.Move(temp, path);
                    return true;
                }
                catch (Exception ex)
                {
                    // Failures are logged and reported as false, never thrown; HubController.Start
                    // turns a false into an IOException.
                    HubLogger.GetLogger("Settings").Error(ex, "Could not save the settings to {Path}", path);
                    return false;
                }
            }
        }

        /// <summary>
        /// Applies edit to these settings, saves them to the settings file under storagePath
        /// (SettingsPath when null) and raises Changed. The edit stays in memory when the save
        /// fails; the result says whether it was saved.
        /// </summary>
        public bool Mutate(string storagePath, Action<HubSettings> edit)
        {
            bool saved;
            lock (SaveGate)
            {
                // The edit runs inside the lock, so no other save can write a half-edited object;
                // if the edit throws, nothing is saved and Changed is not raised.
                edit(this);
                // A non-empty storagePath saves to PathFor(storagePath), which need not equal
                // SettingsPath; SettingsPath itself is left unchanged.
                saved = Save(string.IsNullOrEmpty(storagePath) ? SettingsPath : PathFor(storagePath));
            }
            // Raised even when saved is false, because the edit is in memory either way.
            Changed?.Invoke(this);
            return saved;
        }
    }
}
