using System;
using System.IO;
using PRIVIVIK.Cast;

namespace ZalreRio.Core
{
    /// <summary>
    /// Cast to Device settings.
    /// </summary>
    [SettingsSection]
    public class CastSettings
    {
        /// <summary>Let the paired ZalreRio Shell cast MusicBee's queue to a Google Cast
        /// receiver on this network. The receiver fetches each track from this hub
        /// itself, so this needs a LAN address (remote connections on) and a running
        /// Shell. Off means /cast answers 503 and no receiver is ever contacted.</summary>
        [ConfigSetting(Category = "Streaming",
            Description = "Let the paired ZalreRio Shell cast MusicBee's queue to a Google Cast receiver on this network. The receiver fetches each track from this hub itself, so this needs a LAN address (remote connections on) and a running Shell. Off means /cast answers 503 and no receiver is ever contacted.")]
        public bool Enabled { get; set; } = true;

        /// <summary>
        /// Has no initializer, so it holds the enum's zero value until set. It carries no
        /// ConfigSetting attribute, unlike Enabled above.
        /// </summary>
        public CastQueueMode QueueMode { get; set; }

        /// <summary>
        /// Also has no initializer and defaults to the enum's zero value.
        /// </summary>
        public CastRemoteQueuePolicy RemoteQueuePolicy { get; set; }

        /// <summary>
        /// Null until a configuration request is stored.
        /// </summary>
        public NativeCastQueueConfigurationRequest? PendingQueueConfiguration { get; set; }

        /// <summary>
        /// Besides Enabled, this is the only setting in the section that defaults to true.
        /// </summary>
        public bool AutoOutputHandoff { get; set; } = true; // default ON

        /// <summary>
        /// Off by default. The speaker id and name below start as null.
        /// </summary>
        public bool PreferredSpeakerEnabled { get; set; }

        public string? PreferredSpeakerId { get; set; }

        public string? PreferredSpeakerName { get; set; }

        /// <summary>
        /// Defaults to false, as does PreferredSpeakerKeepAwake below.
        /// </summary>
        public bool PreferredSpeakerWake { get; set; }

        public bool PreferredSpeakerKeepAwake { get; set; }

        /// <summary>
        /// Defaults to the string "cast" rather than blank.
        /// </summary>
        public string DedicatedAccounting { get; set; } = "cast";
    }

    /// <summary>
    /// Truedat integration — spawn the standalone truedat scan tool.
    /// </summary>
    [SettingsSection]
    public class TruedatSettings
    {
        /// <summary>Full path to truedat.exe. Blank = auto-discover: Plugins\truedat
        /// under the MusicBee install and AppData folders, then PATH, then a bounded
        /// search of those folders. A successful discovery writes the found path back.</summary>
        [ConfigSetting(Category = "Truedat",
            Description = "Full path to truedat.exe. Blank = auto-discover: Plugins\\truedat under the MusicBee install and AppData folders, then PATH, then a bounded search of those folders. A successful discovery writes the found path back here.")]
        public string Path { get; set; } = "";

        /// <summary>Command-line arguments for the scan. Blank = no-arg launch; truedat
        /// locates the library XML itself.</summary>
        [ConfigSetting(Category = "Truedat",
            Description = "Command-line arguments for the scan. Blank = no-arg launch; truedat locates the library XML itself.")]
        public string Args { get; set; } = "";

        /// <summary>
        /// Show the Truedat Scan button on the AutoQ Workbench Tuning tab when
        /// truedat is installed. On by default — the button only appears if
        /// truedat is actually found, so leaving this on costs nothing when it is not.
        /// </summary>
        [ConfigSetting(Category = "Truedat",
            Description = "Show the Truedat Scan button on the AutoQ Workbench Tuning tab when truedat is installed. On by default — the button only appears if truedat is actually found, so leaving this on costs nothing when it is not.")]
        public bool Enabled { get; set; } = true;

        /// <summary>
        /// Launch with no console window. Default off — the scan runs in a
        /// visible console you can observe.
        /// </summary>
        [ConfigSetting(Category = "Truedat",
            Description = "Launch with no console window. Default off — the scan runs in a visible console you can observe.")]
        public bool Hidden { get; set; } = false;

