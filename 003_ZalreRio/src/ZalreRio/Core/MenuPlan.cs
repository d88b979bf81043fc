using System;
using System.Collections.Generic;

namespace ZalreRio.Core
{
    /// <summary>
    /// One Tools-menu entry as planned from a charm's manifest "expand"
    /// declaration. Only entries whose resolved placement is "menu" land here.
    /// "label" is the user-visible name; "action" is the click target — the verb
    /// "launch" for the fixed action of launching the charm (the only verb
    /// recognised today), or any other text for a menu entry whose click action
    /// is resolved at runtime. Path is MusicBee's submenu syntax: the charm's
    /// label names a folder under ZalreRio, one level down.
    /// </summary>
    public sealed class MenuRegistration
    {
        public string CharmId;
        public string Path;      // "mnuTools/ZalreRio/<charm label>"
        public int EntryIndex;   // index in the charm's expand array
        public string EntryLabel; // the entry's own label, or "Entry <index>" when empty
        public string Action;     // declared action verb; "launch" is the only verb today
    }

    /// <summary>
    /// Every menu registration of one charm. A single item files straight under
    /// the folder; two or more file under a submenu named by the charm's label.
    /// </summary>
    public sealed class MenuGroup
    {
        public string CharmId;
        public string Path;      // the shared folder, mnuTools/ZalreRio/<label>
        public bool IsSingleItem; // true → the lone entry, filed flat under Path
        public readonly List<MenuRegistration> Items = new List<MenuRegistration>();
    }

    /// <summary>
    /// What a click on a planned entry should do, decided in one pure place so
    /// the host wiring and the tests cannot drift apart. Install-time approval
    /// never survives into deciding this: the State is read from the charm as
    /// loaded at the moment of the click.
    /// </summary>
    // The action is resolved in two steps. DecideClick is the pure decision and
    // never asks for a manifest; ResolveClick is the click-time path, which is
    // handed a loader and turns a re-read that throws into a refusal.
    public sealed class MenuClickPlan
    {
        public bool Deliver;             // the claim marker travels with the click
        public bool Launch;              // the entry's action is the launch verb
        public string Refusal;           // set (and Deliver false) when the charm is no longer active
        public string IgnoredLaunchTarget; // "launch Y" — only "launch" may be signed
        public CharmManifest Charm;      // the fresh, re-read copy the click decided against
    }

    /// <summary>
    /// Pure derivation of the Tools-menu names and the click decision from the
    /// charm inventory: no disk access, no MusicBee, no logging. '/' and '\'
    /// read as two levels in MusicBee's mnuTools syntax, so they become spaces
    /// in labels.
    /// </summary>
    public static class MenuPlan
    {
        public const string Root = "mnuTools/ZalreRio/";

        /// <summary>
        /// The verb recognised in an entry's action. Today there is exactly one
        /// thing an entry may promise to do: launch the charm. One charm's action
        /// cannot be assumed to mean the same thing as another's, so a modifier
        /// after "launch" is reported rather than acted on, and no other bare
        /// verb is guessed.
        /// </summary>
        public const string LaunchVerb = "launch";

        /// <summary>
        /// Skipped are null charms, charms that are not renderable, charms without Expand, null
        /// entries and any placement other than "menu". EntryIndex is the position in the full
        /// expand array, so the indices of one charm can have gaps.
        /// </summary>
        public static IReadOnlyList<MenuRegistration> Build(IEnumerable<CharmManifest> charms, bool requireRegistration = false)
        {
            var plan = new List<MenuRegistration>();
            if (charms == null) return plan;
            foreach (var c in charms)
            {
                if (c == null || !CharmLoader.IsRenderable(c, requireRegistration) || c.Expand == null) continue;
                for (int i = 0; i < c.Expand.Count; i++)
                {
                    var e = c.Expand[i];
                    if (e == null) continue;
                    var placement = e.ResolvedPlacement(c);
                    if (!string.Equals(placement, "menu", StringComparison.OrdinalIgnoreCase))
                        continue;
                    // A blank label falls back to the Id, and slashes become spaces: label "A/B"
                    // gives "mnuTools/ZalreRio/A B".
                    plan.Add(new MenuRegistration
                    {
                        CharmId = c.Id,
                        Path = Root + Sanitise(!string.IsNullOrWhiteSpace(c.Label) ? c.Label : c.Id),
                        EntryIndex = i,
                        EntryLabel = !string.IsNullOrWhiteSpace(e.Label) ? e.Label : ("Entry " + i),
                        Action = e.Action
                    });
                }
            }
            return plan;
        }

