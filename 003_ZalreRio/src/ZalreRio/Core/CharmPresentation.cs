/*
 * Stores per-surface presentation settings and resolves them against a catalog of items for four
 * locations: dashboard, desktop, hud and hudViews. Each location has its own order list and
 * show/hide override map. Location normalizes a location name and selects the matching pair, and
 * Key and IsKey define the "kind:id" keys that every list, map and item must use. Resolve filters,
 * ranks and decides visibility for a catalog. SetOverride and SetOrder validate their input and
 * replace a location's collection instead of editing it, and Clone copies all collections.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalreRio.Core
{
    [SettingsSection]
    public sealed class CharmPresentationSettings
    {
        /// <summary>
        /// Clone sets this to 1 when it has no source.
        /// </summary>
        public int SchemaVersion { get; set; }

        [ConfigSetting(Category="Charms", Description="HUD service tile order")]
        public List<string> HudOrder { get; set; } = new List<string>();

        /// <summary>
        /// Resolve accepts only "show" or "hide" (any case) as values; it treats any other value
        /// the same as a missing entry.
        /// </summary>
        [ConfigSetting(Category="Charms", Description="HUD service visibility overrides; show or hide. Absent means Default.")]
        public Dictionary<string, string> HudOverrides { get; set; } = new Dictionary<string, string>();

        [ConfigSetting(Category="Charms", Description="HUD charm row order")]
        public List<string> HudViewsOrder { get; set; } = new List<string>();

        [ConfigSetting(Category="Charms", Description="HUD charm row visibility overrides; show or hide. Absent means Default.")]
        public Dictionary<string, string> HudViewsOverrides { get; set; } = new Dictionary<string, string>();

        [ConfigSetting(Category="Charms", Description="Dashboard rail item order")]
        public List<string> DashboardOrder { get; set; } = new List<string>();

        [ConfigSetting(Category="Charms", Description="Desktop charmbar item order")]
        public List<string> DesktopOrder { get; set; } = new List<string>();

        [ConfigSetting(Category="Charms", Description="Dashboard visibility overrides; show or hide. Absent means Default.")]
        public Dictionary<string, string> DashboardOverrides { get; set; } = new Dictionary<string, string>();

        [ConfigSetting(Category="Charms", Description="Desktop visibility overrides; show or hide. Absent means Default.")]
        public Dictionary<string, string> DesktopOverrides { get; set; } = new Dictionary<string, string>();
    }

    /// <summary>
    /// Resolve uses an item only when Key passes IsKey and Location equals the requested location
    /// ignoring case. Supported being false keeps the item hidden whatever its override, and
    /// DefaultIndex breaks ties after the saved order.
    /// </summary>
    public sealed class CharmPresentationItem
    {
        public string Key { get; set; }
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Location { get; set; }
        public bool Supported { get; set; }
        public string? UnavailableReason { get; set; }
        public bool DefaultShown { get; set; }
        public int DefaultIndex { get; set; }
    }

    public sealed class ResolvedCharmPresentationItem
    {
        public CharmPresentationItem Item { get; set; }
        /// <summary>
        /// Null, "show" or "hide", lowercased by Resolve.
        /// </summary>
        public string? Override { get; set; }
        public bool Shown { get; set; }
    }

    /// <summary>
    /// Pure rules that combine a resolved catalog with the shared presentation settings owner.
    /// UI, discovery scans, and store RMW are intentionally outside this type.
    /// </summary>
    public static partial class CharmPresentation
    {
        /// <summary>
        /// Location returns these exact spellings, so comparisons against them after normalizing
        /// can use ==.
        /// </summary>
        public const string Dashboard = "dashboard";
        public const string Desktop = "desktop";
        public const string Hud = "hud";
        public const string HudViews = "hudViews";
        private static readonly StringComparer Comparer = StringComparer.OrdinalIgnoreCase;

        /// <summary>
        /// Matches ignoring case and returns the canonical constant, e.g. "HUDVIEWS" gives
        /// "hudViews". Null or any other name throws ArgumentException.
        /// </summary>
        private static string Location(string? location)
        {
            if (Comparer.Equals(location, Desktop)) return Desktop;
            if (Comparer.Equals(location, Dashboard)) return Dashboard;
            if (Comparer.Equals(location, Hud)) return Hud;
            if (Comparer.Equals(location, HudViews)) return HudViews;
            throw new ArgumentException("Unknown charm location", nameof(location));
        }

        public static List<string> OrderFor(CharmPresentationSettings? settings, string location)
        {
            // Returns the settings' own list when there is one, so changing it changes the
            // settings. Only a missing list gives a fresh empty one.
            var value = Location(location) == Dashboard ? settings?.DashboardOrder
                : Location(location) == Desktop ? settings?.DesktopOrder
                : Location(location) == Hud ? settings?.HudOrder
                : settings?.HudViewsOrder;
            return value ?? new List<string>();
        }

        public static Dictionary<string, string> OverridesFor(CharmPresentationSettings? settings, string location)
        {
            // Same as OrderFor: the live map when present, a new empty one otherwise. An unknown
            // location throws.
            var value = Location(location) == Dashboard ? settings?.DashboardOverrides
                : Location(location) == Desktop ? settings?.DesktopOverrides
                : Location(location) == Hud ? settings?.HudOverrides
                : settings?.HudViewsOverrides;
            return value ?? new Dictionary<string, string>();
        }

        public static string Key(string kind, string id)
        {
            // Only these four kinds are accepted. The id is trimmed and lowercased, so
            // Key("Charm", " Aria ") gives "charm:aria". A blank id or another kind throws.
            var kinds = new[] { "host", "charm", "launch", "page" };
            if (!kinds.Contains(kind, Comparer) || string.IsNullOrWhiteSpace(id))
                throw new ArgumentException("Invalid charm presentation identity");
            return kind.ToLowerInvariant() + ":" + id.Trim().ToLowerInvariant();
        }

        /// <summary>True for a typed item key as <see cref="Key"/> writes it ("kind:id").</summary>
        public static bool IsKey(string? key)
        {
            // Splits at the first colon and accepts the key only if rebuilding it through Key
            // gives the same text ignoring case. "charm:aria" passes, while "charm: aria" (trimmed
            // in the rebuild), ":x" and "widget:x" fail.
            int colon = key == null ? -1 : key.IndexOf(':');
            if (colon <= 0) return false;
            try { return Comparer.Equals(Key(key.Substring(0, colon), key.Substring(colon + 1)), key); }
            catch (ArgumentException) { return false; }
        }

        public static bool DefaultShown(CharmManifest? charm, string location, bool fallback)
        {
            // Called only to throw on an unknown location. The match below uses the location as
            // passed, ignoring case, and the first matching entry wins.
            Location(location);
            if (charm?.PresentationDefaults != null)
                foreach (var kv in charm.PresentationDefaults)
                    if (Comparer.Equals(kv.Key, location)) return kv.Value;
            return fallback;
        }

        public static List<ResolvedCharmPresentationItem> Resolve(
            string location,
            IReadOnlyList<CharmPresentationItem>? items,
            CharmPresentationSettings? settings)
        {
            var order = OrderFor(settings, location);
            var overrides = OverridesFor(settings, location);
            var rank = new Dictionary<string, int>(Comparer);
            // Only valid keys get a rank, each at its first occurrence, so ranks run 0, 1, 2… over
            // the kept keys.
            foreach (var key in order)
                if (IsKey(key) && !rank.ContainsKey(key)) rank.Add(key, rank.Count);

            // The copy ignores key case; if two keys differ only in case, the later one's value
            // wins.
            var values = new Dictionary<string, string>(Comparer);
            foreach (var kv in overrides) values[kv.Key] = kv.Value;

            var seen = new HashSet<string>(Comparer);
            // Null items, other locations, invalid keys and repeated keys (only the first is kept)
            // are dropped. Ranked items come first, then the rest by DefaultIndex, then by key.
            // Example: order ["charm:b"] with charm:a (index 0), charm:b (index 1) and host:c
            // (index 0) gives charm:b, charm:a, host:c.
            return (items ?? Array.Empty<CharmPresentationItem>())
                .Where(x => x != null && Comparer.Equals(x.Location, location) && IsKey(x.Key) && seen.Add(x.Key))
                .OrderBy(x => rank.TryGetValue(x.Key, out var n) ? n : int.MaxValue)
                .ThenBy(x => x.DefaultIndex)
                .ThenBy(x => x.Key, Comparer)
                .Select(x =>
                {
                    values.TryGetValue(x.Key, out var value);
                    value = value?.ToLowerInvariant();
                    // Any other value becomes null, meaning Default.
                    if (value != "show" && value != "hide") value = null;
                    return new ResolvedCharmPresentationItem
                    {
                        Item = x,
                        Override = value,
                        Shown = x.Supported && (value == "show" || (value == null && x.DefaultShown))
                    };
                })
                .ToList();
        }

        /// <summary>
        /// A null value removes the entry, which restores Default. A fresh copy replaces the
        /// location's map, so maps handed out earlier by OverridesFor keep their old content.
        /// Throws on null settings, an invalid key, a value other than show or hide, or an unknown
        /// location.
        /// </summary>
        public static void SetOverride(CharmPresentationSettings? settings, string location, string key, string? value)
        {
            if (settings == null) throw new ArgumentNullException(nameof(settings));
            if (!IsKey(key)) throw new ArgumentException("Invalid presentation item key", nameof(key));
            value = value?.ToLowerInvariant();
            if (value != null && value != "show" && value != "hide")
                throw new ArgumentException("Override must be show, hide or Default", nameof(value));
            location = Location(location);
            var map = CopyMap(OverridesFor(settings, location));
            if (value == null) map.Remove(key); else map[key] = value;
            if (location == Desktop) settings.DesktopOverrides = map;
            else if (location == Hud) settings.HudOverrides = map;
            else if (location == HudViews) settings.HudViewsOverrides = map;
            else settings.DashboardOverrides = map;
        }

        public static void SetOrder(CharmPresentationSettings? settings, string location, IEnumerable<string>? keys)
        {
            if (settings == null) throw new ArgumentNullException(nameof(settings));
            var list = (keys ?? new string[0]).ToList();
            // Every key is checked before duplicates are removed, so one bad key rejects the whole
            // list and leaves the settings unchanged. Distinct keeps the first occurrence ignoring
            // case, and null keys give an empty order.
            if (list.Any(x => !IsKey(x))) throw new ArgumentException("Invalid presentation item key", nameof(keys));
            list = list.Distinct(Comparer).ToList();
            location = Location(location);
            if (location == Desktop) settings.DesktopOrder = list;
            else if (location == Hud) settings.HudOrder = list;
            else if (location == HudViews) settings.HudViewsOrder = list;
            else settings.DashboardOrder = list;
        }

        /// <summary>
        /// Always returns a new map that ignores key case; source keys that differ only in case
        /// collapse to the last one's value.
        /// </summary>
        private static Dictionary<string, string> CopyMap(Dictionary<string, string>? source)
        {
            var map = new Dictionary<string, string>(Comparer);
            if (source != null)
                foreach (var kv in source) map[kv.Key] = kv.Value;
            return map;
        }

        /// <summary>
        /// Copies every list and map, so editing the clone never touches the source; the copied
        /// maps ignore key case even if the source's did not.
        /// </summary>
        public static CharmPresentationSettings Clone(CharmPresentationSettings? source) => new CharmPresentationSettings
        {
            SchemaVersion = source?.SchemaVersion ?? 1,
            DashboardOrder = new List<string>(source?.DashboardOrder ?? new List<string>()),
            DesktopOrder = new List<string>(source?.DesktopOrder ?? new List<string>()),
            HudOrder = new List<string>(source?.HudOrder ?? new List<string>()),
            HudOverrides = CopyMap(source?.HudOverrides),
            HudViewsOrder = new List<string>(source?.HudViewsOrder ?? new List<string>()),
            HudViewsOverrides = CopyMap(source?.HudViewsOverrides),
            DashboardOverrides = CopyMap(source?.DashboardOverrides),
            DesktopOverrides = CopyMap(source?.DesktopOverrides)
        };
    }
}