        /// <summary>
        /// Keep the scan's console window open (Press any key…) after truedat
        /// exits so the output can be read. Visible runs only — ignored when
        /// Hidden is on. The tool counts as running until the window is dismissed.
        /// </summary>
        [ConfigSetting(Category = "Truedat",
            Description = "Keep the scan's console window open (Press any key…) after truedat exits so the output can be read. Visible runs only — ignored when Hidden is on. The tool counts as running until the window is dismissed.")]
        public bool PauseOnExit { get; set; } = false;

        /// <summary>
        /// Mirror these settings into the ariaAllowedPrograms entry named
        /// 'truedat' so ARiA run(truedat) can launch scans. Turning this off
        /// removes the entry.
        /// </summary>
        [ConfigSetting(Category = "Truedat", Tier = SettingTier.Advanced,
            Description = "Mirror these settings into the ariaAllowedPrograms entry named 'truedat' so ARiA run(truedat) can launch scans. Turning this off removes the entry.")]
        public bool AriaWhitelist { get; set; }

        /// <summary>
        /// Carries no ConfigSetting attribute and defaults to false.
        /// </summary>
        public bool EnableMigrationApplied { get; set; }

        /// <summary>
        /// Read mood data from truedat's analysis store (truedat.db) instead of the
        /// mbxmoods.json catalog. Off by default. When on, a Ready store serves; if
        /// there is no store, or it cannot be read, the catalog is used and the
        /// mood-cache status says why. Changing it takes effect on the next
        /// mood-cache access, without a restart.
        /// </summary>
        [ConfigSetting(Category = "Truedat",
            Description = "Read mood data from truedat's analysis store (truedat.db) instead of the mbxmoods.json catalog. Off by default. When on, a Ready store serves; if there is no store, or it cannot be read, the catalog is used and the mood-cache status says why. Changing it takes effect on the next mood-cache access, without a restart.")]
        public bool ReadStore { get; set; }

        /// <summary>Mirror settings into the allow-list entry. Adds/refreshes the
        /// entry only while AriaWhitelist is true; otherwise removes it.</summary>
        public static void SyncAriaWhitelist(HubSettings s)
        {
            // A null settings object or a null Truedat section leaves everything unchanged. Past
            // this check, s is known to be non-null.
            var t = s?.Truedat; if (t == null) return;
            // A missing list is created and stored back on s. Any call that gets this far leaves
            // s.AriaAllowedPrograms non-null.
            var programs = s!.AriaAllowedPrograms ?? (s.AriaAllowedPrograms = new System.Collections.Generic.List<AriaAllowedProgram>());
            // Every entry named truedat is removed first, in any letter case and including
            // duplicates. Repeated syncs therefore never stack entries, and with the flag off none
            // remain.
            programs.RemoveAll(p => string.Equals(p?.Name, "truedat", StringComparison.OrdinalIgnoreCase));
            // The entry is rebuilt from the current Path, Args and Hidden on every call, so it
            // reflects edits made since the last sync. A null Path or Args becomes "".
            if (t.AriaWhitelist)
                programs.Add(new AriaAllowedProgram { Name = "truedat", Path = t.Path ?? "", Args = t.Args ?? "",
                                                       Hidden = t.Hidden });
        }
    }

    // ===== Diagnostics =====

    [SettingsSection]
    public class DiagnosticsWarnThresholds
    {
        /// <summary>Warn if a single WS SendAsync exceeds this many ms</summary>
        [ConfigSetting(Category = "Diagnostics", Tier = SettingTier.Advanced,
            Description = "Warn if a single WS SendAsync exceeds this many ms")]
        public int WsSlowSend { get; set; } = 200;

        /// <summary>Warn if EventBroadcaster.WhenAll exceeds this many ms (general events)</summary>
        [ConfigSetting(Category = "Diagnostics", Tier = SettingTier.Advanced,
            Description = "Warn if EventBroadcaster.WhenAll exceeds this many ms (general events)")]
        public int WsSlowBroadcast { get; set; } = 250;

