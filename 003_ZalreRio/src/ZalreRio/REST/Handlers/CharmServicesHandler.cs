using System;
using System.Collections.Generic;
using System.Linq;
using ZalreRio.Core;

namespace ZalreRio.REST.Handlers
{
    /// <summary>
    /// The charms that are services rather than pages: a charm that launches an app (its manifest's
    /// <c>launch</c>) or answers a verb (<c>"post ..."</c> actions). The HUD shows them as service tiles.
    /// </summary>
    public static class CharmServicesHandler
    {
        public sealed class ServiceItem
        {
            public string Id { get; set; }
            public string Label { get; set; }
            /// <summary>"post" for a verb charm, "app" for one that launches an app.</summary>
            public string LaunchKind { get; set; }
            public string Icon { get; set; }
        }

        /// <summary>The service charms in the given order; none while a party is on, as for pages.</summary>
        public static List<ServiceItem> Project(List<CharmManifest> charms, bool partyActive)
        {
            var items = new List<ServiceItem>();
            if (charms == null || partyActive) return items;
            foreach (var c in charms)
            {
                if (c == null || string.IsNullOrWhiteSpace(c.Id)) continue;
                string kind = !string.IsNullOrWhiteSpace(c.Launch) ? "app"
                    : c.Verbs.Count > 0 || (c.Action ?? "").StartsWith(CharmVerb.Prefix, StringComparison.Ordinal) ? "post" : null;
                if (kind == null) continue;
                items.Add(new ServiceItem { Id = c.Id, Label = string.IsNullOrWhiteSpace(c.Label) ? c.Id : c.Label, LaunchKind = kind, Icon = c.Icon });
            }
            return items;
        }

        /// <summary>The HUD's service tiles, one per service charm; a charm that may not render is listed as unsupported.</summary>
        public static List<CharmPresentationItem> HudCatalog(List<CharmManifest> charms, bool requireRegistration)
        {
            return Project(charms, false).Select((service, index) =>
            {
                var charm = charms.First(c => c != null && string.Equals(c.Id, service.Id, StringComparison.OrdinalIgnoreCase));
                bool supported = CharmLoader.IsRenderable(charm, requireRegistration);
                return new CharmPresentationItem
                {
                    Key = CharmPresentation.Key("charm", service.Id), Label = service.Label, Icon = CharmPagesHandler.SafeIcon(service.Icon),
                    Location = CharmPresentation.Hud, Supported = supported, UnavailableReason = supported ? null : "Active registration required",
                    DefaultShown = CharmPresentation.DefaultShown(charm, CharmPresentation.Hud, true), DefaultIndex = index
                };
            }).ToList();
        }
    }
}
