using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalreRio.Core
{
    /// <summary>
    /// One fault from FirstFault. Code is Missing, Invalid or Unknown, and Scope names the scope or
    /// reason key at fault.
    /// </summary>
    public sealed class ScopeRationaleFault
    {
        public string Code { get; set; }
        public string Scope { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// Lookup and validation of the one-sentence reasons a manifest gives for each scope it
    /// requests, held in <see cref="CharmManifest.ScopeReasons"/>.
    /// </summary>
    public static class ScopeRationales
    {
        /// <summary>The longest scope rationale the hub will carry, in characters.</summary>
        public const int MaxLength = 200;

        public const string Missing = "SCOPE_RATIONALE_MISSING";
        public const string Invalid = "SCOPE_RATIONALE_INVALID";
        public const string Unknown = "SCOPE_RATIONALE_UNKNOWN";

        /// <summary>The <c>schemaVersion</c> at which a scope's reason became mandatory.</summary>
        public const int RequiredFromSchemaVersion = 2;

        /// <summary>
        /// Whether a sentence stands to be shown as a reason: at least one character that is not
        /// white space, at most <see cref="MaxLength"/> characters once trimmed, and none that would
        /// break the one row it is shown on — a control character, or Unicode's own line and
        /// paragraph separators.
        /// </summary>
        public static bool IsWellFormed(string sentence)
        {
            // Null, empty and all-white-space text all fail here.
            if (string.IsNullOrWhiteSpace(sentence))
            {
                return false;
            }

            // Length is judged after trimming, so a 195-character sentence wrapped in ten spaces
            // passes.
            var text = sentence.Trim();
            if (text.Length > MaxLength)
            {
                return false;
            }

            foreach (var ch in text)
            {
                // This rejects tab, carriage return and line feed along with the other control
                // characters.
                if (char.IsControl(ch))
                {
                    return false;
                }

                // Unicode's line and paragraph separators are not control characters, so
                // char.IsControl lets them through and they need their own test.
                if (ch == '\u2028' || ch == '\u2029')
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The reason a manifest gives for wanting <paramref name="scope"/>, trimmed of the white
        /// space its author left around it, or null if it gives none — also for a scope it does
        /// not hold, a blank name, and a blank sentence, so a caller needs exactly one test for
        /// "nothing to show".
        /// </summary>
        public static string For(CharmManifest charm, string scope)
        {
            // TryGetValue throws on a null key, so a null scope must stop here. An empty scope
            // also gets null.
            if (charm == null || charm.ScopeReasons == null || string.IsNullOrEmpty(scope))
            {
                return null;
            }

            if (!charm.ScopeReasons.TryGetValue(scope, out var sentence))
            {
                return null;
            }

            return string.IsNullOrWhiteSpace(sentence) ? null : sentence.Trim();
        }

        /// <summary>Whether two scopes are the same once surrounding white space is ignored,
        /// compared ordinally.</summary>
        public static bool Same(string a, string b)
        {
            // Null counts as the empty string, so Same(null, "  ") is true.
            return string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.Ordinal);
        }

        /// <summary>
        /// The first fault in a manifest's scope rationales, or null when every requested scope has
        /// one and every rationale is about one the charm asks for.
        ///
        /// <para><see cref="Missing"/> turns on at <see cref="RequiredFromSchemaVersion"/> and never
        /// before.</para>
        ///
        /// <para>The name match is ordinal. The rationales are walked in sorted key order so the
        /// fault is the same one in every run.</para>
        /// </summary>
        public static ScopeRationaleFault FirstFault(CharmManifest charm)
        {
            if (charm == null)
            {
                return null;
            }

            // Ordinal and untrimmed, so "net" and " net" are different scopes here, even though
            // Same treats them as one.
            var requested = new HashSet<string>(StringComparer.Ordinal);
            // An absent schemaVersion counts as 1, so only a manifest that writes 2 or more can
            // get a Missing fault.
            var required = (charm.SchemaVersion ?? 1) >= RequiredFromSchemaVersion;

            if (charm.Scopes != null)
            {
                foreach (var scope in charm.Scopes)
                {
                    // Empty scope names are skipped and never added to requested, so a reason
                    // keyed by the empty string is reported as Unknown.
                    if (string.IsNullOrEmpty(scope))
                    {
                        continue;
                    }

                    // The scope is added before its reason is examined. A scope whose blank reason
                    // is skipped below version 2 still keeps that key out of the Unknown pass.
                    requested.Add(scope);

                    string sentence = null;
                    if (charm.ScopeReasons != null)
                    {
                        charm.ScopeReasons.TryGetValue(scope, out sentence);
                    }

                    if (string.IsNullOrWhiteSpace(sentence))
                    {
                        if (!required)
                        {
                            continue;
                        }

                        return new ScopeRationaleFault
                        {
                            Code = Missing,
                            Scope = scope,
                            Message = "Scope '" + scope + "' has no reason. A manifest declaring schemaVersion "
                                      + RequiredFromSchemaVersion + " or higher needs one sentence in 'scopeReasons' for every scope in 'scopes' saying why you want it — the person approving you reads it verbatim beside the capability's name",
                        };
                    }

                    // This check runs at every schema version, so a non-blank but malformed reason
                    // is Invalid even in a version 1 manifest.
                    if (!IsWellFormed(sentence))
                    {
                        return new ScopeRationaleFault
                        {
                            Code = Invalid,
                            Scope = scope,
                            Message = "The reason for scope '" + scope + "' must be a single line of at most "
                                      + MaxLength + " characters — it is shown on one row beside the capability's name",
                        };
                    }
                }
            }

            // This pass runs only after every requested scope has been checked, so a Missing or
            // Invalid fault always wins over an Unknown one.
            if (charm.ScopeReasons != null)
            {
                // A dictionary's enumeration order is not guaranteed, so the keys are sorted
                // ordinally. The fault reported is the first unknown key in that order.
                var names = charm.ScopeReasons.Keys.ToList();
                names.Sort(StringComparer.Ordinal);

                foreach (var name in names)
                {
                    if (name != null && requested.Contains(name))
                    {
                        continue;
                    }

                    return new ScopeRationaleFault
                    {
                        Code = Unknown,
                        Scope = name,
                        Message = "'scopeReasons' explains scope '" + (name ?? "(null)")
                                  + "', which this manifest does not ask for. Nobody would ever read it: add the scope to 'scopes', or drop the reason",
                    };
                }
            }

            return null;
        }

        /// <summary>
        /// Trims each reason of the white space its author left around it, in place. Keys are
        /// written as authored; only their bodies are normalised. No-op when there is nothing to
        /// normalise.
        /// </summary>
        public static void Normalize(CharmManifest charm)
        {
            if (charm == null || charm.ScopeReasons == null)
            {
                return;
            }

            // The loop writes into the dictionary it walks, so it walks a copy of the keys rather
            // than the live key collection.
            foreach (var name in new List<string>(charm.ScopeReasons.Keys))
            {
                var sentence = charm.ScopeReasons[name];
                // A null reason stays null, and a reason of only white space becomes the empty
                // string.
                if (sentence != null)
                {
                    charm.ScopeReasons[name] = sentence.Trim();
                }
            }
        }
    }

    /// <summary>
    /// One item of a charm's expansion.
    /// </summary>
    public class CharmAction
    {
        public string Icon { get; set; }
        public string Label { get; set; }
        public string Action { get; set; }
        public string Display { get; set; }
        public string Msg { get; set; }

        /// <summary>
        /// Where this item is listed, one of <see cref="Placements"/>. Empty means the owner's
        /// display picks it; see <see cref="ResolvedPlacement"/>.
        /// </summary>
        public string Placement { get; set; }
        public string Source { get; set; }
        public string Say { get; set; }

        /// <summary>
        /// The body exactly as the manifest carried it, kept as raw JSON text.
        /// </summary>
        [JsonConverter(typeof(RawJsonTextConverter))]
        public string Body { get; set; }

        public string Confirm { get; set; }

        /// <summary>
        /// Where this item is listed. With no placement written, the owning charm's
        /// <c>display</c> picks it through <see cref="Placements.FromLegacyDisplay"/>.
        /// </summary>
        public string ResolvedPlacement(CharmManifest owner)
        {
            // A placement of only white space counts as unset.
            if (string.IsNullOrWhiteSpace(Placement))
            {
                return Placements.FromLegacyDisplay(owner?.Display);
            }

            // The placement is returned as written, not lower-cased and not checked with IsKnown;
            // the placement helpers compare case-insensitively.
            return Placement;
        }
    }

    /// <summary>
    /// Where a charm's expansion item may be listed.
    /// </summary>
    public static class Placements
    {
        public const string Rail = "rail";

        public const string RailMenu = "rail-menu";

        public const string Menu = "menu";

        public const string Node = "node";

        public const string Tab = "tab";

        public const string Window = "window";

        public const string Overlay = "overlay";

        public const string Hotkey = "hotkey";

        public const string Status = "status";

        /// <summary>Every known placement.</summary>
        public static readonly string[] All =
        {
            Rail, RailMenu, Menu, Node, Tab, Window, Overlay, Hotkey, Status,
        };

        /// <summary>
        /// The placements the hub can actually build an expansion item for in this release.
        /// </summary>
        public static readonly string[] BuiltInThisRelease =
        {
            Rail, RailMenu, Menu, Overlay,
        };

        /// <summary>
        /// The match ignores case, and null is never known.
        /// </summary>
        public static bool IsKnown(string p)
        {
            return Array.FindIndex(All, x => string.Equals(x, p, StringComparison.OrdinalIgnoreCase)) >= 0;
        }

        /// <summary>Whether a placement's item opens something, and so is welcome to carry a source.</summary>
        public static bool TakesSource(string p)
        {
            return string.Equals(p, Tab, StringComparison.OrdinalIgnoreCase)
                || string.Equals(p, Window, StringComparison.OrdinalIgnoreCase)
                || string.Equals(p, Overlay, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The placement an <c>Expand</c> member with no <c>placement</c> written is taken to mean,
        /// judged by the charm's display.
        /// </summary>
        public static string FromLegacyDisplay(string charmDisplay)
        {
            // Only "action-menu", in any case, maps to RailMenu. Any other display, null included,
            // gives Rail.
            return string.Equals(charmDisplay, "action-menu", StringComparison.OrdinalIgnoreCase)
                ? RailMenu
                : Rail;
        }

        /// <summary>
        /// Every distinct placement a charm's expansion has an item for, in first-occurrence order
        /// and resolved through <see cref="CharmAction.ResolvedPlacement"/>, starting with the
        /// display's own default.
        /// </summary>
        public static List<string> ForCharm(CharmManifest charm)
        {
            // A null charm gets an empty list, never null.
            var result = new List<string>();
            if (charm == null)
            {
                return result;
            }

            // The comparison is case-insensitive, so "Menu" after "menu" is dropped and the first
            // spelling is the one returned.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // The display's default always comes first, even when no member is listed there.
            // Example: display "action-menu" with members placed "tab", "rail" and one with none
            // gives ["rail-menu", "tab", "rail"].
            var fallback = FromLegacyDisplay(charm.Display);
            if (seen.Add(fallback))
            {
                result.Add(fallback);
            }

            if (charm.Expand != null)
            {
                foreach (var m in charm.Expand)
                {
                    if (m == null)
                    {
                        continue;
                    }

                    // A member with no placement resolves to the fallback, which is already in the
                    // set.
                    var placement = m.ResolvedPlacement(charm);
                    if (!string.IsNullOrWhiteSpace(placement) && seen.Add(placement))
                    {
                        result.Add(placement);
                    }
                }
            }

            return result;
        }
    }

    /// <summary>
    /// The family of thing a charm delivers.
    /// </summary>
    public static class CharmKinds
    {
        public const string Page = "page";
        public const string Proc = "proc";
        public const string Endpoint = "endpoint";

        public static bool IsKnown(string kind)
        {
            // Unlike placements, this match is case-sensitive, so "Page" is not a known kind.
            // ResolvedKind does not check the kind it returns.
            return kind == Page || kind == Proc || kind == Endpoint;
        }
    }

    public class CharmRegistration
    {
        public int SchemaVersion { get; set; }

        public string CharmId { get; set; }

        public string Status { get; set; }

        public string RegisteredAt { get; set; }

        public string HubId { get; set; }

        public string ObservedImagePath { get; set; }

        public string ObservedImageDigest { get; set; }

        public string ManifestHash { get; set; }

        public string Stamp { get; set; }

        public bool? Shipped { get; set; }

        public string Publisher { get; set; }

        public List<string> GrantedScopes { get; set; }

        public List<string> LicensedScopes { get; set; }

        /// <summary>Per licensed scope, the instant (UTC) at which it stops holding.</summary>
        public Dictionary<string, string> LicenseExpiresUtc { get; set; }

        /// <summary>Capabilities the person refused.</summary>
        public List<string> Declined { get; set; }

        /// <summary>Capabilities that must never again be obtained for this manifest.</summary>
        public List<string> Banned { get; set; }

        public string TicketDigest { get; set; }

        public bool? TicketDelivered { get; set; }

        public string Tier { get; set; }

        public string LastLaunchUtc { get; set; }
        public int LaunchCount { get; set; }
    }

    public class CharmManifest
    {
        /// <summary>
        /// Which surfaces this expansion's actions belong to, keyed by surface, with true to include
        /// and false to exclude.
        /// </summary>
        public Dictionary<string, bool> PresentationDefaults { get; set; }
        public string Id { get; set; }
        public string Icon { get; set; }
        public string Label { get; set; }
        public string Action { get; set; }
        public string Display { get; set; }
        public string Msg { get; set; }
        public string Context { get; set; }
        public List<CharmAction> Expand { get; set; }

        /// <summary>The manifest contract this file was written against.</summary>
        public int? SchemaVersion { get; set; }

        /// <summary>The family of thing this charm delivers — see <see cref="CharmKinds"/>. Absent means
        /// <see cref="CharmKinds.Page"/>.</summary>
        public string Kind { get; set; }

        /// <summary>Who publishes this manifest.</summary>
        public string Publisher { get; set; }

        /// <summary>The charm's own version, exactly as its manifest writes it.</summary>
        public string Version { get; set; }

        /// <summary>Every scope the manifest asks for. The reason for each lives in
        /// <see cref="ScopeReasons"/>.</summary>
        public List<string> Scopes { get; set; }

        /// <summary>
        /// The reason the manifest gives for wanting each requested scope — one sentence per scope
        /// it names in <see cref="Scopes"/>, keyed by the scope name and matched ordinally; see
        /// <see cref="ScopeRationales"/>.
        /// </summary>
        public Dictionary<string, string> ScopeReasons { get; set; }

        public List<string> Grants { get; set; }

        public string Endpoint { get; set; }

        public string Launch { get; set; }

        public string LaunchFallback { get; set; }

        public CharmRegistration Registration { get; set; }

        /// <summary>Runtime only; never serialized.</summary>
        [JsonIgnore]
        public string DefinitionHash { get; set; }

        /// <summary>Runtime only; never serialized.</summary>
        [JsonIgnore]
        public string Exclusion { get; set; }

        /// <summary>The charm's own settings — what a person may be offered to alter.</summary>
        public List<CharmSetting> Settings { get; set; }

        /// <summary>The charm's kind, or <see cref="CharmKinds.Page"/> when none is written.</summary>
        public string ResolvedKind => !string.IsNullOrWhiteSpace(Kind) ? Kind : CharmKinds.Page;

        /// <summary>
        /// Every verb-backed member of the expansion, in order. <c>Verbs[i].Path</c> is the member's
        /// action after the <c>"post "</c> prefix.
        /// </summary>
        [JsonIgnore]
        public IReadOnlyList<CharmVerb> Verbs
        {
            // The list is built afresh from Expand on every read and ignored by JSON because it is
            // derived. Edits to the returned verbs do not reach Expand.
            get
            {
                var verbs = new List<CharmVerb>();
                if (Expand == null)
                {
                    return verbs;
                }

                foreach (var member in Expand)
                {
                    if (member == null || member.Action == null)
                    {
                        continue;
                    }

                    // The prefix match is ordinal and needs exactly "post" and one space. "Post x"
                    // is not a verb, and "post  x" gives the path " x". The path is not trimmed,
                    // and "post " alone gives an empty one.
                    if (!member.Action.StartsWith(CharmVerb.Prefix, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    verbs.Add(new CharmVerb
                    {
                        Path = member.Action.Substring(CharmVerb.Prefix.Length),
                        Body = member.Body,
                        Say = member.Say,
                        Confirm = member.Confirm,
                        Label = member.Label,
                        Icon = member.Icon,
                    });
                }

                return verbs;
            }
        }
    }

    /// <summary>
    /// One <c>post</c> member of a charm's expansion, read from its <c>action</c> string.
    /// <see cref="Path"/> is the verb with the <see cref="Prefix"/> removed.
    /// </summary>
    public sealed class CharmVerb
    {
        /// <summary>
        /// The trailing space is part of the prefix, so its length of 5 is what Substring skips.
        /// </summary>
        public const string Prefix = "post ";

        public string Path { get; set; }
        public string Body { get; set; }
        public string Say { get; set; }
        public string Confirm { get; set; }
        public string Label { get; set; }
        public string Icon { get; set; }
    }

    /// <summary>
    /// A fault in one verb's say, body or confirm.
    /// </summary>
    public sealed class VerbFieldFault
    {
        public string Code { get; set; }
        public string Verb { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// Validation of a verb's body, say and confirm. Body must be a JSON object; say and confirm
    /// follow the scope-rationale sentence rule.
    /// </summary>
    public static class VerbFields
    {
        /// <summary>A verb's say and confirm share the scope rationale's ceiling.</summary>
        public const int MaxLength = ScopeRationales.MaxLength;

        public const string SayInvalid = "VERB_SAY_INVALID";
        public const string BodyInvalid = "VERB_BODY_INVALID";
        public const string ConfirmInvalid = "VERB_CONFIRM_INVALID";

        /// <summary>
        /// Every expansion member is checked, not only the post ones. A non-verb member is named by
        /// its whole action, which may be null.
        /// </summary>
        public static VerbFieldFault FirstFault(CharmManifest charm)
        {
            if (charm == null || charm.Expand == null)
            {
                return null;
            }

            foreach (var member in charm.Expand)
            {
                if (member == null)
                {
                    continue;
                }

                // The prefix is stripped the same way as in Verbs, so the fault names the verb by
                // its Path.
                var fault = FaultFor(
                    member.Action != null && member.Action.StartsWith(CharmVerb.Prefix, StringComparison.Ordinal)
                        ? member.Action.Substring(CharmVerb.Prefix.Length)
                        : member.Action,
                    member.Say, member.Body, member.Confirm);

                if (fault != null)
                {
                    return fault;
                }
            }

            return null;
        }

        /// <summary>
        /// First malformed field of one verb, or null.
        /// </summary>
        public static VerbFieldFault FaultFor(CharmVerb verb)
        {
            return verb == null ? null : FaultFor(verb.Path, verb.Say, verb.Body, verb.Confirm);
        }

        /// <summary>
        /// The same body-shape, say and confirm rules as <c>FaultFor(CharmVerb)</c>, over loose
        /// fields.
        /// </summary>
        private static VerbFieldFault FaultFor(string name, string say, string body, string confirm)
        {
            // Null means the field is absent and passes, while an empty string is present and
            // fails. The fields are checked in the order say, body, confirm, and the first fault
            // wins.
            if (say != null && !ScopeRationales.IsWellFormed(say))
            {
                return new VerbFieldFault
                {
                    Code = SayInvalid,
                    Verb = name,
                    Message = "The 'say' for verb '" + name + "' must be a single line of at most "
                              + MaxLength + " characters.",
                };
            }

            // The body is raw JSON text, so [], 3 or a quoted "{}" all fail. Only text whose root
            // is an object passes.
            if (body != null && !IsJsonObject(body))
            {
                return new VerbFieldFault
                {
                    Code = BodyInvalid,
                    Verb = name,
                    Message = "The 'body' for verb '" + name + "' must be a JSON object, written in braces.",
                };
            }

            if (confirm != null && !ScopeRationales.IsWellFormed(confirm))
            {
                return new VerbFieldFault
                {
                    Code = ConfirmInvalid,
                    Verb = name,
                    Message = "The 'confirm' for verb '" + name + "' must be a single line of at most "
                              + MaxLength + " characters.",
                };
            }

            return null;
        }

        /// <summary>
        /// Parse throws JsonException on malformed text or content after the first value, and that
        /// is read as "not an object".
        /// </summary>
        private static bool IsJsonObject(string text)
        {
            try
            {
                using (var document = System.Text.Json.JsonDocument.Parse(text))
                {
                    return document.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object;
                }
            }
            catch (System.Text.Json.JsonException)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// One member of a charm's <c>settings</c> — a value the charm declares, which the person may be
    /// offered to alter.
    /// </summary>
    public sealed class CharmSetting
    {
        /// <summary>The name the value is stored under and the charm reads it back by: a lower-case
        /// letter and up to 39 more letters or digits.</summary>
        public string Key { get; set; }

        /// <summary>One of <see cref="CharmSettingRules.Types"/>.</summary>
        public string Type { get; set; }

        /// <summary>The only values an <c>options</c> setting may hold, written in the order the
        /// person should see them.</summary>
        public List<string> Options { get; set; }

        /// <summary>Bounds for <c>int</c> and <c>double</c>. Either may be absent.</summary>
        public double? Min { get; set; }
        public double? Max { get; set; }

        /// <summary>How far one step moves a number.</summary>
        public double? Step { get; set; }

        /// <summary>
        /// The value the publisher recommends, kept as the raw JSON text of one value of the
        /// setting's type — <c>true</c>, <c>7</c>, <c>0.5</c> or <c>"mytheme.css"</c>.
        /// </summary>
        [JsonConverter(typeof(RawJsonTextConverter))]
        public string Default { get; set; }

        /// <summary>One human sentence describing the setting.</summary>
        public string Description { get; set; }

        /// <summary>One of <see cref="CharmSettingRules.Tiers"/>; absent means basic.</summary>
        public string Tier { get; set; }
    }

    /// <summary>
    /// Key is null for ScopeMissing, which concerns the whole manifest.
    /// </summary>
    public sealed class CharmSettingFault
    {
        public string Code { get; set; }
        public string Key { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// Validation of a charm's <c>settings</c> and of the values offered for them.
    /// </summary>
    public static class CharmSettingRules
    {
        public const string KeyInvalid = "SETTING_KEY_INVALID";
        public const string TypeUnknown = "SETTING_TYPE_UNKNOWN";
        public const string DefaultInvalid = "SETTING_DEFAULT_INVALID";
        public const string RangeInvalid = "SETTING_RANGE_INVALID";

        /// <summary>The largest magnitude a bound may have.</summary>
        public const double MaxBoundMagnitude = 7.9e28;
        public const string TierUnknown = "SETTING_TIER_UNKNOWN";
        public const string ScopeMissing = "SETTINGS_SCOPE_MISSING";

        /// <summary>The scope a manifest must ask for to declare settings.</summary>
        public const string Scope = "settings";

        /// <summary>The key no setting may use.</summary>
        public const string ReservedKey = "settings";

        public const int MaxKeyLength = 40;

        /// <summary>
        /// Tiers in order.
        /// </summary>
        public static readonly IReadOnlyList<string> Tiers = new[] { "basic", "advanced", "dangerous" };

        /// <summary>
        /// The types a setting may have.
        /// </summary>
        public static readonly IReadOnlyList<string> Types = new[] { "bool", "int", "double", "string", "options" };

        /// <summary>The tier a member presents at; basic when it has none or one that is not
        /// known.</summary>
        public static SettingTier ResolvedTier(CharmSetting setting)
        {
            if (setting == null || setting.Tier == null)
            {
                return SettingTier.Basic;
            }

            // This match is case-sensitive. An unknown spelling falls back to Basic here, while
            // FirstFault reports it as TierUnknown.
            switch (setting.Tier)
            {
                case "advanced": return SettingTier.Advanced;
                case "dangerous": return SettingTier.Dangerous;
                default: return SettingTier.Basic;
            }
        }

        /// <summary>
        /// A manifest that declares settings but does not ask for the <c>settings</c> scope, or null
        /// when it asks for it or declares none.
        /// </summary>
        public static CharmSettingFault ScopeFault(CharmManifest charm)
        {
            // A manifest with an absent or empty settings list needs no scope.
            if (charm == null || charm.Settings == null || charm.Settings.Count == 0)
            {
                return null;
            }

            // The scope name must match exactly and ordinally. Whether the scope has a reason is
            // left to ScopeRationales.FirstFault.
            if (charm.Scopes != null && charm.Scopes.Contains(CharmSettingRules.Scope))
            {
                return null;
            }

            return Fault(
                ScopeMissing,
                null,
                "This manifest declares 'settings' but does not ask for the 'settings' scope, so its settings"
                    + " could never be granted or shown. Add 'settings' to 'scopes' (with its reason in"
                    + " 'scopeReasons'), or drop the settings");
        }

        /// <summary>The first fault in a manifest's settings, or null when the list is absent or every
        /// member is well-formed and its default is one its own member accepts.</summary>
        public static CharmSettingFault FirstFault(CharmManifest charm)
        {
            if (charm == null || charm.Settings == null)
            {
                return null;
            }

            // The set is ordinal, so "onPress" and "onpress" are two distinct keys.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var member in charm.Settings)
            {
                // A null member reads as a null key and fails the shape test, so every check past
                // this one has a non-null member.
                var key = member != null ? member.Key : null;
                if (!IsKeyShape(key))
                {
                    return Fault(
                        KeyInvalid,
                        key,
                        "Setting key '" + (key ?? "(none)") + "' must be one lower-case letter followed by"
                            + " up to " + (MaxKeyLength - 1) + " letters or digits, e.g. onPress");
                }

                // "settings" fits the key shape, so the reservation needs its own test.
                if (string.Equals(key, CharmSettingRules.Scope, StringComparison.Ordinal))
                {
                    return Fault(
                        KeyInvalid,
                        key,
                        "Setting key '" + CharmSettingRules.Scope + "' is reserved: it is the store member"
                            + " the values are kept under");
                }

                if (!seen.Add(key))
                {
                    return Fault(KeyInvalid, key, "Setting key '" + key + "' is declared twice");
                }

                // The match is ordinal, so "Bool" is an unknown type.
                if (member.Type == null || !Types.Contains(member.Type))
                {
                    return Fault(
                        TypeUnknown,
                        key,
                        "Setting '" + key + "' has type '" + (member.Type ?? "(none)") + "'. A setting's"
                            + " type is one of: " + string.Join(", ", Types));
                }

                if (member.Tier != null && !Tiers.Contains(member.Tier))
                {
                    return Fault(
                        TierUnknown,
                        key,
                        "Setting '" + key + "' has tier '" + member.Tier + "'. A setting's tier is one of: "
                            + string.Join(", ", Tiers) + ", or absent for basic");
                }

                // Bounds are checked before the default because InRange compares against them. A
                // NaN min or max makes both of its comparisons false, so it would admit every
                // value.
                var badBound = BadBound(member);
                if (badBound != null)
                {
                    return Fault(
                        RangeInvalid,
                        key,
                        "Setting '" + key + "' has a '" + badBound + "' that is not a finite number"
                            + " between -7.9e28 and 7.9e28");
                }

                if (!IsDefaultAccepted(member))
                {
                    return Fault(
                        DefaultInvalid,
                        key,
                        DefaultSentence(member));
                }
            }

            return null;
        }

        /// <summary>Which of a numeric setting's bounds is not a finite number the hub can hold, or
        /// null when all are. Non-numeric types are not checked here.</summary>
        private static string BadBound(CharmSetting setting)
        {
            // Bounds on bool, string and options settings are ignored, whatever they hold.
            if (setting.Type != "int" && setting.Type != "double")
            {
                return null;
            }

            if (!IsHoldable(setting.Min))
            {
                return "min";
            }

            if (!IsHoldable(setting.Max))
            {
                return "max";
            }

            if (!IsHoldable(setting.Step))
            {
                return "step";
            }

            return null;
        }

        /// <summary>True for a bound that is absent, or finite and below
        /// <see cref="MaxBoundMagnitude"/> in either direction.</summary>
        private static bool IsHoldable(double? value)
        {
            // The test is strict, so a bound of exactly MaxBoundMagnitude is rejected. An absent
            // bound always passes.
            return !value.HasValue
                || (!double.IsNaN(value.Value) && !double.IsInfinity(value.Value)
                    && Math.Abs(value.Value) < MaxBoundMagnitude);
        }

        /// <summary>
        /// Whether a JSON value is one the member's own type, bounds and options accept, giving the
        /// typed value when it is.
        /// </summary>
        public static bool TryAccept(CharmSetting setting, JsonElement value, out object typed)
        {
            // typed stays null whenever the result is false.
            typed = null;
            if (setting == null || setting.Type == null)
            {
                return false;
            }

            switch (setting.Type)
            {
                case "bool":
                    // There is no coercion: the string "true" is not a bool.
                    if (value.ValueKind != JsonValueKind.True && value.ValueKind != JsonValueKind.False)
                    {
                        return false;
                    }

                    typed = value.GetBoolean();
                    return true;

                case "int":
                    int wholeNumber;
                    // TryGetInt32 fails for 1.5 and for whole numbers outside the Int32 range.
                    if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out wholeNumber))
                    {
                        return false;
                    }

                    if (!InRange(setting, wholeNumber))
                    {
                        return false;
                    }

                    typed = wholeNumber;
                    return true;

                case "double":
                    double floating;
                    // The finite test rules out any non-finite value the parse could yield, so
                    // typed is always a finite double.
                    if (value.ValueKind != JsonValueKind.Number || !value.TryGetDouble(out floating)
                        || double.IsNaN(floating) || double.IsInfinity(floating))
                    {
                        return false;
                    }

                    if (!InRange(setting, floating))
                    {
                        return false;
                    }

                    typed = floating;
                    return true;

                case "string":
                    // JSON null is not a string and fails, while the empty string is accepted.
                    if (value.ValueKind != JsonValueKind.String)
                    {
                        return false;
                    }

                    typed = value.GetString();
                    return true;

                case "options":
                    // Choices are re-checked because TryAccept is public and may be given a member
                    // that FirstFault never passed.
                    if (value.ValueKind != JsonValueKind.String || !HasChoices(setting))
                    {
                        return false;
                    }

                    var chosen = value.GetString();
                    // The match is ordinal and exact, so " dark" does not match "dark"; options
                    // are not trimmed.
                    if (!setting.Options.Contains(chosen, StringComparer.Ordinal))
                    {
                        return false;
                    }

                    typed = chosen;
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// A <see cref="CharmSetting.Default"/> decoded through <see cref="TryAccept"/>, or
        /// <c>null</c> when the setting has no default or the text is not a value of its type.
        /// </summary>
        public static object TypedDefault(CharmSetting setting)
        {
            // The converter reads JSON null as null, so "default": null is the same as no default.
            if (setting == null || setting.Default == null)
            {
                return null;
            }

            try
            {
                using (var document = JsonDocument.Parse(setting.Default))
                {
                    object typed;
                    // Every accepted value is a non-null boxed value, false and 0 included, so
                    // null here means only "no usable default".
                    return TryAccept(setting, document.RootElement, out typed) ? typed : null;
                }
            }
            catch (JsonException)
            {
                // A default that is not valid JSON counts as absent.
                return null;
            }
        }

        /// <summary>
        /// Whether the member has a default its own type accepts: an options member needs choices,
        /// a numeric member's min may not exceed its max, and the default must decode.
        /// </summary>
        private static bool IsDefaultAccepted(CharmSetting member)
        {
            // An options member without choices fails before its default is decoded, and
            // DefaultSentence then explains the missing options.
            if (member.Type == "options" && !HasChoices(member))
            {
                return false;
            }

            if (member.Type == "int" || member.Type == "double")
            {
                if (member.Min.HasValue && member.Max.HasValue)
                {
                    // Equal bounds are allowed: min 3, max 3 with default 3 passes.
                    if (member.Min.Value > member.Max.Value)
                    {
                        return false;
                    }
                }
            }

            // A setting without a default always fails here, so every member must carry one.
            return TypedDefault(member) != null;
        }

        private static string DefaultSentence(CharmSetting member)
        {
            var key = member.Key;
            if (member.Type == "options")
            {
                return "Setting '" + key + "' needs 'options': a list of one or more non-blank choices,"
                    + " and a 'default' that is one of them";
            }

            if (member.Type == "int" || member.Type == "double")
            {
                // This is also the message when min exceeds max, since IsDefaultAccepted fails
                // that case before decoding.
                if (member.Min.HasValue || member.Max.HasValue)
                {
                    return "Setting '" + key + "' needs a 'default' that is "
                        + (member.Type == "int" ? "a whole number" : "a number")
                        + " between its 'min' and 'max'";
                }
            }

            return "Setting '" + key + "' needs a 'default' that is a JSON "
                + (member.Type == "bool" ? "true or false"
                    : member.Type == "string" ? "string"
                    : member.Type == "int" ? "whole number"
                    : "number");
        }

        /// <summary>
        /// Whether <see cref="CharmSetting.Options"/> is present, non-empty, and only non-blank
        /// strings.
        /// </summary>
        private static bool HasChoices(CharmSetting setting)
        {
            return setting.Options != null
                && setting.Options.Count > 0
                && setting.Options.TrueForAll(option => !string.IsNullOrWhiteSpace(option));
        }

        private static bool InRange(CharmSetting setting, double value)
        {
            // Both bounds are inclusive. Step is not enforced here.
            if (setting.Min.HasValue && value < setting.Min.Value)
            {
                return false;
            }

            if (setting.Max.HasValue && value > setting.Max.Value)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// One lower-case letter followed by up to 39 more from [A-Za-z0-9].
        /// </summary>
        private static bool IsKeyShape(string key)
        {
            if (string.IsNullOrEmpty(key) || key.Length > MaxKeyLength)
            {
                return false;
            }

            // Only ASCII is accepted, and a key starting with a digit or capital fails. "a" is the
            // shortest valid key, and MaxKeyLength counts the first letter, so a key is at most 40
            // characters.
            if (key[0] < 'a' || key[0] > 'z')
            {
                return false;
            }

            for (var i = 1; i < key.Length; i++)
            {
                var ch = key[i];
                var letter = (ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z');
                if (!letter && !(ch >= '0' && ch <= '9'))
                {
                    return false;
                }
            }

            return true;
        }

        private static CharmSettingFault Fault(string code, string key, string message)
        {
            return new CharmSettingFault { Code = code, Key = key, Message = message };
        }
    }

    /// <summary>
    /// Reads a JSON value as its raw text and writes that text back as JSON, or as a string when it
    /// does not parse.
    /// </summary>
    internal sealed class RawJsonTextConverter : JsonConverter<string>
    {
        public override string Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // JSON null reads as null, so an explicit null and an absent property look alike.
            if (reader.TokenType == JsonTokenType.Null)
            {
                return null;
            }

            // ParseValue consumes the whole value and leaves the reader on its last token, as a
            // converter's Read must. GetRawText returns the value's text as written, inner white
            // space included, so { "a" : 1 } comes back unchanged.
            using (var document = JsonDocument.ParseValue(ref reader))
            {
                return document.RootElement.GetRawText();
            }
        }

        public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            try
            {
                // Re-parsing writes the stored text as the JSON value it spells, so a body read as
                // {"a":1} is written back as an object, not as a quoted string.
                using (var document = JsonDocument.Parse(value))
                {
                    document.RootElement.WriteTo(writer);
                }
            }
            catch (JsonException)
            {
                // Text that does not parse is written as a JSON string. Reading it back then
                // yields the quoted JSON text, not the bare text that was set.
                writer.WriteStringValue(value);
            }
        }
    }
}