        /// <summary>Warn if EventBroadcaster.WhenAll exceeds this many ms (1Hz PositionChanged)</summary>
        [ConfigSetting(Category = "Diagnostics", Tier = SettingTier.Advanced,
            Description = "Warn if EventBroadcaster.WhenAll exceeds this many ms (1Hz PositionChanged)")]
        public int WsSlowBroadcastPosition { get; set; } = 100;

        /// <summary>Warn if MoodCache lock acquisition (read path) waits more than this many ms</summary>
        [ConfigSetting(Category = "Diagnostics", Tier = SettingTier.Advanced,
            Description = "Warn if MoodCache lock acquisition (read path) waits more than this many ms")]
        public int MoodCacheLockWait { get; set; } = 25;

        /// <summary>Warn if Timer.Dispose blocks more than this many ms (in-flight callback)</summary>
        [ConfigSetting(Category = "Diagnostics", Tier = SettingTier.Advanced,
            Description = "Warn if Timer.Dispose blocks more than this many ms (in-flight callback)")]
        public int TimerDispose { get; set; } = 100;

        /// <summary>Warn if AutoQEngine.RefreshAndQueue blocks the notification thread for this many ms</summary>
        [ConfigSetting(Category = "Diagnostics", Tier = SettingTier.Advanced,
            Description = "Warn if AutoQEngine.RefreshAndQueue blocks the notification thread for this many ms")]
        public int AutoQRefresh { get; set; } = 100;
    }

    /// <summary>
    /// Diagnostics section. The per-operation warning thresholds live in the nested
    /// WarnThresholdsMs object rather than as flat properties of this class.
    /// </summary>
    [SettingsSection]
    public class DiagnosticsSettings
    {
        /// <summary>
        /// Enable the /diag HTML diagnostic page and /diag/perf JSON endpoint.
        /// When false, both return 404. Off by default — enable only when
        /// investigating.
        /// </summary>
        [ConfigSetting(Category = "Diagnostics", Tier = SettingTier.Advanced,
            Description = "Enable the /diag HTML diagnostic page and /diag/perf JSON endpoint. When false, both return 404. Off by default — enable only when investigating.")]
        public bool DiagEndpointEnabled { get; set; } = false;

        /// <summary>
        /// Write a full per-pick AutoQ decision record as one JSON line to
        /// autoq-picks.log beside zalrerio.log (5 MB, 2 archives). Also opens the
        /// /diag/autoq/picks endpoint, which serves the last 20 records from
        /// memory. Off by default.
        /// </summary>
        [ConfigSetting(Category = "Diagnostics", Tier = SettingTier.Advanced,
            Description = "Write a full per-pick AutoQ decision record as one JSON line to autoq-picks.log beside zalrerio.log (5 MB, 2 archives). Off by default. Also opens /diag/autoq/picks, which serves the last 20 records from memory - that endpoint needs BOTH this and diagEndpointEnabled, and 404s if either is off.")]
        public bool PickJournalEnabled { get; set; } = false;

        /// <summary>
        /// Show AutoQ mood debug stats (vibe score +0.1, confidence 87%) on the
        /// dashboard mood badge. Off by default — most users only want the
        /// channel name. On = useful for tuning/calibration.
        /// </summary>
        [ConfigSetting(Category = "Diagnostics", Tier = SettingTier.Advanced,
            Description = "Show AutoQ mood debug stats (vibe score +0.1, confidence 87%) on the dashboard mood badge. Off by default — most users only want the channel name. On = useful for tuning/calibration.")]
        public bool ShowMoodDebugStats { get; set; } = false;

        /// <summary>
        /// Cadence (ms) for rollup counter logs (volume bursts, position ticks,
        /// serialize totals). 60000 = once per minute.
        /// </summary>
        [ConfigSetting(Category = "Diagnostics", Tier = SettingTier.Advanced,
            Description = "Cadence (ms) for rollup counter logs (volume bursts, position ticks, serialize totals). 60000 = once per minute.")]
        public int RollupIntervalMs { get; set; } = 60000;

        /// <summary>
        /// Starts as a fresh instance carrying the defaults of 200, 250, 100, 25, 100 and 100 ms.
        /// Reading a threshold needs no null check unless something assigns null here.
        /// </summary>
        public DiagnosticsWarnThresholds WarnThresholdsMs { get; set; }
            = new DiagnosticsWarnThresholds();
    }