        /// <summary>
        /// Collapse the flat plan into one group per charm, in plan order. A
        /// charm with a single menu entry files flat under its folder,
        /// "Charm Name" rather than "Charm Name/Charm Name"; a charm with two or
        /// more entries reads as a submenu.
        /// </summary>
        public static IReadOnlyList<MenuGroup> Group(IEnumerable<MenuRegistration> plan)
        {
            var groups = new List<MenuGroup>();
            if (plan == null) return groups;

            // Ids that differ only in case share one group, and a null CharmId groups under "".
            // The group's Path comes from its first registration.
            var byCharm = new Dictionary<string, MenuGroup>(StringComparer.OrdinalIgnoreCase);
            foreach (var reg in plan)
            {
                if (reg == null) continue;
                var key = reg.CharmId ?? "";
                MenuGroup g;
                if (!byCharm.TryGetValue(key, out g))
                {
                    g = new MenuGroup { CharmId = reg.CharmId, Path = reg.Path };
                    byCharm[key] = g;
                    groups.Add(g);
                }
                g.Items.Add(reg);
            }
            // IsSingleItem is set only once every registration is in, since the count is final
            // only then.
            foreach (var g in groups)
                g.IsSingleItem = g.Items.Count == 1;
            return groups;
        }

        /// <summary>
        /// The checks run in order: no registration, then charm gone, then charm not renderable,
        /// then the action. A refusal leaves Deliver false. An action that is not launch still
        /// delivers, just with Launch false.
        /// </summary>
        public static MenuClickPlan DecideClick(MenuRegistration reg, CharmManifest charm, bool requireRegistration = false)
        {
            if (reg == null)
                return new MenuClickPlan { Refusal = "no menu registration to act on" };
            if (charm == null)
                return new MenuClickPlan { Refusal = "charm '" + reg.CharmId + "' is no longer in the charms folder" };

            // Status is read only to word the refusal text.
            var status = charm.Registration != null ? charm.Registration.Status : null;
            if (!CharmLoader.IsRenderable(charm, requireRegistration))
                return new MenuClickPlan { Refusal = "charm '" + reg.CharmId + "' is no longer active (status: " +
                    (string.IsNullOrEmpty(status) ? "not registered" : status) + ")" };

            string ignored;
            bool launch = IsLaunchAction(reg.Action, out ignored);
            return new MenuClickPlan
            {
                Deliver = true,
                Launch = launch,
                IgnoredLaunchTarget = ignored,
                Charm = charm
            };
        }

        /// <summary>
        /// The click-time path. Everything <see cref="DecideClick"/> decides
        /// needs a manifest, and the loader may throw on a damaged file, so the
        /// two must not be composed unguarded. A failed re-read therefore
        /// refuses, which is the same outcome DecideClick gives for a charm that
        /// has left the folder or moved off active.
        /// </summary>
        public static MenuClickPlan ResolveClick(MenuRegistration reg, Func<string, CharmManifest> loadFresh, bool requireRegistration = false)
        {
            if (reg == null)
                return new MenuClickPlan { Refusal = "no menu registration to act on" };
            if (loadFresh == null)
                return new MenuClickPlan { Refusal = "charm '" + reg.CharmId + "' cannot be re-read, so its approval cannot be confirmed" };

            CharmManifest fresh;
            // A loader that throws becomes a refusal. A loader that returns null falls through to
            // DecideClick's "no longer in the charms folder".
            try
            {
                fresh = loadFresh(reg.CharmId);
            }
            catch (Exception ex)
            {
                return new MenuClickPlan
                {
                    Refusal = "charm '" + reg.CharmId + "' could not be re-read (" +
                        ex.GetType().Name + "): " + ex.Message
                };
            }
            return DecideClick(reg, fresh, requireRegistration);
        }

        /// <summary>
        /// Whether an entry's action is the verb "launch". The trimmed action
        /// must be exactly LaunchVerb or LaunchVerb followed by a space, so
        /// "launcher" is not a launch. Anything after the space is the modifier
        /// and is reported back through ignoredTarget rather than acted on.
        /// </summary>
        public static bool IsLaunchAction(string action, out string ignoredTarget)
        {
            ignoredTarget = null;
            // "launch" gives true with no target. "Launch  Y" gives true with target "Y".
            // "launcher" gives false because its seventh character is not a space.
            if (string.IsNullOrWhiteSpace(action)) return false;
            var a = action.Trim();
            if (string.Equals(a, LaunchVerb, StringComparison.OrdinalIgnoreCase))
                return true;
            // The length test comes before the index, so a[LaunchVerb.Length] is always in range.
            if (a.Length > LaunchVerb.Length && a[LaunchVerb.Length] == ' ' &&
                a.StartsWith(LaunchVerb, StringComparison.OrdinalIgnoreCase))
            {
                var target = a.Substring(LaunchVerb.Length + 1).Trim();
                ignoredTarget = target.Length == 0 ? null : target;
                return true;
            }
            return false;
        }

        private static string Sanitise(string s)
        {
            // A null input becomes "". If a charm has neither label nor Id, the path ends at the
            // bare Root folder.
            return (s ?? "").Replace('/', ' ').Replace('\\', ' ').Trim();
        }
    }
}
