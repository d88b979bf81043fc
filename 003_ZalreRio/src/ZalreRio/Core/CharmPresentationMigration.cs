/*
 * Converts the older charm bar settings (flat order, hidden and rail ID lists) into presentation
 * settings that hold per-location order lists and show/hide overrides, and checks incoming setting
 * changes. FromLegacy builds a whole presentation from a legacy settings object plus an item
 * catalog. ApplyLegacyWrites reruns that conversion and copies back only the parts touched by the
 * written legacy keys, leaving the rest of the stored presentation as it was. ValidateChanges
 * rejects change sets that mix legacy and presentation keys, and rejects values of the wrong
 * shape.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalreRio.Core
{
    public static class CharmPresentationMigration
    {
        /// <summary>
        /// Used for ID lookups and de-duplication, while the "host:" and "launch:" prefix checks
        /// below stay case-sensitive.
        /// </summary>
        static readonly StringComparer Ci = StringComparer.OrdinalIgnoreCase;
        const string Prefix = "charmBar.presentation.";

        /// <summary>
        /// Returns null for null or blank IDs so callers can filter them out. A "page." prefix
        /// makes a page key from the rest of the ID. An optional "charm." prefix is removed, and
        /// everything else becomes a charm key; "charm.x" and "x" therefore give the same key.
        /// </summary>
        public static string LegacyKey(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return null; id = id.Trim();
            if (id.StartsWith("page.", StringComparison.OrdinalIgnoreCase)) return CharmPresentation.Key("page", id.Substring(5));
            if (id.StartsWith("charm.", StringComparison.OrdinalIgnoreCase)) id = id.Substring(6);
            return CharmPresentation.Key("charm", id);
        }

        public static CharmPresentationSettings FromLegacy(CharmBarSettings legacy, IReadOnlyList<CharmPresentationItem> catalog)
        {
            legacy = legacy ?? new CharmBarSettings();
            var p = new CharmPresentationSettings { SchemaVersion = 1 };
            var hidden = new HashSet<string>((legacy.Hidden ?? new List<string>()).Select(LegacyKey).Where(x => x != null), Ci);
            // A window page listed verbatim in Hidden is also hidden as a page key, alongside the
            // charm key that LegacyKey already produced for it.
            foreach (var raw in legacy.WindowPages ?? new List<string>())
                if (!string.IsNullOrWhiteSpace(raw) && (legacy.Hidden ?? new List<string>()).Contains(raw, Ci)) hidden.Add(CharmPresentation.Key("page", raw));
            var ordered = (legacy.Order ?? new List<string>()).Select(LegacyKey).Where(x => x != null).Distinct(Ci).ToList();
            var rail = (legacy.Rail ?? new List<string>()).Select(LegacyKey).Where(x => x != null).Distinct(Ci).ToList();
            p.DashboardOrder = ordered;
            var cat = catalog ?? new CharmPresentationItem[0];
            var desktop = cat.Where(x => x.Location == "desktop").OrderBy(x => x.DefaultIndex).ToList();
            p.DesktopOrder = desktop.Where(x => x.Key.StartsWith("host:") || x.Key.StartsWith("launch:")).Select(x => x.Key).ToList();
            // With an empty rail, desktop order follows the dashboard order and then the remaining
            // catalog items, with "charm:player" forced last. For example, ordered [a,
            // charm:player, b] plus catalog item c gives [a, b, c, charm:player].
            var desktopOrder = rail.Count > 0 ? rail : ordered.Where(x => !Ci.Equals(x, "charm:player")).Concat(desktop.Where(x => !x.Key.StartsWith("host:") && !x.Key.StartsWith("launch:") && !Ci.Equals(x.Key, "charm:player")).Select(x => x.Key)).Concat(new[] { "charm:player" }).Distinct(Ci).ToList();
            p.DesktopOrder.AddRange(desktopOrder);
            foreach (var item in cat.Where(x => x.Location == "dashboard" || x.Location == "desktop"))
            {
                bool show = !hidden.Contains(item.Key);
                // A non-launcher desktop item survives only if the rail is empty or names it; host
                // and launcher entries are then forced visible, even when hidden.
                if (item.Location == "desktop" && !item.Key.StartsWith("host:") && !item.Key.StartsWith("launch:")) show &= rail.Count == 0 || rail.Contains(item.Key, Ci);
                if (item.Key.StartsWith("host:") || item.Key.StartsWith("launch:")) show = true;
                CharmPresentation.SetOverride(p, item.Location, item.Key, show ? "show" : "hide");
            }
            // Preserve unknown persisted IDs as compact legacy overrides.
            foreach (var key in hidden) foreach (var location in new[] { "dashboard", "desktop" }) CharmPresentation.SetOverride(p, location, key, "hide");
            // Ordered IDs that no catalog item produced get defaults here; the ContainsKey checks
            // keep any value already set above.
            foreach (var key in ordered.Where(x => !hidden.Contains(x)))
            {
                if (!p.DashboardOverrides.ContainsKey(key)) p.DashboardOverrides[key] = "show";
                if (!p.DesktopOverrides.ContainsKey(key)) p.DesktopOverrides[key] = rail.Count == 0 || rail.Contains(key, Ci) ? "show" : "hide";
            }
            // Runs last, so a rail entry shows on the desktop even when the ordered loop marked it
            // hidden.
            foreach (var key in rail.Where(x => !hidden.Contains(x))) CharmPresentation.SetOverride(p, "desktop", key, "show");
            return p;
        }

        public static void ValidateChanges(IReadOnlyDictionary<string, object> changes)
        {
            var keys = changes.Keys.ToList();
            // Checked before any value is parsed, so a mixed change set fails regardless of its
            // values.
            if (keys.Any(x => x.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)) && keys.Any(IsLegacyKey)) throw new ArgumentException("Do not mix legacy charm visibility/order keys with charmBar.presentation keys.");
            foreach (var pair in changes.Where(x => IsLegacyKey(x.Key)))
            {
                // Values arrive either as raw JSON elements or as plain objects; serializing the
                // latter lets both go through one JSON path.
                string raw = pair.Value is System.Text.Json.JsonElement e ? e.GetRawText() : System.Text.Json.JsonSerializer.Serialize(pair.Value);
                using (var doc = System.Text.Json.JsonDocument.Parse(raw))
                {
                    // A string value is read as comma-separated IDs. Empty entries are dropped
                    // before trimming, so " , " leaves a blank ID that the next check rejects. A
                    // JSON null yields a null list and is rejected too.
                    var ids = doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.String ? doc.RootElement.GetString().Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToList() : System.Text.Json.JsonSerializer.Deserialize<List<string>>(raw);
                    if (ids == null || ids.Any(string.IsNullOrWhiteSpace)) throw new ArgumentException("Legacy charm visibility/order must be an array of nonempty IDs.");
                    foreach (var id in ids) if (!CharmPresentation.IsKey(LegacyKey(id))) throw new ArgumentException("Invalid legacy charm item ID.");
                }
            }
            foreach (var pair in changes.Where(x => x.Key.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)))
            {
                // The leaf is lower-cased, so the setting name after the prefix matches in any
                // case.
                var leaf = pair.Key.Substring(Prefix.Length).ToLowerInvariant();
                string raw = pair.Value is System.Text.Json.JsonElement e ? e.GetRawText() : System.Text.Json.JsonSerializer.Serialize(pair.Value);
                if (leaf == "dashboardorder" || leaf == "desktoporder" || leaf == "hudorder" || leaf == "hudviewsorder")
                {
                    var keysForOrder = System.Text.Json.JsonSerializer.Deserialize<List<string>>(raw);
                    if (keysForOrder == null || keysForOrder.Any(x => !CharmPresentation.IsKey(x))) throw new ArgumentException("Charm order must be an array of typed item keys.");
                }
                else if (leaf == "dashboardoverrides" || leaf == "desktopoverrides" || leaf == "hudoverrides" || leaf == "hudviewsoverrides")
                {
                    var overrides = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(raw);
                    if (overrides == null || overrides.Any(x => !CharmPresentation.IsKey(x.Key) || (!Ci.Equals(x.Value, "show") && !Ci.Equals(x.Value, "hide")))) throw new ArgumentException("Charm overrides must map typed item keys to show or hide. Remove a key for Default.");
                }
                else throw new ArgumentException("Unknown or read-only charm presentation setting: " + pair.Key);
            }
        }

        public static bool IsLegacyKey(string key)
        {
            return new[] { "charmBar.order", "charmBar.hidden", "charmBar.rail" }.Contains(key, Ci);
        }

        public static void ApplyLegacyWrites(CharmBarSettings settings, IReadOnlyDictionary<string, object> changes, IReadOnlyList<CharmPresentationItem> catalog)
        {
            // Matches the written key names case-insensitively, such as "charmBar.rail".
            Func<string, bool> has = key => changes.Keys.Contains("charmBar." + key, Ci);
            if (!changes.Keys.Any(IsLegacyKey)) return;
            // Migrates from the legacy fields currently on settings, so newly written legacy
            // values take effect only if they are already stored there.
            var migrated = FromLegacy(settings, catalog);
            var p = CharmPresentation.Clone(settings.Presentation);
            if (has("order")) p.DashboardOrder = migrated.DashboardOrder;
            // An order write reshapes the desktop too when there is no rail, since FromLegacy then
            // derives desktop order from the dashboard order.
            if (has("rail") || (has("order") && (settings.Rail == null || settings.Rail.Count == 0)))
            {
                // Replace the non-launcher desktop IDs in their existing
                // positions, while keeping host and launcher entries exactly
                // where they already are.
                var fresh = new Queue<string>(migrated.DesktopOrder.Where(x => !x.StartsWith("host:") && !x.StartsWith("launch:")).ToList());
                var saved = new List<string>();
                // Existing host and launcher slots stay put; each other slot takes the next fresh
                // ID, and leftovers are appended. For example, [host:x, a, launch:y] with fresh
                // [c, d] gives [host:x, c, launch:y, d].
                foreach (var id in p.DesktopOrder)
                    if (id.StartsWith("host:") || id.StartsWith("launch:")) saved.Add(id);
                    else if (fresh.Count > 0) saved.Add(fresh.Dequeue());
                saved.AddRange(fresh);
                p.DesktopOrder = saved.Distinct(Ci).ToList();
            }
            // A hidden write replaces every dashboard override, dropping ones set directly on the
            // presentation.
            if (has("hidden")) p.DashboardOverrides = migrated.DashboardOverrides;
            if (has("hidden") || has("rail"))
            {
                // Keep the host and launcher overrides already stored.
                var existing = p.DesktopOverrides.Where(x => x.Key.StartsWith("host:") || x.Key.StartsWith("launch:")).ToList();
                // The migrated overrides replace the desktop set; then the saved host and launcher
                // values are written back over them.
                p.DesktopOverrides = migrated.DesktopOverrides;
                foreach (var pair in existing) p.DesktopOverrides[pair.Key] = pair.Value;
            }
            settings.Presentation = p;
        }
    }
}