    /// <summary>
    /// The timeout and debounce values here are milliseconds; WsMaxClients is a count of clients.
    /// </summary>
    [SettingsSection]
    public class PerformanceSettings
    {
        /// <summary>WebSocket SendAsync timeout (ms). Send is cancelled and the client is dropped if the socket doesn't accept the payload within this window.</summary>
        [ConfigSetting(Category = "Performance", Tier = SettingTier.Advanced,
            Description = "WebSocket SendAsync timeout (ms). Send is cancelled and the client is dropped if the socket doesn't accept the payload within this window.")]
        public int WsSendTimeoutMs { get; set; } = 5000;

        /// <summary>Maximum concurrent WebSocket clients before the broadcaster refuses new connections.</summary>
        [ConfigSetting(Category = "Performance", Tier = SettingTier.Advanced,
            Description = "Maximum concurrent WebSocket clients before the broadcaster refuses new connections.")]
        public int WsMaxClients { get; set; } = 100;

        /// <summary>
        /// Volume-change debounce window (ms). Coalesces a slider-drag burst into a single
        /// VolumeChanged broadcast at end-of-window. 0 = disable (broadcast every event).
        /// </summary>
        [ConfigSetting(Category = "Performance", Tier = SettingTier.Advanced,
            Description = "Volume-change debounce window (ms). Coalesces a slider-drag burst into a single VolumeChanged broadcast at end-of-window. 0 = disable (broadcast every event).")]
        public int VolumeDebounceMs { get; set; } = 50;
    }

    /// <summary>
    /// Configuration for AutoScan - automatic background mood scanning.
    /// </summary>
    [SettingsSection]
    public class AutoScanSettings
    {
        /// <summary>
        /// Scan unplayed tracks in background
        /// </summary>
        [ConfigSetting(Category = "AutoScan", Description = "Scan unplayed tracks in background")]
        public bool AutoScanUnplayed { get; set; } = false;

        /// <summary>
        /// Enable automatic Essentia scanning
        /// </summary>
        [ConfigSetting(Category = "AutoScan", Description = "Enable automatic Essentia scanning")]
        public bool Enabled { get; set; } = true;

        /// <summary>
        /// Number of upcoming tracks to pre-scan
        /// </summary>
        [ConfigSetting(Category = "AutoScan", Description = "Number of upcoming tracks to pre-scan")]
        public int LookAhead { get; set; } = 5;

    }

    /// <summary>
    /// Configuration for TrueShuffle selection behavior.
    /// </summary>
    [SettingsSection]
    public class ShuffleSettings
    {
        /// <summary>
        /// Enable TrueShuffle rules
        /// </summary>
        [ConfigSetting(Category = "Shuffle", Description = "Enable TrueShuffle rules")]
        public bool Enabled { get; set; }

        /// <summary>
        /// Fraction of track that must play to count as played
        /// </summary>
        [ConfigSetting(Category = "Shuffle", Description = "Fraction of track that must play to count as played",
            Min = 0d, Max = 1d, Step = 0.1)]
        public double PlayThreshold { get; set; } = 0.5;

        /// <summary>
        /// Reset play history when all tracks played
        /// </summary>
        [ConfigSetting(Category = "Shuffle", Description = "Reset play history when all tracks played")]
        public bool AutoReset { get; set; }

        /// <summary>
        /// Count skipped tracks as played
        /// </summary>
        [ConfigSetting(Category = "Shuffle", Description = "Count skipped tracks as played")]
        public bool TreatSkippedAsPlayed { get; set; }

        /// <summary>
        /// Prioritize unplayed tracks
        /// </summary>
        [ConfigSetting(Category = "Shuffle", Description = "Prioritize unplayed tracks")]
        public bool PlayUnheardFirst { get; set; } = true;

        /// <summary>
        /// Play order
        /// </summary>
        [ConfigSetting(Category = "Shuffle", Description = "Play order", Options = new[] { "Random", "By Album", "By Track" })]
        public int PlayOrder { get; set; }

        /// <summary>
        /// Skip tracks already played this cycle
        /// </summary>
        [ConfigSetting(Category = "Shuffle", Description = "Skip tracks already played this cycle")]
        public bool SkipAlreadyPlayed { get; set; }

