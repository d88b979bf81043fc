/*
 * Holds the HUD's display settings plus two Browse limits shown under Dashboard, and normalises
 * input as it is stored. Each enumerated property with a backing field accepts only an exact,
 * case-sensitive entry from its own list and otherwise falls back to a fixed default. The numeric
 * setters clamp, snap or replace the value instead of throwing. DashboardPage and BrowseDefault
 * are plain auto-properties that keep whatever text they are given; consumers read the
 * JSON-ignored ResolvedDashboardPage and ResolvedBrowseDefault, which check that text on each
 * read. No setter reads another property, so properties can be set in any order.
 */
using System;

namespace ZalreRio.Core
{
    /// <summary>
    /// HUD settings.
    /// </summary>
    [SettingsSection]
    public class HudSettings
    {
        /// <summary>
        /// Default for DashboardPage, and the value ResolvedDashboardPage returns whenever the
        /// stored page fails any of its checks.
        /// </summary>
        public const string DefaultDashboardPage = "/dashboard";
        /// <summary>
        /// "auto" is the default for BrowseDefault, and it is also the allowed value and the
        /// fallback that MetadataVisibility and ControlsVisibility put in their lists, so editing
        /// this constant changes all three.
        /// </summary>
        public const string DefaultBrowseDefault = "auto";

        /// <summary>
        /// A new instance starts with these field values. Each setter's fallback equals its field's
        /// starting value, so a rejected input leaves the property as a fresh instance would have
        /// it.
        /// </summary>
        private string _hudBackgroundMode = "immersive";
        private int _hudBackgroundDimPercent = 40;
        private string _hudBottomBarStyle = "filled";
        private string _hudMetadataVisibility = "auto";
        private string _hudMetadataPlacement = "below";
        private string _hudMetadataDetail = "full";
        private string _hudControlsVisibility = "auto";
        private string _hudTransportSize = "m";
        /// <summary>
        /// Starts at 0, the "keep the preset size" value that the setter lets through without
        /// clamping.
        /// </summary>
        private int _hudArtworkSizePercent;
        private int _hudFadeDelayMs = 4000;
        private string _hudListenHerePlacement = "titlebar";
        private string _hudCastPlacement = "titlebar";
        private string _hudVolumeControls = "shown";

        [ConfigSetting(Category = "HUD", Description = "Page the HUD's \"Open full dashboard\" entry opens. Root-relative, e.g. /dashboard (default), /pages/play.html, /pages/nowplaying.html. Absolute URLs are ignored.")]
        public string DashboardPage { get; set; } = DefaultDashboardPage;

        [ConfigSetting(Category = "HUD", Description = "HUD background: Low power (solid), Small album, or Immersive album.", Options = new[] { "solid", "small", "immersive" })]
        public string BackgroundMode
        {
            get => _hudBackgroundMode;
            // Array.IndexOf does an exact match, so "Immersive", null or "" all fall back to
            // "immersive".
            set => _hudBackgroundMode = Array.IndexOf(new[] { "solid", "small", "immersive" }, value) >= 0
                ? value : "immersive";
        }

        [ConfigSetting(Category = "HUD", Description = "HUD artwork size: 25 to 100 percent; 0 keeps the background preset size.")]
        public int ArtworkSizePercent
        {
            get => _hudArtworkSizePercent;
            // 0 is kept as 0. Any other value is clamped to 25..100, so 10 and -3 become 25 and
            // 150 becomes 100.
            set => _hudArtworkSizePercent = value == 0 ? 0 : Math.Max(25, Math.Min(100, value));
        }

        [ConfigSetting(Category = "HUD", Description = "HUD artwork dimming, 0 to 80 percent.")]
        public int BackgroundDimPercent
        {
            get => _hudBackgroundDimPercent;
            // Clamps the value to 0..80, then snaps it to the nearest multiple of 5. For example,
            // 42 → 8.4 → 8 → 40, 43 → 8.6 → 9 → 45, and 90 → 80. An int divided by 5 never ends in
            // .5, so the midpoint mode never decides a case.
            set => _hudBackgroundDimPercent = (int)(Math.Round(Math.Max(0, Math.Min(80, value)) / 5d, MidpointRounding.AwayFromZero) * 5d);
        }

