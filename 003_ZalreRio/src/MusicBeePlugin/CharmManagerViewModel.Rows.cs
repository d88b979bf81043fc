/*
 * Builds what the charm manager shows and carries out its actions. Rows joins charm definitions
 * loaded from a charms folder with registration records whose charm file is gone, and turns each
 * into a CharmRow with per-scope rows, launch checks and, when offered, a settings schema read
 * from the charm's store. ListRows renders the banned and revoked lists, while Dismiss,
 * SetRuntimePrompts and ApplySettings report their outcome as a CharmActionResult. Settings pass
 * through SchemaFor to fill editors, NumberEditorFor to bound numeric ones, ChangedSettings to
 * pick out edits and ApplySettings to save them, with the same Accepted check on reading and
 * writing. The two demos send a throwaway charm through the real scope gate and prompt policy, and
 * nothing is granted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using ZalreRio.Core;
using ZalreRio.REST;

namespace MusicBeePlugin
{
    // What the Charm Manager tab shows: rows built from the charms folder, the lists, the
    // runtime-prompt switch and its demo, and the charm settings it edits.
    public static partial class CharmManagerViewModel
    {
        /// <summary>
        /// Fixed explanatory text for the runtime-prompt switch; the switch itself is flipped by
        /// SetRuntimePrompts.
        /// </summary>
        public const string RuntimePromptsNote =
            "When on, a charm without a trusted signature that reaches outward (network devices, remote control, " +
            "wake, saved automations) without a grant is asked about on the desktop, through the ZalreRio Shell. " +
            "When off, such a call is refused without asking. Answers last until MusicBee restarts.";

        // What the licence state is: licensed scopes are verified against the keys built into this hub.
        public static string LicensingNote
        {
            get
            {
                // The wording depends only on how many grant-signing keys are compiled in: zero
                // means licences can never verify, so only the first message explains that
                // licensed scopes cannot occur.
                int keys = GrantSigningKeys.Current.Count;
                return keys == 0
                    ? "No licence keys are built into this hub, so no licence can be verified here: a scope is only " +
                      "granted, never licensed, and a recorded licence lapses at its expiry."
                    : "Licences are verified against " + keys + " key(s) built into this hub; a licensed scope lapses at its expiry.";
            }
        }

        // Both demos run the real check for a throwaway proc charm asking for proxy:lan; only its tier differs.
        public static readonly Func<bool, GrantPromptAsker, CharmActionResult> DemoQuiet = (on, asker) => Demo("signed", on, asker);
        public static readonly Func<bool, GrantPromptAsker, CharmActionResult> DemoPrompt = (on, asker) => Demo("unsigned", on, asker);

        /// <summary>
        /// Returns one row per charm id, sorted case-insensitively. It returns an empty list for a
        /// null or empty folder. A definition that fails to load still gets a bare "not loaded" row
        /// that carries its load error.
        /// </summary>
        public static IReadOnlyList<CharmRow> Rows(string charmsFolder, string[] launchAllowedSchemes, Func<CharmManifest, bool> offersSettings)
        {
            var rows = new List<CharmRow>();
            if (string.IsNullOrEmpty(charmsFolder)) return rows;
            // The lists are read once and passed to every RowFor call, so all rows judge ban and
            // revoke state from the same read.
            var lists = CharmRegistry.ReadLists(charmsFolder);
            foreach (var m in CharmLoader.LoadAllUnfiltered(charmsFolder, (file, error) => rows.Add(new CharmRow
            {
                Id = Path.GetFileNameWithoutExtension(file), Kind = "", PublisherLabel = "", VersionLabel = "",
                StatusLabel = "not loaded", TierLabel = "", GrantedLabel = "", ManifestPath = file, LoadError = error, ManifestOnFile = true
            }), true))
                rows.Add(RowFor(charmsFolder, m, lists, launchAllowedSchemes, offersSettings));
            // A registration whose charm file is gone still holds its state; it is listed so it can be revoked or banned.
            var records = CharmRecords.FolderFor(charmsFolder);
            if (Directory.Exists(records))
                foreach (var path in Directory.GetFiles(records, "*.json"))
                {
                    // The record's file name is its id, and it is matched against ids that already
                    // have rows.
                    string id = Path.GetFileNameWithoutExtension(path);
                    CharmRecord record;
                    // A record is skipped if any row already has its id, compared
                    // case-insensitively, so a charm with both a file and a record appears once.
                    // It is also skipped if the record cannot be read as a record.
                    if (rows.Any(r => string.Equals(r.Id, id, StringComparison.OrdinalIgnoreCase))
                        || CharmRegistry.ReadRecordToReport(charmsFolder, id, out record) != CharmRecordRead.Record) continue;
                    var row = RowFor(charmsFolder, new CharmManifest { Id = id, Registration = record.Registration }, lists, launchAllowedSchemes, offersSettings);
                    row.ManifestOnFile = false;
                    row.CanApprove = false;
                    row.CannotApproveReason = "Its charm file is gone, so there is no definition to approve.";
                    row.NoCharmFileNote = "Its charm file " + id + ".json is gone; the registration stays until it is revoked or banned.";
                    rows.Add(row);
                }
            return rows.OrderBy(r => r.Id, StringComparer.OrdinalIgnoreCase).ToList();
        }

        private static CharmRow RowFor(string charmsFolder, CharmManifest m, CharmLists lists, string[] schemes, Func<CharmManifest, bool> offersSettings)
        {
            var reg = m.Registration;
            // Status precedence: an exclusion such as banned or lists-unreadable wins, then the
            // registration's own status, else "unregistered".
            string status = m.Exclusion ?? reg?.Status ?? "unregistered";
            // The text is the reason approval is blocked. When the lists cannot be read it quotes
            // the lists' refusal; for any other exclusion it names it; with no exclusion it is
            // null.
            string excluded = m.Exclusion == "lists-unreadable" ? "the revoked or ban list cannot be read: " + lists.Refusal
                : m.Exclusion != null ? "'" + m.Id + "' is " + m.Exclusion + " on this hub." : null;
            // A null Expand is treated as empty, and null actions are dropped, so the placement
            // and source labels never dereference null.
            var expand = (m.Expand ?? new List<CharmAction>()).Where(a => a != null).ToList();
            var row = new CharmRow
            {
                Id = m.Id, Kind = m.ResolvedKind, ManifestOnFile = true, IsRegistered = reg != null,
                PublisherLabel = reg?.Publisher ?? m.Publisher ?? "(none)", VersionLabel = m.Version ?? "-",
                StatusLabel = status, TierLabel = reg?.Tier ?? (m.ResolvedKind == CharmKinds.Proc ? "not observed" : "-"),
                GrantedLabel = reg?.GrantedScopes == null || reg.GrantedScopes.Count == 0 ? "nothing" : string.Join(", ", reg.GrantedScopes),
                ManifestHash = reg?.ManifestHash,
                CredentialLabel = reg == null ? null : reg.TicketDigest == null ? "credential: none yet"
                    : reg.TicketDelivered == true ? "credential: collected" : "credential: not collected",
                SignerLabel = string.IsNullOrEmpty(reg?.ObservedImageDigest) ? null : "image digest: " + reg.ObservedImageDigest,
                ObservedImagePath = reg?.ObservedImagePath,
                LaunchTargetLabel = m.Launch ?? "(none)", LaunchFallbackTarget = m.LaunchFallback,
                LaunchFallbackTargetLabel = m.LaunchFallback ?? "(none)",
                LaunchNote = LaunchRefusal(m.Launch, schemes), LaunchFallbackNote = LaunchRefusal(m.LaunchFallback, schemes),
                PlacementsLabel = Joined(expand.Select(a => a.ResolvedPlacement(m)), "(nowhere)"),
                VerbPathsLabel = Joined(m.Verbs.Select(v => v.Path), "(none)"),
                SourcesLabel = Joined(expand.Select(a => a.Source), null),
                CanApprove = reg != null && m.Exclusion == null,
                CannotApproveReason = reg == null ? "Nothing to approve." : excluded,
                RevokeVerb = string.Equals(reg?.Status, "pending", StringComparison.OrdinalIgnoreCase) ? "Dismiss" : "Revoke",
                CanRevoke = reg != null && m.Exclusion == null,
                CanBan = reg != null && m.Exclusion != "banned" && lists.Refusal == null,
                CannotBanReason = reg == null ? "it has no registration." : m.Exclusion == "banned" ? "it is banned already."
                    : lists.Refusal != null ? lists.Refusal + "." : null,
                BanTip = "Bans every version of " + m.Id + " from " + (reg?.Publisher ?? m.Publisher ?? "its publisher")
                    + ": it is not loaded and cannot register again until it is unbanned."
            };
            // Collects every scope the charm is tied to, from the definition and from each
            // registration list, in first-seen order without duplicates. For example, Scopes [a,
            // b] and granted [b, c] give [a, b, c]. Duplicates are matched case-sensitively.
            var scopes = new List<string>();
            foreach (var list in new[] { m.Scopes, reg?.GrantedScopes, reg?.LicensedScopes, reg?.Declined, reg?.Banned })
                foreach (var s in list ?? new List<string>())
                    if (!string.IsNullOrEmpty(s) && !scopes.Contains(s)) scopes.Add(s);
            // Approvability is worked out once for the charm and passed down, so no scope can be
            // grantable on a charm that cannot be approved.
            row.Scopes = scopes.Select(s => ScopeRowFor(m, s, row.CanApprove)).ToList();
            // Declared settings are only turned into editable entries when the caller's
            // offersSettings check passes; otherwise the row carries a note instead of a schema.
            if (m.Settings != null && m.Settings.Count > 0)
            {
                if (offersSettings != null && offersSettings(m)) row.Settings = SchemaFor(charmsFolder, m);
                else row.SettingsNote = "declared, but not offered: the charm is not registered with this hub, or a licence it names has run out.";
            }
            return row;
        }

        /// <summary>
        /// Builds one scope's row: its flags from the registration lists, a descriptive line, any
        /// licence label, a single state, and whether it can be granted now.
        /// </summary>
        private static CharmScopeRow ScopeRowFor(CharmManifest m, string scope, bool approvable)
        {
            var reg = m.Registration;
            Capability cap;
            // An unknown scope leaves cap null; later uses of cap are guarded by a null check or
            // by known through && short-circuiting.
            bool known = Capabilities.TryGet(scope, out cap);
            bool requested = m.Scopes != null && m.Scopes.Contains(scope);
            var row = new CharmScopeRow
            {
                Scope = scope, Known = known, Requested = requested,
                Granted = reg?.GrantedScopes != null && reg.GrantedScopes.Contains(scope),
                Declined = reg?.Declined != null && reg.Declined.Contains(scope),
                Banned = reg?.Banned != null && reg.Banned.Contains(scope),
                ReleasedLabel = cap != null && cap.Maturity == "lab" ? "lab" : null,
                EnforcementLabel = cap != null && cap.EnforcedByProjection ? "held by the session's projection"
                    : PromptPolicy.IsOutwardActing(scope) ? "may be asked about at runtime" : null
            };
            string rationale = ScopeRationales.For(m, scope);
            // A known scope reads as "Name (scope): lets it ..."; a quoted rationale from the
            // definition is appended when ScopeRationales has one.
            row.Line = (known ? cap.Name + " (" + scope + "): lets it " + cap.Agreeing : scope + ": not a scope this hub knows")
                + (rationale == null ? "" : " - \"" + rationale + "\"");
            // Licensed means the gate admits the scope at this moment without it being in the
            // granted list, so a licence that is in force shows as licensed and an expired one
            // does not.
            bool licensed = reg != null && ScopeGate.IsGrantedOrLicensed(reg, scope, DateTime.UtcNow) && !row.Granted;
            string until;
            // The licence label only appears for scopes in LicensedScopes. With a recorded expiry
            // it says "licensed until" or "licence ran out" according to the check above; with
            // none it says the licence is not in force.
            if (reg?.LicensedScopes != null && reg.LicensedScopes.Contains(scope))
                row.LicenseLabel = reg.LicenseExpiresUtc != null && reg.LicenseExpiresUtc.TryGetValue(scope, out until)
                    ? (licensed ? "licensed until " : "licence ran out ") + until : "licensed, with no expiry recorded: not in force";
            // State precedence: banned, declined, granted, licensed, reserved, asked, then not
            // asked. For example, a scope that is both granted and banned shows "banned".
            row.State = row.Banned ? "banned" : row.Declined ? "declined" : row.Granted ? "granted" : licensed ? "licensed"
                : cap != null && cap.Reserved ? "reserved" : requested ? "asked" : "not asked";
            // Granting needs an approvable charm, a scope the definition requests, one this hub
            // knows, not reserved and not banned.
            row.CanGrant = approvable && requested && known && !cap.Reserved && !row.Banned;
            // The reason follows the same order as the checks. It is null when only approvability
            // fails, because the row's CannotApproveReason already explains that.
            row.CannotGrantReason = row.CanGrant ? null : !requested ? "not asked for by this definition"
                : !known ? "unknown to this hub" : cap.Reserved ? "not available yet: " + cap.ReservedReason
                : row.Banned ? "banned for this charm" : null;
            return row;
        }

        private static string Joined(IEnumerable<string> values, string none)
        {
            // Blank values are dropped and duplicates merged case-insensitively; if nothing is
            // left, the caller's "none" text is returned, which may be null.
            var list = values.Where(v => !string.IsNullOrWhiteSpace(v)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            return list.Count == 0 ? none : string.Join(", ", list);
        }

        // Why a launch target is not launched, or null: a file path launches, a URL only with
        // http, https or a scheme on the launch allow-list (charmLaunchAllowedSchemes).
        internal static string LaunchRefusal(string target, string[] allowedSchemes)
        {
            // An empty target has nothing to refuse, and neither does a target with no colon.
            if (string.IsNullOrWhiteSpace(target)) return null;
            int colon = target.IndexOf(':');
            // A colon at index 0 or 1 is not a scheme. Index 1 covers drive paths such as C:\x,
            // and rooted paths are also let through as files.
            if (colon <= 1 || Path.IsPathRooted(target)) return null;
            // For a target foo:bar the scheme is "foo", and it is refused unless the allow-list
            // holds "foo" or "foo:", compared case-insensitively.
            string scheme = target.Substring(0, colon).Trim();
            if (scheme.Equals("http", StringComparison.OrdinalIgnoreCase) || scheme.Equals("https", StringComparison.OrdinalIgnoreCase)
                || (allowedSchemes ?? new string[0]).Any(s => string.Equals((s ?? "").TrimEnd(':'), scheme, StringComparison.OrdinalIgnoreCase)))
                return null;
            return "'" + scheme + ":' targets are not launched: the scheme is not on the launch allow-list.";
        }

        // Takes back a request never approved: its record and the definition it wrote go; it may register again.
        public static CharmActionResult Dismiss(string charmsFolder, string id)
        {
            // Migration runs before the record is read, so the status check sees the record where
            // the registry now keeps it.
            CharmRegistry.EnsureMigrated(charmsFolder);
            CharmRecord record;
            if (CharmRegistry.ReadRecordToReport(charmsFolder, id, out record) != CharmRecordRead.Record)
                return CharmActionResult.Refused("'" + id + "' has no readable registration.");
            // Only a pending request can be dismissed; an active or other status has to go through
            // revoke instead.
            if (!string.Equals(record.Registration.Status, "pending", StringComparison.OrdinalIgnoreCase))
                return CharmActionResult.Refused("'" + id + "' is " + record.Registration.Status + ", not a request to dismiss; revoke it instead.");
            // While the registration may still be held inside the charm file, deleting that file
            // would lose it, so the dismissal is refused.
            if (CharmRegistry.MoveMayHoldTheFile(charmsFolder, id))
                return CharmActionResult.Refused("'" + id + "' cannot be dismissed until its registration has been moved out of its charm file.");
            // The charm file is deleted before the record. File.Delete does not fail when a file
            // is already gone.
            File.Delete(Path.Combine(charmsFolder, CharmRegistry.FileNameFor(id)));
            File.Delete(CharmRecords.RecordPath(charmsFolder, id));
            return CharmActionResult.Done("'" + id + "' dismissed.");
        }

        // Null while both lists read; else why neither can be trusted.
        public static string ListsNote(string charmsFolder)
        {
            // A null or empty folder yields no note rather than reading lists from nowhere.
            var refusal = string.IsNullOrEmpty(charmsFolder) ? null : CharmRegistry.ReadLists(charmsFolder).Refusal;
            return refusal == null ? null : "Charms that name a publisher are not loaded: " + refusal + ". Repair or remove the file in "
                + CharmRecords.FolderFor(charmsFolder) + ".";
        }

        public static IReadOnlyList<CharmListRow> ListRows(string charmsFolder)
        {
            var rows = new List<CharmListRow>();
            if (string.IsNullOrEmpty(charmsFolder)) return rows;
            var lists = CharmRegistry.ReadLists(charmsFolder);
            // Banned entries are listed before revoked ones; each carries the verb that reverses
            // its list.
            foreach (var e in lists.Banned)
                rows.Add(ListRow("Banned", e, "Unban", "Lets every version of " + e.Id + " register again; it still needs approving."));
            foreach (var e in lists.Revoked)
                rows.Add(ListRow("Revoked", e, "Restore", "Takes " + e.Id + " off the revoked list; it still needs approving."));
            return rows;
        }

        private static CharmListRow ListRow(string list, CharmListEntry e, string verb, string tip)
        {
            // For example, a banned entry with no publisher and a manifest hash reads "Banned: x
            // from (no publisher), this version"; the time and reason are appended only when
            // present.
            return new CharmListRow
            {
                List = list, Publisher = e.Publisher, Id = e.Id, Verb = verb, VerbTip = tip,
                Line = list + ": " + e.Id + " from " + (string.IsNullOrEmpty(e.Publisher) ? "(no publisher)" : e.Publisher)
                    + (string.IsNullOrEmpty(e.ManifestHash) ? "" : ", this version") + (string.IsNullOrEmpty(e.AtUtc) ? "" : ", " + e.AtUtc)
                    + (string.IsNullOrEmpty(e.Reason) ? "" : " (" + e.Reason + ")")
            };
        }

        public static CharmActionResult SetRuntimePrompts(HubSettings settings, bool on)
        {
            if (settings == null) return CharmActionResult.Refused("No settings to change.");
            // Setting the value it already has writes nothing and reports the current state as
            // done.
            if (settings.RuntimePromptsEnabled == on) return CharmActionResult.Done("Runtime prompts are " + (on ? "on." : "off."));
            // The change goes through settings.Mutate; a false return is reported as a refusal
            // saying the settings file could not be written.
            return settings.Mutate(null, s => s.RuntimePromptsEnabled = on)
                ? CharmActionResult.Done("Runtime prompts " + (on ? "on." : "off: such calls are refused without asking."))
                : CharmActionResult.Refused("Runtime prompts " + (on ? "on" : "off") + " for now, but the settings file could not be written.");
        }

        private static CharmActionResult Demo(string tier, bool promptsEnabled, GrantPromptAsker asker)
        {
            const string scope = "proxy:lan", hub = "demo";
            // A fresh ticket is minted, and only its digest goes into the registration, as the
            // gate looks charms up by digest.
            string ticket = CharmTicket.Mint();
            // The throwaway charm is an active proc registration with proxy:lan requested and
            // nothing granted, so the gate ought to refuse it.
            var charm = new CharmManifest
            {
                Id = "demo." + tier, Label = "Demo charm (" + tier + ")", Kind = CharmKinds.Proc, Scopes = new List<string> { scope },
                ScopeReasons = new Dictionary<string, string> { { scope, "This is a demo: nothing is granted." } },
                Registration = new CharmRegistration { Status = "active", HubId = hub, Tier = tier, TicketDigest = CharmTicket.Digest(ticket), GrantedScopes = new List<string>() }
            };
            // The lookup knows only this charm, so the check cannot reach any real registration.
            Func<string, CharmManifest> byDigest = d => d == charm.Registration.TicketDigest ? charm : null;
            var refusal = ScopeGate.Decide("/api/proxy", "GET", ticket, null, true, hub, byDigest, DateTime.UtcNow, new RuntimeAllowances());
            // If the gate lets the ungranted charm through, the demo reports that as a refusal
            // instead of going on to prompt.
            if (refusal.Allow) return CharmActionResult.Refused("The check let an ungranted charm through.");
            // The prompt policy decides by tier whether this refusal would be asked about; when it
            // would not, the demo ends quietly with the gate's error code.
            if (!PromptPolicy.WouldAsk(charm.ResolvedKind, tier, scope, charm.Id, null))
                return CharmActionResult.Done("A " + tier + " charm is not asked about: refused quietly (" + refusal.ErrorCode + ").");
            if (!promptsEnabled)
                return CharmActionResult.Done("Runtime prompts are off: refused without asking (" + refusal.ErrorCode + ").");
            var request = new GrantPromptRequest
            {
                CharmId = charm.Id, CharmLabel = charm.Label, Tier = tier, Capability = scope, CapabilityName = "Network devices",
                Agreeing = "make requests to devices on your network", Rationale = ScopeRationales.For(charm, scope),
                Nonce = GrantPrompt.NewNonce(), TimeoutMs = RestServer.GrantPromptTimeoutMs
            };
            GrantPromptOutcome outcome;
            // An injected asker replaces the real desktop prompt; any exception from either is
            // treated as nobody having been asked.
            try { outcome = asker != null ? asker(request) : GrantPrompt.Ask(request); }
            catch (Exception) { outcome = GrantPromptOutcome.NotAsked; }
            // The answer is only reported; nothing from it is recorded.
            return outcome == GrantPromptOutcome.NotAsked
                ? CharmActionResult.Refused("Nobody could be asked: no paired ZalreRio Shell showed the prompt.")
                : CharmActionResult.Done("Asked; the answer was " + (outcome == GrantPromptOutcome.Trusted ? "Trust" : "Not now") + ", and it is thrown away.");
        }

        /// <summary>
        /// Charm stores live in a "store" subfolder of the charms folder.
        /// </summary>
        private static string StoreFolder(string charmsFolder) => Path.Combine(charmsFolder, "store");

        // The charm's settings with what its store holds, else the declared default.
        private static List<SchemaEntry> SchemaFor(string charmsFolder, CharmManifest m)
        {
            // A store that cannot be read, or that holds invalid JSON, leaves stored null, so
            // every setting falls back to its declared default.
            JsonNode stored = null;
            string document;
            try
            {
                if (new CharmStore(StoreFolder(charmsFolder)).TryRead(m.Id, out document))
                    stored = (JsonNode.Parse(document) as JsonObject)?["settings"];
            }
            catch (Exception ex) when (ex is IOException || ex is JsonException || ex is UnauthorizedAccessException) { }
            var entries = new List<SchemaEntry>();
            foreach (var s in m.Settings.Where(s => s != null && !string.IsNullOrEmpty(s.Key)))
            {
                // The stored value is turned back into JSON and put through the same Accepted
                // check as the default. If the stored value is rejected or absent, the default is
                // used; if that is rejected too, Current is null.
                object current = Accepted(s, (stored as JsonObject)?[s.Key]?.ToJsonString()) ?? Accepted(s, s.Default);
                entries.Add(new SchemaEntry
                {
                    Key = "charm." + m.Id + "." + s.Key, Type = s.Type, Description = s.Description, Options = s.Options,
                    Min = s.Min, Max = s.Max, Step = s.Step, Current = current
                });
            }
            return entries;
        }

        private static object Accepted(CharmSetting setting, string json)
        {
            // Returns the value typed by CharmSettingRules, or null when the JSON is empty, will
            // not parse, or breaks the setting's rules.
            if (string.IsNullOrEmpty(json)) return null;
            try
            {
                using (var doc = JsonDocument.Parse(json))
                {
                    object typed;
                    return CharmSettingRules.TryAccept(setting, doc.RootElement, out typed) ? typed : null;
                }
            }
            catch (JsonException) { return null; }
        }

        public static NumberEditor NumberEditorFor(SchemaEntry entry)
        {
            // An int setting is unbounded up to int.MaxValue either way; other numbers use
            // CharmSettingRules.MaxBoundMagnitude when no Min or Max is given.
            bool whole = entry.Type == "int";
            double limit = whole ? int.MaxValue : CharmSettingRules.MaxBoundMagnitude;
            decimal min = (decimal)(entry.Min ?? -limit), max = (decimal)(entry.Max ?? limit);
            decimal step = (decimal)(entry.Step ?? 1);
            // Decimal places come from the step's decimal scale, read from byte 2 of the flags
            // word, and are clamped to 2..10. A step of 0.001 gives 3, while 0.05 or 1 give 2. Int
            // settings always show 0.
            int places = whole ? 0 : Math.Max(2, Math.Min(10, (int)BitConverter.GetBytes(decimal.GetBits(step)[3])[2]));
            // With no current value, 0 is clamped into range: with Min 5 and Max 10 the editor
            // starts at 5.
            decimal value = entry.Current == null ? Math.Max(min, Math.Min(max, 0m)) : Convert.ToDecimal(entry.Current, CultureInfo.InvariantCulture);
            return new NumberEditor
            {
                Minimum = min, Maximum = max, Increment = step > 0 ? step : 1, DecimalPlaces = places,
                Value = Math.Max(min, Math.Min(max, value))
            };
        }

        // The editors' values that differ from what is stored, as the settings' own types.
        public static IDictionary<string, object> ChangedSettings(IEnumerable<KeyValuePair<SchemaEntry, object>> values)
        {
            var changed = new Dictionary<string, object>(StringComparer.Ordinal);
            foreach (var pair in values)
            {
                // Editors hand back decimals; these are turned into int for "int" settings,
                // truncating toward zero, and into double for the rest, so they can be compared
                // with the stored values and serialized.
                object value = pair.Value is decimal number
                    ? (pair.Key.Type == "int" ? (object)decimal.ToInt32(number) : (double)number) : pair.Value;
                // A value is kept only if it is non-null and not equal to Current. Equals on boxed
                // values also compares their types, so an int never equals a stored double.
                if (value != null && !Equals(value, pair.Key.Current)) changed[pair.Key.Key] = value;
            }
            return changed;
        }

        // Writes the changed values into the settings member of the charm's store, each checked
        // against its declared type, bounds and options; a charm that does not offer settings is refused.
        public static CharmActionResult ApplySettings(string charmsFolder, string id, IDictionary<string, object> changed, Func<CharmManifest, bool> offersSettings)
        {
            // The manifest is looked up afresh and checked against offersSettings again, so a
            // charm that stopped offering settings after its editors were built is refused here.
            var manifest = CharmRegistry.TryGet(charmsFolder, id);
            if (manifest == null || offersSettings == null || !offersSettings(manifest))
                return CharmActionResult.Refused("'" + id + "' does not offer settings on this hub: it is not registered here, or a licence it names has run out.");
            if (changed == null || changed.Count == 0) return CharmActionResult.Done("'" + id + "': nothing changed.");
            var accepted = new Dictionary<string, string>();
            string prefix = "charm." + id + ".";
            foreach (var pair in changed)
            {
                // Keys may arrive with or without the charm.<id>. prefix, which is matched
                // case-insensitively; the remaining key is then matched to a declared setting
                // case-sensitively.
                string key = pair.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? pair.Key.Substring(prefix.Length) : pair.Key;
                var setting = manifest.Settings.FirstOrDefault(s => s != null && s.Key == key);
                string json = JsonSerializer.Serialize(pair.Value);
                // Every value is checked before anything is written, so one rejected value means
                // nothing is saved.
                if (setting == null || Accepted(setting, json) == null)
                    return CharmActionResult.Refused("'" + id + "': " + key + " does not take " + json + "; nothing was saved.");
                accepted[key] = json;
            }
            var result = new CharmStore(StoreFolder(charmsFolder)).Update(id, existing =>
            {
                // An empty store starts from a new object; otherwise the existing document is kept
                // and only its settings member changes.
                var root = (string.IsNullOrEmpty(existing) ? null : JsonNode.Parse(existing) as JsonObject) ?? new JsonObject();
                var settings = root["settings"] as JsonObject ?? new JsonObject();
                foreach (var pair in accepted) settings[pair.Key] = JsonNode.Parse(pair.Value);
                // An existing settings object already has root as its parent; only a newly created
                // one needs attaching.
                if (settings.Parent == null) root["settings"] = settings;
                return root.ToJsonString();
            });
            // Any store result other than Ok is reported with its name, and the store is left as
            // the update step decided.
            return result == StoreWriteResult.Ok
                ? CharmActionResult.Done("'" + id + "': " + string.Join(", ", accepted.Keys) + " saved.")
                : CharmActionResult.Refused("'" + id + "': settings not saved (" + result + ").");
        }
    }
}
