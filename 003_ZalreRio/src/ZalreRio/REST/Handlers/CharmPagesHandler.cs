using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using ZalreRio.Core;

namespace ZalreRio.REST.Handlers
{
    /// <summary>
    /// Projects manifest-declared overlay/page/window charms into the member list HubPage.js
    /// renders into today's HUD launcher and webview. The webapp page file referenced by a
    /// "webapp &lt;page&gt;" open action is resolved AFTER the same confinement CharmLoader applies, and
    /// the charm's webview serveDirectory (a path relative to its own folder) is resolved leaf-first,
    /// content before demos (ZALRERIO-CHARM-LOADER-012). A charm whose page cannot be resolved
    /// still appears, named at window scope as a blocked item (ZALRERIO-CHARM-LOADER-010).
    ///
    /// A window placement is now live: a charm that brokers GrantedScopes containing exactly
    /// "render:spout" AND declares an expand action with "source" AND resolves placement to
    /// window mounts its page inside a real GWindow at the charm's declared/manifest
    /// geometry and renders that source to an OpenGL/Spout sender, through the confined,
    /// audited "render:spout" broker handler on the charm's own token
    /// (ZALRERIO-CHARM-LOADER-011, ZALRERIO-HOST-CAPABILITY-055, ZALRERIO-SPOUT-LINK-007).
    /// Ordinary demos stay non-broker: without the grant the window member carries no source and
    /// the webview shows the aria fallback. There is no image/text/fallback renderer and no
    /// manifest-terminal renderer fallback. Kept GDI free and free of the Windows form controls so it
    /// stays unit testable; the world-render decision is data recorded on the host, the nested native
    /// window itself lives on the HubPage member that was declared first.
    /// </summary>
    public class CharmPagesHandler
    {
        /// <summary>
        /// One HUD member in the {members:[...]} reply. WindowId is the identity that OrderBy,
        /// ForRail, TailByDefault and PresentationKey all match on.
        /// </summary>
        public class MemberDto
        {
            /// <summary>"charm.&lt;id&gt;" for a page charm, "page.&lt;slug&gt;" for a loose page.</summary>
            public string WindowId { get; set; }
            /// <summary>Confined relative serve path like "/pages/perf-hud.html"; null when the charm's
            /// action is not a served page (a process action stays launcher only).</summary>
            public string Page { get; set; }
            /// <summary>
            /// Project falls back to the charm id when Label is blank; LoosePages derives it from
            /// the slug through LabelFor.
            /// </summary>
            public string Label { get; set; }
            /// <summary>Launcher icon. Plain text is kept as text; complete inert SVG markup is kept so
            /// its ordinary visual paths and styling reach the DOM as markup, not as literal text.</summary>
            public string Icon { get; set; }
            /// <summary>"charm" when the member came from a declared charm action, "page" for a loose page.</summary>
            public string Source { get; set; }
            /// <summary>"overlay" or "window". Only overlay page members are presented as on-map widgets;
            /// window members are container metadata, never a fabricated GWindow.</summary>
            public string Placement { get; set; }
            /// <summary>For a window charm member, the confined relative path the matched action's source resolves
            /// to (leaf-first, content before demos). The charm's own 127.0.0.1:0 serve origin is NOT resolved
            /// here; HubPage.js composes origin + this path, appends #token and loads it in the nested GWindow.
            /// Null when the charm has no source action or its source is unconfined.</summary>
            public string SourceSpec { get; set; }
            /// <summary>The declaring charm's id, present for charm members. HubPage.js stamps it into a window
            /// target's descriptor so the world host can find the charm's serve token.</summary>
            public string CharmId { get; set; }
            /// <summary>Set, and Page/SourceSpec cleared, when the charm declared a demonstrable page or source
            /// that must not serve on the current manifest (an undeclared "render:spout" source, a
            /// post-grant-change-pending grant, or a revoked/banned grant). Reads as a named
            /// blocked container in place of the mount (ZALRERIO-CHARM-LOADER-019:D66, ARVR extension).</summary>
            public string Blocked { get; set; }
        }

