using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalreRio.Core
{
    /// <summary>
    /// Dashboard panel layout. GetLayout turns the user's Order and Hidden lists into a usable
    /// Main/Collapsed split.
    /// </summary>
    [SettingsSection]
    public class DashboardLayoutSettings
    {
        /// <summary>
        /// All known panel section IDs in default order.
        /// </summary>
        public static readonly IReadOnlyList<string> AllSections = new List<string>
        {
            "status", "search", "nowplaying", "rating",
            "controls", "volume", "charms", "mood",
            "playlists", "toggles", "footer"
        }.AsReadOnly();

        /// <summary>Panel render order. Comma-separated section IDs.</summary>
        [ConfigSetting(Category = "Dashboard", Description = "Panel render order (comma-separated section IDs)")]
        public List<string> Order { get; set; } = new List<string>(AllSections);

        /// <summary>Panels to hide entirely. Comma-separated section IDs.</summary>
        [ConfigSetting(Category = "Dashboard", Description = "Panels to hide entirely (comma-separated section IDs)")]
        public List<string> Hidden { get; set; } = new List<string>();

        /// <summary>Number of panels shown before the "show more" collapse chevron. 0 = always collapsed, max 10.</summary>
        [ConfigSetting(Category = "Dashboard", Description = "Always-visible panels before collapse group", Min = 0, Max = 10)]
        public int CollapseAfter { get; set; } = 5;

        /// <summary>Now playing panel visual style: full, horizontal, noart, split, immersive.</summary>
        [ConfigSetting(Category = "Dashboard", Description = "Now playing display style", Options = new[] { "full", "horizontal", "noart", "split", "immersive" })]
        public string NowPlayingStyle { get; set; } = "immersive";

        /// <summary>Immersive overlay fade delay in ms. 0 = always visible, 1000-10000 otherwise.</summary>
        [ConfigSetting(Category = "Dashboard", Description = "Immersive overlay fade delay in ms (0 = always visible, 1000-10000)", Min = 0, Max = 10000)]
        public int ImmersiveFadeDelay { get; set; } = 5000;

        /// <summary>Keep the Immersive-style progress bar always visible (no chrome hide). Default false = progress bar hides with the rest of chrome on Immersive.</summary>
        [ConfigSetting(Category = "Dashboard", Description = "Keep the Immersive seek bar always visible at full height (default: hide as part of chrome fade)")]
        public bool ImmersiveAlwaysShowProgress { get; set; }

        /// <summary>Override progress bar height in pixels. 0 = use the preset (S/M/L/XL). Wins over preset and waveform variants. 1-200 typical.</summary>
        [ConfigSetting(Category = "Dashboard", Description = "Override progress bar height in pixels (0 = use preset). Wins over preset and waveform variants. 1-200 typical.")]
        public int ProgressBarHeight { get; set; }

        /// <summary>Master toggle for the album virtual-tracklist (Cue / Set) badge. true = hide it on the browse album grid, browse artist album list, and dashboard now-playing card. false (default) = badges visible.</summary>
        [ConfigSetting(Category = "Dashboard", Description = "Hide the CUE / SET LIST virtual-tracklist badge on the browse album grid, the browse artist album list, and the dashboard now-playing card. Default false = badges shown.")]
        public bool DisableVirtualTracklistBadge { get; set; } = false;

        /// <summary>
        /// Unknown ids are dropped and duplicates keep their first position. Ids missing from Order
        /// are put back, Hidden ones are removed, and the result is split at CollapseAfter. A null
        /// Order means the default order; an empty Order rebuilds it from AllSections.
        /// </summary>
        public (List<string> Main, List<string> Collapsed) GetLayout()
        {
            var validOrder = new List<string>();
            // Hidden entries match in any case. A null Hidden hides nothing.
            var hiddenSet = new HashSet<string>(Hidden ?? new List<string>(), StringComparer.OrdinalIgnoreCase);

            // Add sections from Order that are valid and not duplicated
            foreach (var s in Order ?? AllSections)
            {
                // AllSections ids are lowercase, so entries are lowered before matching. New
                // section ids must be added in lowercase.
                var lower = s.ToLowerInvariant();
                if (AllSections.Contains(lower) && !validOrder.Contains(lower))
                    validOrder.Add(lower);
            }

            // Append missing sections (at their natural position)
            foreach (var s in AllSections)
            {
                // Missing ids are inserted in AllSections order, so each inserted id becomes an
                // anchor for the ones after it.
                if (!validOrder.Contains(s))
                {
                    // IReadOnlyList has no IndexOf, hence the cast to IList.
                    var idx = ((IList<string>)AllSections).IndexOf(s);
                    // The id goes right after the latest-placed of its default predecessors, or at
                    // the front if none are placed. Order "volume,status" puts search after status
                    // (index 2). Order "search" puts status at index 0.
                    var insertAt = 0;
                    for (int i = 0; i < idx; i++)
                    {
                        var pos = validOrder.IndexOf(AllSections[i]);
                        if (pos >= 0 && pos + 1 > insertAt) insertAt = pos + 1;
                    }
                    // Insertion runs before the hidden filter, so hidden sections still anchor
                    // where missing ones land.
                    validOrder.Insert(insertAt, s);
                }
            }

            // Filter hidden
            var visible = new List<string>();
            // Hidden ids leave gaps but no placeholders. Main and Collapsed hold only visible
            // sections.
            foreach (var s in validOrder)
                if (!hiddenSet.Contains(s)) visible.Add(s);

            // Split into Main and Collapsed
            var mainCount = Math.Max(0, Math.Min(CollapseAfter, visible.Count));
            // CollapseAfter is bounded to 0..visible count here, not by the setter. With 5 and 8
            // visible sections, Main gets 5 and Collapsed gets 3. A negative value collapses
            // everything; a value above the count collapses nothing.
            var main = visible.GetRange(0, mainCount);
            // Both ranges are new lists, so callers can change them without touching Order or
            // Hidden.
            var collapsed = visible.GetRange(mainCount, visible.Count - mainCount);

            return (main, collapsed);
        }

        /// <summary>Maximum width of the dashboard column in pixels. 320-1920, default 432.</summary>
        [ConfigSetting(Category = "Dashboard", Description = "Maximum width of the dashboard column in pixels. The column is centered on wider viewports; set this higher to use more of a desktop screen, lower to keep a tight phone-style column. Default 432 (the historical width). Range 320-1920.", Min = 320, Max = 1920)]
        public int ColumnMaxWidth { get; set; } = 432;

        /// <summary>Left/right padding inside the dashboard column in pixels. 0-32, default 2.</summary>
        [ConfigSetting(Category = "Dashboard", Description = "Horizontal gutter (left/right padding) inside the dashboard column, in pixels. Narrow gutters give content more room; wider gutters add breathing space at the column edges. Default 2 (intentionally narrow). Range 0-32.", Min = 0, Max = 32)]
        public int ColumnGutter { get; set; } = 2;

        /// <summary>Height cap for the Immersive Now-Playing panel in pixels. 320-1200, default 600.</summary>
        [ConfigSetting(Category = "Dashboard", Description = "Maximum Now-Playing panel height in pixels for the Immersive style. The panel sizes from column-width × ImmersiveAspectRatio; this caps the derived height so tall ratios on tall screens don't overflow. Lower it on 4K / portrait monitors. Range 320-1200, default 600.", Min = 320, Max = 1200)]
        public int ImmersiveMaxHeight { get; set; } = 600;

        /// <summary>Aspect ratio of the Immersive Now-Playing panel.</summary>
        [ConfigSetting(Category = "Dashboard", Description = "Aspect ratio for the Immersive Now-Playing panel. The panel always fills the column width and derives its height from this ratio via CSS aspect-ratio. 1/1 (square, default) suits standard album art; 4/3 / 3/2 / 16/9 work for landscape; 4/5 / 2/3 for portrait.", Options = new[] { "1/1", "4/5", "2/3", "4/3", "3/2", "16/9" })]
        public string ImmersiveAspectRatio { get; set; } = "1/1";

        /// <summary>How artwork fits the Immersive panel: contain (default) or cover.</summary>
        [ConfigSetting(Category = "Dashboard", Description = "How artwork fits inside the Immersive panel when the album art's aspect ratio doesn't match ImmersiveAspectRatio. 'contain' shows the whole album art with the blurred background filling letterbox bars (default). 'cover' crops the art to fill the panel edge-to-edge with no bars.", Options = new[] { "contain", "cover" })]
        public string ImmersiveArtFit { get; set; } = "contain";

        /// <summary>Now-playing metadata text size across all NP styles. S = small, M = medium (default), L = large, XL = extra large.</summary>
        [ConfigSetting(Category = "Dashboard", Description = "Now-playing metadata text size (applies to all NP styles): S (small), M (default), L (large), XL (extra large)", Options = new[] { "S", "M", "L", "XL" })]
        public string ImmersiveTextSize { get; set; } = "M";

        /// <summary>Status bar size: S (thin, default) / M (medium) / L (large).</summary>
        [ConfigSetting(Category = "Dashboard", Description = "Status bar size: S (thin, default), M (medium), L (large)", Options = new[] { "S", "M", "L" })]
        public string StatusBarSize { get; set; } = "S";

        /// <summary>Search bar size: S (thin, default) / M (medium) / L (large).</summary>
        [ConfigSetting(Category = "Dashboard", Description = "Search bar size: S (thin, default), M (medium), L (large)", Options = new[] { "S", "M", "L" })]
        public string SearchBarSize { get; set; } = "S";

        /// <summary>Transport control button size: S (small), M (medium, default), L (large), XL, XXL.</summary>
        [ConfigSetting(Category = "Dashboard", Description = "Transport control button size: S (small), M (default), L (large), XL, XXL", Options = new[] { "S", "M", "L", "XL", "XXL" })]
        public string ControlsSize { get; set; } = "M";

        /// <summary>Progress bar size preset: <c>S</c> = almost-a-line, <c>M</c> = default, <c>L</c> = chunky, <c>XL</c> = poster-bar.</summary>
        [ConfigSetting(Category = "Dashboard", Description = "Progress bar thickness preset: S (almost a line), M (default), L (chunky), XL (poster)", Options = new[] { "S", "M", "L", "XL" })]
        public string ProgressBarSize { get; set; } = "M";

        /// <summary>Override the waveform overlay fill opacity (0.0–1.0). -1 = use the preset's default (S 0.34 / M 0.30 / L 0.22 / XL 0.16). Lower = waveform reads through more.</summary>
        [ConfigSetting(Category = "Dashboard", Description = "Override waveform overlay fill opacity (0.0-1.0). -1 = use preset (S 0.34 / M 0.30 / L 0.22 / XL 0.16). Lower = waveform reads through more.")]
        public double ProgressBarFillOpacity { get; set; } = -1;

        /// <summary>Override the progress bar fill color with any CSS color string (e.g. #ffaa40, rgb(255,170,64), rgba(255,170,64,0.85), hsl(40,100%,62%), hsla(40,100%,62%,0.85)). Empty = use the accent default.</summary>
        [ConfigSetting(Category = "Dashboard", Description = "Override progress bar fill color (CSS color: #rrggbb, rgb(), rgba(), hsl(), hsla(), or empty for accent default)")]
        public string ProgressBarFillColor { get; set; } = "";

        /// <summary>Where the LIVE SET badge navigates. <c>nowplaying</c> → <c>/pages/nowplaying.html?tab=tracklist</c> (standalone). <c>play</c> → <c>/pages/play.html</c> with the middle-pane NP iframe routed to the Tracklist tab.</summary>
        [ConfigSetting(Category = "Dashboard", Description = "Where clicking the LIVE SET badge navigates. 'nowplaying' opens /pages/nowplaying.html?tab=tracklist (standalone), 'play' opens /pages/play.html with the middle-pane NP iframe on the Tracklist tab.")]
        public string LiveSetBadgeTarget { get; set; } = "nowplaying";

        /// <summary>Whether the vertical swipe on artwork that changes volume is disabled.</summary>
        [ConfigSetting(Category = "Dashboard", Description = "Disable volume swipe gesture on artwork (swipe up/down changes volume)")]
        public bool DisableVolumeGesture { get; set; } = true;

        /// <summary>Whether opening Explore in a new window is disabled. Default true = navigate in same tab.</summary>
        [ConfigSetting(Category = "Dashboard", Description = "Disable opening Explore in a new window (default: navigate in same tab)")]
        public bool DisableExploreNewWindow { get; set; } = true;

        /// <summary>Keyboard-first command palette.</summary>
        public CommandPaletteSettings CommandPalette { get; set; } = new CommandPaletteSettings();
    }

    /// <summary>Cmd+K-style command palette.</summary>
    [SettingsSection]
    public class CommandPaletteSettings
    {
        [ConfigSetting(Category = "Dashboard", Description = "Master toggle for the Cmd+K command palette. Mounted on the dashboard; opens with the configured shortcut (default Ctrl+K).")]
        public bool Enabled { get; set; } = true;

        /// <summary>
        /// Kept as plain text; nothing here parses or checks the shortcut.
        /// </summary>
        [ConfigSetting(Category = "Dashboard", Description = "Keyboard shortcut to open the palette. Aliased to Cmd+K on macOS browsers.")]
        public string OpenShortcut { get; set; } = "Ctrl+K";

        [ConfigSetting(Category = "Dashboard", Description = "Show a small Ctrl+K chip in page headers as a tap target on mobile.")]
        public bool ShowChip { get; set; } = true;

        /// <summary>
        /// Min/Max live only on the attribute. The property accepts any int.
        /// </summary>
        [ConfigSetting(Category = "Dashboard", Description = "How many recent selections to surface in the Recent section.", Min = 1, Max = 50)]
        public int RecentLimit { get; set; } = 8;

        [ConfigSetting(Category = "Dashboard", Description = "Per-bucket result cap inside the palette.", Min = 1, Max = 500)]
        public int BucketLimit { get; set; } = 100;

        /// <summary>
        /// An empty list, the default, means the curated action list is used instead of these.
        /// </summary>
        [ConfigSetting(Category = "Dashboard", Tier = SettingTier.Advanced, Description = "Power-user override of the palette action list. Empty list uses the curated default.")]
        public List<CommandPaletteAction> Actions { get; set; } = new List<CommandPaletteAction>();
    }
}