        [ConfigSetting(Category = "HUD", Description = "HUD bottom bar appearance.", Options = new[] { "filled", "transparent" })]
        public string BottomBarStyle
        {
            get => _hudBottomBarStyle;
            set => _hudBottomBarStyle = Array.IndexOf(new[] { "filled", "transparent" }, value) >= 0
                ? value : "filled";
        }

        [ConfigSetting(Category = "HUD", Description = "HUD metadata visibility.", Options = new[] { "auto", "always", "hidden" })]
        public string MetadataVisibility
        {
            get => _hudMetadataVisibility;
            // The allowed list starts with DefaultBrowseDefault, so "auto" is both accepted and
            // the fallback. The same holds for ControlsVisibility below.
            set => _hudMetadataVisibility = Array.IndexOf(new[] { DefaultBrowseDefault, "always", "hidden" }, value) >= 0
                ? value : DefaultBrowseDefault;
        }

        [ConfigSetting(Category = "HUD", Description = "Where the HUD's track details sit: overlay (on the artwork, under a scrim) or below (between the artwork and the transport, on the theme background). Normal HUD only; immersive keeps the overlay.", Options = new[] { "overlay", "below" })]
        public string MetadataPlacement
        {
            get => _hudMetadataPlacement;
            // Unknown values fall back to "below", the field's own default.
            set => _hudMetadataPlacement = Array.IndexOf(new[] { "overlay", "below" }, value) >= 0
                ? value : "below";
        }

        [ConfigSetting(Category = "HUD", Description = "How much of the HUD's track details show: full, or compact (title and artist only - no album, file info or rating row).", Options = new[] { "full", "compact" })]
        public string MetadataDetail
        {
            get => _hudMetadataDetail;
            set => _hudMetadataDetail = Array.IndexOf(new[] { "full", "compact" }, value) >= 0
                ? value : "full";
        }

        [ConfigSetting(Category = "HUD", Description = "HUD playback controls visibility.", Options = new[] { "auto", "always", "hidden" })]
        public string ControlsVisibility
        {
            get => _hudControlsVisibility;
            set => _hudControlsVisibility = Array.IndexOf(new[] { DefaultBrowseDefault, "always", "hidden" }, value) >= 0
                ? value : DefaultBrowseDefault;
        }

        [ConfigSetting(Category = "HUD", Description = "HUD transport button size, independent of Dashboard controls.", Options = new[] { "s", "m", "l", "xl", "xxl" })]
        public string TransportSize
        {
            get => _hudTransportSize;
            // Only lowercase sizes are accepted, unlike the uppercase size strings of the charm
            // and dashboard settings, so "M" is rejected and stored as "m".
            set => _hudTransportSize = Array.IndexOf(new[] { "s", "m", "l", "xl", "xxl" }, value) >= 0
                ? value : "m";
        }

        [ConfigSetting(Category = "HUD", Description = "HUD auto-hide delay: 2000, 4000, 6000 or 10000 milliseconds.")]
        public int FadeDelayMs
        {
            get => _hudFadeDelayMs;
            // Only these four delays survive. Any other number, even a nearby one such as 5000,
            // becomes 4000 rather than snapping to the closest allowed delay.
            set => _hudFadeDelayMs = value is 2000 or 4000 or 6000 or 10000 ? value : 4000;
        }

        [ConfigSetting(Category = "HUD", Description = "Keep the HUD timeline visible when controls hide.")]
        public bool AlwaysShowProgress { get; set; }

        [ConfigSetting(Category = "HUD", Description = "Where the HUD shows Listen Here. Does not change playback or feature permissions.", Options = new[] { "titlebar", "services", "neither" })]
        public string ListenHerePlacement
        {
            get => _hudListenHerePlacement;
            // Both this and CastPlacement accept titlebar, services or neither, and fall back to
            // "titlebar".
            set => _hudListenHerePlacement = Array.IndexOf(new[] { "titlebar", "services", "neither" }, value) >= 0
                ? value : "titlebar";
        }

        [ConfigSetting(Category = "HUD", Description = "Where the HUD shows Cast. Does not change playback or feature permissions.", Options = new[] { "titlebar", "services", "neither" })]
        public string CastPlacement
        {
            get => _hudCastPlacement;
            set => _hudCastPlacement = Array.IndexOf(new[] { "titlebar", "services", "neither" }, value) >= 0
                ? value : "titlebar";
        }