        /// <summary>
        /// Track source type
        /// </summary>
        [ConfigSetting(Category = "Shuffle", Description = "Track source type", Options = new[] { "Library", "Playlist" })]
        public string SourceType { get; set; } = "Library";

        /// <summary>
        /// Playlist name when source is Playlist
        /// </summary>
        [ConfigSetting(Category = "Shuffle", Tier = SettingTier.Advanced,
            Description = "Playlist name when source is Playlist")]
        public string SourcePlaylistName { get; set; } = "";

        /// <summary>
        /// Auto-play on MusicBee start (requires resumeOnStart)
        /// </summary>
        [ConfigSetting(Category = "Shuffle", Description = "Auto-play on MusicBee start (requires resumeOnStart)")]
        public bool PlayOnStart { get; set; }

        /// <summary>
        /// Auto-include new library files in shuffle pool
        /// </summary>
        [ConfigSetting(Category = "Shuffle", Description = "Auto-include new library files in shuffle pool")]
        public bool IncludeNewFiles { get; set; } = true;

        /// <summary>
        /// Resume last track/position on MusicBee start
        /// </summary>
        [ConfigSetting(Category = "Shuffle", Description = "Resume last track/position on MusicBee start")]
        public bool ResumeOnStart { get; set; } = true;

        /// <summary>
        /// Use mood data for selection
        /// </summary>
        [ConfigSetting(Category = "Shuffle", Tier = SettingTier.Advanced,
            Description = "Use mood data for selection")]
        public bool UseMoodData { get; set; }

        /// <summary>
        /// When skipping, pull from source instead of existing queue
        /// </summary>
        [ConfigSetting(Category = "Shuffle", Tier = SettingTier.Advanced,
            Description = "When skipping, pull from source instead of existing queue")]
        public bool IgnoreQueuedTracks { get; set; } = true;
    }

    /// <summary>
    /// Lyrics fallback: when a track has no lyrics, show its comment instead.
    /// </summary>
    [SettingsSection]
    public class LyricsFallbackSettings
    {
        /// <summary>Show track comment as lyrics when none are available</summary>
        [ConfigSetting(Category = "Lyrics", Description = "Show track comment as lyrics when none are available")]
        public bool Enabled { get; set; } = true;

        /// <summary>Max characters of comment shown before truncation (0 = no limit)</summary>
        [ConfigSetting(Category = "Lyrics", Description = "Max characters of comment shown before truncation (0 = no limit)")]
        public int MaxDisplayChars { get; set; } = 4000;

        /// <summary>Label shown above fallback comment text in the lyrics panel</summary>
        [ConfigSetting(Category = "Lyrics", Description = "Label shown above fallback comment text in the lyrics panel")]
        public string Label { get; set; } = "from comment";

    }

    /// <summary>
    /// DisableStrictSearch carries no ConfigSetting attribute, unlike the settings in the sections
    /// above.
    /// </summary>
    [SettingsSection]
    public class LibrarySettings
    {
        /// <summary>
        /// Disable the strict MultiTagSearch wait path in LibraryCache.InitialLoad.
        /// Default false (strict path runs).
        /// </summary>
        public bool DisableStrictSearch { get; set; }
    }

    /// <summary>
    /// One custom sort row in BrowseSettings.CustomSorts.
    /// </summary>
    public class CustomSortEntry
    {
        /// <summary>
        /// Both fields default to "", so a newly created row never holds null.
        /// </summary>
        public string Label { get; set; } = "";
        public string Tag { get; set; } = "";
    }

    /// <summary>
    /// CustomSorts starts as an empty list, not null.
    /// </summary>
    [SettingsSection]
    public class BrowseSettings
    {
        /// <summary>
        /// User-defined custom sort fields. Exposed in the browse dropdown alongside
        /// the built-in tags and playback stats. Each row: { label, tag }.
        /// </summary>
        [ConfigSetting(Category = "Browse", Description = "User-defined custom sort fields exposed in browse dropdowns. Each row: { label, tag }.")]
        public System.Collections.Generic.List<CustomSortEntry> CustomSorts { get; set; }
            = new System.Collections.Generic.List<CustomSortEntry>();
    }
}
