using System;
using System.Collections.Generic;
using System.Net;
using ZalreRio.Core;

namespace ZalreRio.Core
{
    /// <summary>
    /// Adds preset buttons to the Aria charm's expanded actions.
    /// Silent no-op when there are no presets.
    /// </summary>
    public static class AriaCharmMerge
    {
        /// <summary>
        /// Synthesizes Expand actions for the Aria charm when its JSON does not
        /// already ship preset buttons.
        /// </summary>
        public static void ApplyAriaPresets(List<CharmManifest> charms, List<AriaPreset> presets)
        {
            // A null charm list or no charm with id "aria" (any case) leaves everything unchanged.
            if (charms == null) return;

            var aria = charms.Find(c =>
                string.Equals(c.Id, "aria", StringComparison.OrdinalIgnoreCase));
            if (aria == null) return;

            // Zero presets / empty → leave Expand untouched (silent no-op)
            if (presets == null || presets.Count == 0) return;

            // Charm file already enumerates pads — do not duplicate/override
            if (aria.Expand != null)
            {
                // An existing action aimed at a preset path, with or without the "post " prefix,
                // means the charm file already lists its presets, so none are added.
                foreach (var a in aria.Expand)
                {
                    if (a != null && a.Action != null &&
                        (a.Action.StartsWith("post /aria/preset/", StringComparison.Ordinal) ||
                         a.Action.StartsWith("/aria/preset/", StringComparison.Ordinal)))
                        return;
                }
            }

            var actions = new List<CharmAction>();
            if (aria.Expand != null)
                actions.AddRange(aria.Expand);

            // Labels compare case-insensitively, so a preset "Focus" is skipped beside an existing
            // "focus" action, and a repeated preset name is added only once.
            var existingLabels = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var a in actions)
                if (a?.Label != null) existingLabels.Add(a.Label);

            foreach (var p in presets)
            {
                if (string.IsNullOrWhiteSpace(p.Name)) continue;
                if (!existingLabels.Add(p.Name)) continue;

                // The name is URL-escaped only in the action, so "Night Mode" posts to
                // "/aria/preset/Night%20Mode" while the label keeps the space.
                actions.Add(new CharmAction
                {
                    Icon = WebUtility.HtmlEncode(p.Icon ?? "⚡").Replace("&amp;", "&"),
                    Label = p.Name,
                    Action = "post /aria/preset/" + Uri.EscapeDataString(p.Name),
                    Msg = p.Name + " fired"
                });
            }

            // Existing actions keep their order and new presets follow in input order.
            aria.Expand = actions;
        }
    }
}