        [ConfigSetting(Category = "HUD", Description = "Show or hide the HUD title bar's whole volume cluster (speaker, - and +, level, fader name). Does not change the volume.", Options = new[] { "shown", "hidden" })]
        public string VolumeControls
        {
            get => _hudVolumeControls;
            // Anything other than "shown" or "hidden" is stored as "shown".
            set => _hudVolumeControls = Array.IndexOf(new[] { "shown", "hidden" }, value) >= 0
                ? value : "shown";
        }

        [ConfigSetting(Category = "HUD", Description = "Drag the HUD speaker icon left or right to change the volume. Off by default; tap to mute, the - and + buttons and the arrow keys on the focused speaker work either way.")]
        public bool VolumePull { get; set; }

        [ConfigSetting(Category = "HUD", Description = "Open the right-side queue in immersive HUD Now Playing by default.")]
        public bool QueueOpen { get; set; }

        [ConfigSetting(Category = "HUD", Description = "Show lyrics in immersive HUD Now Playing when the track has lyrics.")]
        public bool LyricsOpen { get; set; }

        [ConfigSetting(Category = "HUD", Description = "Rotate local artist, track and folder fanart in immersive HUD. Off uses the selected static background.")]
        public bool FanartSlideshow { get; set; }

        [ConfigSetting(Category = "HUD", Description = "Show the track's waveform behind the HUD's progress bar, as a wavescrubber. Off by default — it fetches peak data per track.")]
        public bool WaveformProgress { get; set; }

        /// <summary>
        /// The setter stores any value as given. 0 is the starting value, and the setting's
        /// description treats it as unlimited.
        /// </summary>
        [ConfigSetting(Category = "Dashboard", Description = "Recent Album Browse View Limit — how many albums Browse shows when sorted by Recently Added. Blank or 0 = unlimited (the whole library).")]
        public int RecentAlbumViewLimit { get; set; } = 0;

        [ConfigSetting(Category = "Dashboard", Description = "Random Album Browse View Limit — how many albums Browse shows when sorted by Random. Blank or 0 = unlimited (the whole library).")]
        public int RandomAlbumViewLimit { get; set; } = 0;

        /// <summary>
        /// Stored as typed, with no check; code that needs a valid value should read
        /// ResolvedBrowseDefault.
        /// </summary>
        [ConfigSetting(Category = "HUD", Description = "Where the HUD's Browse view lands: auto (a phone lands on slices, a desktop on library), or library / slices to force one on every device. The HUD still remembers the last Library/Slices press per device, and that wins.", Options = new[] { "auto", "library", "slices" })]
        public string BrowseDefault { get; set; } = DefaultBrowseDefault;

        /// <summary>
        /// JsonIgnore keeps this derived value out of System.Text.Json output, so only the raw
        /// BrowseDefault is written.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public string ResolvedBrowseDefault
        {
            get
            {
                // Trims and lower-cases the stored text, so " Slices " resolves to "slices". Null,
                // blank, "auto" and any unknown text all resolve to "auto".
                var v = (BrowseDefault ?? "").Trim().ToLowerInvariant();
                return v is "slices" or "library" ? v : DefaultBrowseDefault;
            }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public string ResolvedDashboardPage
        {
            get
            {
                // The value is only trimmed, not lower-cased, so the path keeps its case.
                var v = (DashboardPage ?? "").Trim();
                if (v.Length == 0 || v[0] != '/') return DefaultDashboardPage;
                // A leading "//" is a scheme-relative URL that points at another host, so it is
                // rejected even though it begins with '/'.
                if (v.StartsWith("//")) return DefaultDashboardPage;
                // Any control character, DEL, backslash or quote rejects the whole value. For
                // example, "/pages/a\"b.html" resolves to /dashboard. A value that passes every
                // check is returned trimmed but otherwise unchanged.
                foreach (var ch in v)
                    if (ch < 0x20 || ch == 0x7F || ch == '\\' || ch == '"' || ch == '\'') return DefaultDashboardPage;
                return v;
            }
        }
    }
}