        /// <summary>
        /// Yields the default HUD member set; HubPage.js seeds these on the first load
        /// after a client clears localStorage. partyActive suppresses charm
        /// members. One near rail owns launcher surface 2 (headerBar), and HubPage
        /// keeps location globalHeader sticky within it after erasure
        /// (ZALRERIO-MIGRATION-100:D67, ZALRERIO-MIGRATION-107:D67). ariaEnabled is false when the
        /// "Charms via Aria" setting is off; the aria member is dropped then
        /// (ZALRERIO-MIGRATION-106):D67.
        /// </summary>
        public static List<MemberDto> Project(List<CharmManifest> charms, bool partyActive = false, CharmBarSettings barSettings = null, bool ariaEnabled = true)
        {
            var members = new List<MemberDto>();
            // A null list and an active party both return the empty list before any settings are
            // read, so party mode also skips ordering.
            if (charms == null)
                return members;
            if (partyActive)
                return members;

            var settings = barSettings ?? new CharmBarSettings();
            // Hidden ids match case-insensitively, and a null Hidden list reads as empty.
            var hidden = new HashSet<string>(settings.Hidden ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
            // Turning aria off goes through the same hidden set, so it drops exactly like a
            // user-hidden "aria" id.
            if (!ariaEnabled)
                hidden.Add("aria");
            foreach (var c in charms)
            {
                // Null charms, blank ids and hidden ids yield no member at all.
                if (c == null || string.IsNullOrWhiteSpace(c.Id) || hidden.Contains(c.Id))
                    continue;
                // The top-level action is checked first. Expand actions are scanned only when it
                // is not a confined webapp page.
                var page = WebappPageOrNull(c.Action);
                var icon = c.Icon;
                if (page == null && c.Expand != null)
                {
                    foreach (var act in c.Expand)
                    {
                        page = WebappPageOrNull(act != null ? act.Action : null); // first wins
                        if (page != null)
                        {
                            // Both branches stop at the first page action. A non-blank charm icon
                            // is kept even when that action has its own icon.
                            if (!string.IsNullOrWhiteSpace(icon)) break;
                            // This may assign null when the first page action declares no icon;
                            // later actions are never consulted.
                            icon = act != null ? act.Icon : null; // charm-level wins; else the first page's
                            break;
                        }
                    }
                }

                // With no page anywhere, the charm can only appear as a window-source member, or
                // not at all.
                if (page == null)
                {
                    // No page declared: a charm may instead declare a window source
                    // (expand[].source, placement "window") and render it live over 127.0.0.1:0 in a
                    // real GWindow. The launcher still opens its action; the window member carries
                    // SourceSpec only when the manifest records an active "render:spout" grant with no
                    // current ban, and only on actions that declare both a source and window
                    // placement (ZALRERIO-CHARM-LOADER-011). An undeclared live
                    // source, a pending/revoked/banned grant, or an unconfined source degrades -
                    // aria fallback - by leaving SourceSpec null here, never by serving the charm's
                    // own host page (ZALRERIO-HOST-CAPABILITY-056).
                    var source = WindowSourceOrNull(c);
                    // A charm with neither a page nor an active window source is left out of the
                    // bar entirely.
                    if (source != null)
                    {
                        // SourceSpec and Blocked are mutually exclusive: with the grant the
                        // trimmed source is set and Blocked is null; without it SourceSpec is null
                        // and Blocked names "render:spout". WindowSourceOrNull only returns a
                        // non-blank Source, so the Trim has a value.
                        members.Add(new MemberDto
                        {
                            WindowId = "charm." + c.Id,
                            Page = null, // no pasted file; never serve PageHost as the fallback
                            Label = string.IsNullOrWhiteSpace(c.Label) ? c.Id : c.Label,
                            Icon = SafeIcon(string.IsNullOrWhiteSpace(c.Icon) ? source.Icon : c.Icon),
                            Source = "charm",
                            Placement = "window",
                            SourceSpec = CanRender(c) ? source.Source.Trim() : null,
                            Blocked = CanRender(c) ? null : "render:spout",
                            CharmId = c.Id,
                        });
                    }
                    // Skips the page member below, so a charm without a page yields at most one
                    // member.
                    continue;
                }

                // When a page exists it wins, and the window source is dropped from this
                // projection.
                if (WindowSourceOrNull(c) != null)
                {
                    // The log call is wrapped so that a logging failure can never abort the
                    // projection.
                    try { _logger.Debug("Charm {Id} declares a page and a window source; the page wins and the source is not listed", c.Id); } catch { }
                }
                // A page member leaves Placement, SourceSpec, CharmId and Blocked null.
                members.Add(new MemberDto
                {
                    WindowId = "charm." + c.Id,
                    Page = page,
                    Label = string.IsNullOrWhiteSpace(c.Label) ? c.Id : c.Label,
                    Icon = SafeIcon(icon),
                    Source = "charm",
                });
            }
            // Ordering runs after hidden filtering, so order entries naming hidden charms simply
            // match nothing.
            return OrderBy(members, settings.Order);
        }

        /// <summary>
        /// The window source an action declares: an expand[] action with a non-empty "source" whose ResolvedPlacement
        /// is window, on a charm whose registration is active; null otherwise (or for an empty charm/expand list).
        /// The source value is a relative confined path. SourceSpec is the source as declared; the confined
        /// resolution itself happens in HubPage.js, which composes the charm's own 127.0.0.1:0 serve origin
        /// with this relative path, resolving content before demos through the same path-traversal guard the
        /// serve root uses (ZALRERIO-CHARM-LOADER-012).
        /// </summary>
        private static CharmAction WindowSourceOrNull(CharmManifest c)
        {
            if (c == null || c.Expand == null)
                return null;
            // An inactive or missing registration yields null here. A charm with no page then
            // produces no member in Project, not a blocked one.
            var reg = c.Registration;
            // A registration that is not active removes the source from visible HUD members;
            // the grant itself is checked by CanRender.
            if (reg == null || !string.Equals(reg.Status, "active", StringComparison.OrdinalIgnoreCase))
                return null;
            // The first expand action with a non-blank source and window placement wins; later
            // ones are ignored.
            foreach (var action in c.Expand)
            {
                if (action == null || string.IsNullOrWhiteSpace(action.Source))
                    continue;
                if (!string.Equals(action.ResolvedPlacement(c), "window", StringComparison.OrdinalIgnoreCase))
                    continue;
                return action;
            }
            return null;
        }

        /// <summary>
        /// True when the charm's own manifest grants exactly "render:spout" AND its registration is not
        /// banned on that scope. Auto-bans are recorded in the charm's own manifest (mirrors
        /// CharmLoader.ComputeEffectiveTier's ban and grant checks) and ride the next register response
        /// and the manifest's own "Banned" list, so a ban relays by the normal path with no extra
        /// required response field added (ZALRERIO-CHARM-LOADER-019, ZALRERIO-D66).
        /// </summary>
        private static bool CanRender(CharmManifest c)
        {
            // Missing Registration or missing lists read as not banned and not granted. The scope
            // must match the exact string.
            var banned = c.Registration?.Banned?.Contains("render:spout") == true;
            // A ban overrides a grant, so an entry on both lists cannot render.
            return c.Registration?.GrantedScopes?.Contains("render:spout") == true && !banned;
        }

        /// <summary>
        /// The overlay view members: each charm's expand[] actions placed as overlay that open a confined
        /// "webapp" page or declare a live source, shown and ordered per the stored HUD views presentation.
        /// ariaEnabled is false when the "Charms via Aria" setting is off; the aria
        /// member is dropped then (ZALRERIO-MIGRATION-106):D67.
        /// </summary>
        public static List<MemberDto> ProjectViews(List<CharmManifest> charms, bool partyActive = false, CharmBarSettings barSettings = null, bool ariaEnabled = true)
        {
            var candidates = ViewCandidates(charms, partyActive, ariaEnabled);
            // Candidates sharing a key keep the first one, so the ToDictionary below cannot meet a
            // duplicate.
            var byKey = candidates.GroupBy(ViewKey, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            // The order comes from the stored presentation. Only shown rows that still have a live
            // candidate are returned.
            return CharmPresentation.Resolve("hudViews", ViewCatalog(charms, candidates, barSettings), barSettings?.Presentation)
                .Where(row => row.Shown && byKey.ContainsKey(row.Item.Key))
                .Select(row => byKey[row.Item.Key]).ToList();
        }

        /// <summary>Registry-aware candidates used by Manage. Report-only loads expose declarations,
        /// while Enabled/Require-signed re-enter the same CanRender ticket gate used by delivery.</summary>
        public static List<CharmPresentationItem> HudViewCatalog(List<CharmManifest> charms, CharmBarSettings barSettings, bool ariaEnabled = true, bool requireRegistration = false)
            => ViewCatalog(charms, ViewCandidates(charms, false, ariaEnabled, requireRegistration), barSettings);

        /// <summary>
        /// Every view candidate's WindowId starts with "charm.", so the prefix strip is sound here.
        /// "charm.clock.overlay.0" keys as ("charm", "clock.overlay.0").
        /// </summary>
        private static string ViewKey(MemberDto member)
            => CharmPresentation.Key("charm", member.WindowId.Substring("charm.".Length));

        private static List<CharmPresentationItem> ViewCatalog(List<CharmManifest> charms, List<MemberDto> members, CharmBarSettings barSettings)
        {
            return members.Select((member, index) =>
            {
                // Each candidate's CharmId was copied from this same list, so a match exists. On
                // ids differing only in case, the earlier manifest is taken.
                var manifest = charms.First(c => string.Equals(c.Id, member.CharmId, StringComparison.OrdinalIgnoreCase));
                // DefaultIndex is the candidate's position, which is charm order and then expand
                // order.
                var item = new CharmPresentationItem
                {
                    Key = ViewKey(member), Label = member.Label, Icon = member.Icon,
                    Location = "hudViews", Supported = true, DefaultIndex = index
                };
                // A hidden charm stays in the catalog, unlike in Project, but defaults to not
                // shown. With no bar settings every view defaults to shown.
                item.DefaultShown = CharmPresentation.DefaultShown(manifest, "hudViews",
                    barSettings == null || barSettings.Hidden?.Contains(manifest.Id, StringComparer.OrdinalIgnoreCase) != true);
                return item;
            }).ToList();
        }

        private static List<MemberDto> ViewCandidates(List<CharmManifest> charms, bool partyActive, bool ariaEnabled, bool requireRegistration = false)
        {
            var members = new List<MemberDto>();
            if (partyActive || charms == null) return members;
            foreach (var c in charms)
            {
                if (c == null || string.IsNullOrWhiteSpace(c.Id)) continue;
                // Charms failing the loader's renderability check contribute no views.
                // requireRegistration is passed through unchanged.
                if (!CharmLoader.IsRenderable(c, requireRegistration)) continue;
                // This compares the exact, case-sensitive id, not the case-insensitive hidden set
                // Project uses.
                if (!ariaEnabled && c.Id == "aria") continue;
                if (c.Expand == null) continue;
                // i is the index in the full expand list, skipped actions included. Ids therefore
                // stay stable when siblings are filtered out: the third action is
                // "charm.clock.overlay.2".
                for (int i = 0; i < c.Expand.Count; i++)
                {
                    var action = c.Expand[i];
                    if (action == null || !string.Equals(action.ResolvedPlacement(c), "overlay", StringComparison.OrdinalIgnoreCase)) continue;
                    var page = WebappPageOrNull(action.Action);
                    // A live window source (render:spout grant, "placement":"window") rides the
                    // same overlay member as a confined "webapp" page: the widget hosts it inside a
                    // real GWindow on the host map (ZALRERIO-MIGRATION-035,
                    // ZALRERIO-CHARM-LOADER-011). The source is still relative; HubPage.js composes the
                    // charm's 127.0.0.1:0 serve origin with it.
                    bool liveSource = false;
                    // A page takes precedence; a source is only considered when the action opens
                    // no confined page.
                    if (page == null)
                    {
                        // A live source on an inactive registration is skipped outright. An active
                        // registration without the grant still yields a blocked member.
                        liveSource = !string.IsNullOrWhiteSpace(action.Source);
                        // Registration governs delivery; an undeclared live source must not
                        // load the charm host page as fallback (ZALRERIO-HOST-CAPABILITY-056).
                        if (liveSource && !string.Equals(c.Registration?.Status, "active", StringComparison.OrdinalIgnoreCase))
                            continue;
                        if (!liveSource) continue; // incl. a process action (launcher only)
                    }
                    // The label falls back from action to charm label to id. The charm-label step
                    // tests null only, so a whitespace label is kept.
                    members.Add(new MemberDto
                    {
                        WindowId = "charm." + c.Id + ".overlay." + i.ToString(),
                        CharmId = c.Id, Page = page, Placement = "overlay", Source = "charm",
                        Label = !string.IsNullOrWhiteSpace(action.Label) ? action.Label : (c.Label ?? c.Id),
                        Icon = SafeIcon(string.IsNullOrWhiteSpace(action.Icon) ? c.Icon : action.Icon),
                        SourceSpec = liveSource && CanRender(c) ? action.Source.Trim() : null,
                        Blocked = liveSource && !CanRender(c) ? "render:spout" : null,
                    });
                }
            }
            return members;
        }

        /// <summary>
        /// Orders members per the persisted bar order (ZALRERIO-MIGRATION-101:D67): each entry is a bare
        /// charm id or a WindowId ("page.*" and non-id core ids match as written);
        /// listed members keep listed order, and unlisted members keep their relative order AFTER
        /// the listed ones. A null/empty order returns the input untouched (pre-existing behavior).
        /// Pure and GDI-free so it is unit testable.
        /// </summary>
        internal static List<MemberDto> OrderBy(List<MemberDto> members, List<string> order)
        {
            // With fewer than two members or no order, the same list instance is returned, not a
            // copy.
            if (members == null || members.Count < 2 || order == null || order.Count == 0) return members;
            var rank = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < order.Count; i++)
            {
                var name = order[i];
                // Names are trimmed, blanks ignored, and a repeated name keeps its first index.
                if (!string.IsNullOrWhiteSpace(name) && !rank.ContainsKey(name.Trim()))
                    rank[name.Trim()] = i;
            }
            // LINQ OrderBy is stable, so ties keep their input order. Example: order ["b","a"]
            // with members [a,b,c] gives [b,a,c].
            return members.OrderBy(m => RankOf(m, rank)).ToList();
        }

        // The bare order identity for a member: a charm member's bare id, a loose page's slug, or a
        // non-id core member's WindowId as written (HP-1's "page.download-guard" matches as written).
        private static int RankOf(MemberDto m, Dictionary<string, int> rank)
        {
            var wid = m?.WindowId ?? "";
            // 6 is "charm.".Length. The bare id is tried before the full WindowId, so
            // "charm.clock" matches either "clock" or "charm.clock".
            var bare = wid.StartsWith("charm.", StringComparison.OrdinalIgnoreCase) ? wid.Substring(6) : wid;
            if (rank.TryGetValue(bare, out var byBare)) return byBare;
            if (rank.TryGetValue(wid, out var byWid)) return byWid;
            // Unlisted members share int.MaxValue and so trail the listed ones.
            return int.MaxValue;
        }

        public static string SafeIcon(string icon)
        {
            // Null or empty icons and plain text without '<' pass through unchanged.
            if (string.IsNullOrEmpty(icon)) return icon;
            if (icon.IndexOf('<') < 0) return icon;
            // Markup that fails the SVG check is HTML-encoded, so it reaches the DOM as literal
            // text.
            return IsInertSvg(icon) ? icon : WebUtility.HtmlEncode(icon);
        }

        private static bool IsInertSvg(string icon)
        {
            var lower = icon.Trim();
            if (!lower.StartsWith("<svg", StringComparison.OrdinalIgnoreCase)) return false;
            // A complete document: it must end with the closing tag.
            if (!lower.EndsWith("</svg>", StringComparison.OrdinalIgnoreCase)) return false;
            // Entities are decoded and case folded first, so an encoded or upper-case form of a
            // listed token is still found.
            var decoded = WebUtility.HtmlDecode(lower.ToLowerInvariant());
            // "<set " carries a trailing space, so it only matches that tag name when followed by
            // a space.
            foreach (var bad in new[] {"<script","<foreignobject","<iframe","<embed","<object","<use","<animate","<set ","javascript:","data:text/html","<!--","]]>", "<style"})
                if (decoded.Contains(bad)) return false;
            // Event-handler attributes: any "on..." attribute name (letters then '=').
            int i = decoded.IndexOf("on", StringComparison.Ordinal);
            while (i >= 0)
            {
                // An "on" preceded by a name character is part of a longer word. In "button=" the
                // "on" follows 't' and is not treated as a handler.
                if (i == 0 || !IsNameChar(decoded[i - 1]))
                {
                    int j = i + 2;
                    while (j < decoded.Length && char.IsLetter(decoded[j])) j++;
                    while (j < decoded.Length && char.IsWhiteSpace(decoded[j])) j++;
                    // At least one letter must follow "on", so a bare "on=" does not reject. "
                    // onload =" does, since whitespace before '=' is skipped.
                    if (j < decoded.Length && decoded[j] == '=' && j > i + 2)
                        return false;
                }
                // The search resumes two characters on, so overlapping matches are still visited.
                i = decoded.IndexOf("on", i + 2, StringComparison.Ordinal);
            }
            return true;
        }

        private static bool IsNameChar(char c) => char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == ':' || c == '.';
        /// <summary>The declared membership of the near bar in its stored chosen order
        /// (ZALRERIO-MIGRATION-102:D67), or the built-in default when none is declared or the
        /// declaration is empty. An unresolvable entry names nothing and is skipped (ZALRERIO-MIGRATION-060):
        /// reach and representation stay separate - representation may load, the bar shows a
        /// member only where declared.</summary>
        public static List<MemberDto> ForRail(List<MemberDto> members, CharmBarSettings barSettings)
        {
            var declared = barSettings?.Rail;
            // With no declared rail, every member is kept and only the player tail is reordered.
            if (declared == null || declared.Count == 0) return TailByDefault(members);
            var placed = new List<MemberDto>();
            foreach (var entry in declared)
            {
                if (string.IsNullOrWhiteSpace(entry)) continue;
                var id = entry.Trim();
                foreach (var m in members)
                {
                    // A member is placed at most once. Entry order decides result order, and
                    // members no entry names are dropped.
                    if (m == null || placed.Contains(m)) continue;
                    var wid = m.WindowId ?? "";
                    var bare = wid.StartsWith("charm.", StringComparison.OrdinalIgnoreCase)
                        ? wid.Substring(6) : wid;
                    // An entry matches the full WindowId or the bare charm id, ignoring case.
                    if (string.Equals(wid, id, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(bare, id, StringComparison.OrdinalIgnoreCase))
                    { placed.Add(m); break; }
                }
            }
            return placed;
        }

        /// <summary>Orders the undeclared default's members with the customary home slot last
        /// (ZALRERIO-MIGRATION-110): charm members first, the built-in player after. The bare id is
        /// the WindowId the charm mechanism assigns to a charm action ("charm.player");
        /// built-in members carry no such prefix. Pure and GDI-free so it is unit
        /// testable; a list without such a tail is returned untouched.</summary>
        internal static List<MemberDto> TailByDefault(List<MemberDto> members)
        {
            if (members == null || members.Count < 2) return members;
            var rest = new List<MemberDto>();
            var tail = new List<MemberDto>();
            foreach (var m in members)
            {
                // Null members land in the rest group, since an empty WindowId matches no tail id.
                var wid = m?.WindowId ?? "";
                var bare = wid.StartsWith("charm.", StringComparison.OrdinalIgnoreCase) ? wid.Substring(6) : wid;
                (RailDefaultTail.Any(t => string.Equals(bare, t, StringComparison.OrdinalIgnoreCase)) ? tail : rest).Add(m);
            }
            if (tail.Count == 0) return members;
            rest.AddRange(tail);
            return rest;
        }

        /// <summary>
        /// Matched against the bare id, so both a built-in "player" and "charm.player" form the
        /// tail.
        /// </summary>
        internal static readonly string[] RailDefaultTail = { "player" };

        private static string WebappPageOrNull(string action)
        {
            if (string.IsNullOrWhiteSpace(action)) return null;
            var trimmed = action.Trim();
            // The prefix, single space included, is matched case-sensitively.
            if (!trimmed.StartsWith(WebappPrefix, StringComparison.Ordinal))
                return null;
            // "webapp /pages/perf-hud.html" yields "/pages/perf-hud.html".
            var page = trimmed.Substring(WebappPrefix.Length).Trim();
            // Only a rooted path on this origin passes; relative paths and full URLs do not.
            if (!page.StartsWith("/")) return null; // confined: absolute on this origin only
            // Bound invalid input: control characters and backslashes are rejected.
            foreach (var ch in page)
                if (ch < 0x20 || ch == Delete || ch == '\\') return null;
            // A protocol-relative "//host/x" resolves to another host and fails the host check
            // below.
            if (!Uri.TryCreate(HubOriginProbe, page, out var uri)) return null;
            if (!string.Equals(uri.Host, HubOriginProbeHost, StringComparison.Ordinal)) return null;
            // The trimmed text is returned as declared, not the normalized Uri.
            return page;
        }

        private static readonly Logger _logger = HubLogger.GetLogger("CharmPages");
        /// <summary>
        /// A reserved .invalid name that is never contacted; it only gives relative pages a fixed
        /// host to resolve against.
        /// </summary>
        private static readonly Uri HubOriginProbe = new Uri("http://zalrerio.invalid/");
        private const string WebappPrefix = "webapp ";
        private const string HubOriginProbeHost = "zalrerio.invalid";
        private const char Delete = '\u007F';

        /// <summary>
        /// Loose pages: every HTML file found directly in pagesPath (typically Bin\pages)
        /// that no already-projected member serves, named "page.&lt;slug&gt;" with a
        /// label from the file name - but ONLY when the slug was declared by some charm's
        /// action page "webapp /pages/&lt;slug&gt;.html". An undeclared pages/ file is not
        /// reachable; the extra-HTML surface is removed (ZALRERIO-CHARM-LOADER-020:D66).
        /// hiddenIds drops a page named by its slug or by "page.&lt;slug&gt;".
        /// </summary>
        public static List<MemberDto> LoosePages(IEnumerable<string> pagePaths, IEnumerable<MemberDto> already, IEnumerable<string> allowedSlugs = null, IEnumerable<string> hiddenIds = null)
        {
            var members = new List<MemberDto>();
            if (pagePaths == null) return members;
            var allowed = new HashSet<string>(allowedSlugs ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            // With no declared slugs, no loose page is ever listed.
            if (allowed.Count == 0) return members;
            var hidden = new HashSet<string>(hiddenIds ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            var claimed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (already != null)
                foreach (var m in already)
                    if (!string.IsNullOrEmpty(m?.Page)) claimed.Add(m.Page);
            foreach (var path in pagePaths)
            {
                if (string.IsNullOrWhiteSpace(path) || claimed.Contains(path)) continue;
                // Claims are case-insensitive, so a path repeated in any casing is taken once.
                if (!claimed.Add(path)) continue; // same file enumerated twice
                // "/pages/perf-hud.html" gives the slug "perf-hud".
                var slug = SlugFor(path);
                if (slug.Length == 0) continue;
                if (!allowed.Contains(slug)) continue; // not a charm "webapp" target: not a member
                // A page is hidden by either its bare slug or "page.<slug>".
                if (hidden.Contains(slug) || hidden.Contains("page." + slug))
                    continue;
                members.Add(new MemberDto { WindowId = "page." + slug, Page = path, Label = LabelFor(slug), Icon = null, Source = "page" });
            }
            return members;
        }

        private static string SlugFor(string path)
        {
            int slash = path.LastIndexOf('/');
            var file = slash >= 0 ? path.Substring(slash + 1) : path;
            // dot > 0 keeps a leading-dot name whole: ".html" stays ".html", and "a.b.html" gives
            // "a.b".
            int dot = file.LastIndexOf('.');
            return (dot > 0 ? file.Substring(0, dot) : file).Trim();
        }

        private static string LabelFor(string slug)
        {
            // "perf-hud" gives "Perf Hud". Empty parts from doubled separators are skipped, and
            // only each first letter is raised.
            var parts = slug.Replace('-', ' ').Replace('_', ' ').Split(' ');
            var sb = new StringBuilder();
            foreach (var p in parts)
            {
                if (p.Length == 0) continue;
                if (sb.Length > 0) sb.Append(' ');
                sb.Append(char.ToUpperInvariant(p[0]));
                if (p.Length > 1) sb.Append(p.Substring(1));
            }
            // A slug made only of separators, such as "--", is returned as the label unchanged.
            return sb.Length > 0 ? sb.ToString() : slug;
        }

        // Enumerated files are restricted to the RUNNING HUD host's own pages root, carried by the
        // caller (dependency injection). No assembly fallback is used: only dependency resolution
        // knows where the currently loaded host was deployed, so re-serving this page actually
        // reflects the change. An unresolvable root enumerates nothing.

        /// <summary>Enumerates the HTML page files the projection may discover: *.html in the injected pages root,
        /// each returned as its confined "/pages/&lt;file&gt;" serve path -- the Page value the
        /// loose-page projector above already consumes. A missing root, or one held open by another
        /// process mid-update, yields an empty list for this attempt and is retried on the next one, newly added pages
        /// appearing then; the projection never throws.</summary>
        private IEnumerable<string> ListPageFiles()
        {
            // With no pages root injected, no loose page can ever be found.
            if (string.IsNullOrEmpty(_pagesPath)) return Array.Empty<string>();
            try
            {
                if (!Directory.Exists(_pagesPath)) return Array.Empty<string>();
                // Only the root itself is searched, not subfolders.
                var files = Directory.GetFiles(_pagesPath, "*.html", SearchOption.TopDirectoryOnly);
                var serve = new List<string>(files.Length);
                foreach (var f in files)
                    serve.Add("/pages/" + Path.GetFileName(f));
                serve.Sort(StringComparer.OrdinalIgnoreCase); // deterministic; the enumerator order is not
                return serve;
            }
            catch (Exception) { return Array.Empty<string>(); }
        }
        private readonly Func<List<CharmManifest>> _charms;
        private readonly HubSettings _settings;
        private readonly PartyModeState _partyState;
        private readonly string _pagesPath;

        /// <summary>
        /// A charm member keys as ("charm", rest of WindowId). Anything else keys as ("page",
        /// slug), or as the WindowId when it has no "page." prefix.
        /// </summary>
        public static string PresentationKey(MemberDto member)
        {
            var wid = member.WindowId ?? "";
            if (wid.StartsWith("charm.", StringComparison.OrdinalIgnoreCase)) return CharmPresentation.Key("charm", wid.Substring("charm.".Length));
            return CharmPresentation.Key("page", wid.StartsWith("page.", StringComparison.OrdinalIgnoreCase) ? wid.Substring("page.".Length) : wid);
        }

        /// <summary>GET /charms/pages: the near bar's members, {members:[...]}: the projected charms,
        /// then the loose pages some charm declares as a webapp page, in the bar's declared order.
        /// A running party projects no charm members.</summary>
        public void Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            // A null provider result is treated as no charms.
            var charms = _charms() ?? new List<CharmManifest>();
            bool partyActive = _partyState?.IsActive == true;
            // CharmBar may be null; every consumer below accepts a null bar.
            var bar = _settings.CharmBar;
            var members = Project(charms, partyActive, bar, _settings.AriaEnabled);
            if (!partyActive)
            {
                var declared = new List<string>();
                // Slugs come from every charm, including those Project dropped as hidden. Such a
                // page, left unclaimed, can still list as a loose page unless its slug or
                // "page.<slug>" is hidden.
                foreach (var c in charms)
                {
                    if (c == null) continue;
                    // The list may hold nulls; they are filtered before slugging.
                    var pages = new List<string> { WebappPageOrNull(c.Action) };
                    if (c.Expand != null) foreach (var act in c.Expand) pages.Add(WebappPageOrNull(act?.Action));
                    foreach (var page in pages) if (page != null) declared.Add(SlugFor(page));
                }
                // Projected members go in as already, so their pages are not repeated as loose
                // pages.
                members.AddRange(LoosePages(ListPageFiles(), members, declared, bar?.Hidden));
            }
            // ForRail runs last on the combined list, so rail entries can name loose pages by
            // "page.<slug>".
            ResponseHelper.SendSuccess(response, new { members = ForRail(members, bar) });
        }

        public CharmPagesHandler(Func<List<CharmManifest>> charms, HubSettings settings,
            PartyModeState partyState = null, string pagesPath = null)
        {
            // A null provider reads as an empty charm list on every request.
            _charms = charms ?? (() => new List<CharmManifest>());
            // Settings are required; Handle reads CharmBar and AriaEnabled from them without a
            // null check.
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _partyState = partyState;
            // A null path disables loose-page discovery.
            _pagesPath = pagesPath;
        }
    }
}
