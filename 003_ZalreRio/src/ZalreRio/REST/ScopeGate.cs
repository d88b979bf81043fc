using System.Collections.Generic;
using System.Security.Cryptography;
using ZalreRio.Core;

namespace ZalreRio.REST
{
    /// <summary>
    /// The authorization gate (gospel Decisions 3/8/10). A caller presents the sha256 digest
    /// of a pairing ticket in the X-ZalreRio-Ticket header; we map it to a charm, then admit the
    /// request only when the charm holds the capability the route requires AND the call comes
    /// from loopback. A caller may instead present a single-use verb nonce, which names its
    /// charm the same way. When neither is presented the request is unattributed — allowed, as
    /// before scopes were enforced: MB3P's bridge pages on the player's own machine have always
    /// spoken unauthenticated, and stranding them would break a working client.
    /// </summary>
    public static class ScopeGate
    {
        /// <summary>
        /// Checks run in a fixed order: query ticket, verb nonce, missing ticket, ungoverned route,
        /// loopback, registration, then the ladder. A verb header is judged ahead of a ticket
        /// header, and a missing ticket is allowed before the route is even looked up, so
        /// reordering these changes who gets in.
        /// </summary>
        public static ScopeDecision Decide(
            string pathLower,
            string method,
            string ticketHeader,
            string queryTicket,
            bool isLocal,
            string hubId,
            System.Func<string, CharmManifest> resolveByDigest,
            System.DateTime? nowUtc = null,
            RuntimeAllowances allowances = null,
            string target = null,
            string verbHeader = null,
            VerbNonceBook verbNonces = null,
            System.Func<string, CharmManifest> resolveById = null)
        {
            // Ticket-in-query is a credential-leak path (it lands in history and access logs), so
            // it's refused outright rather than honoured. No first-party page should send one.
            if (!string.IsNullOrEmpty(queryTicket))
                return Refuse(400, "TICKET_IN_QUERY", null, null,
                    "Send the ticket in the X-ZalreRio-Ticket header, never in the URL");

            // When both headers arrive, only the verb nonce is judged; the ticket header is never
            // looked at.
            if (!string.IsNullOrEmpty(verbHeader))
                return DecideVerb(pathLower, method, verbHeader, isLocal, hubId, verbNonces, resolveById, nowUtc, allowances, target);

            // Reached only without a verb header. A caller with no credential is allowed on every
            // route, governed or not.
            if (string.IsNullOrEmpty(ticketHeader))
                return ScopeDecision.Allowed;

            string required = ScopeTable.RequiredScopeFor(pathLower, method);
            // Not a governed route (static assets, the admin console's own pages): open to any
            // caller — there's nothing a capability could be asked for.
            if (required == null) return ScopeDecision.Allowed;

            // Loopback is tested only after the route lookup, so a remote ticket on an ungoverned
            // route is still allowed.
            if (!isLocal)
                return Refuse(401, "TICKET_NOT_LOCAL", null, null,
                    "Tickets are valid from this machine only");

            // The lookup key is CharmTicket.Digest of the header value, not the header value
            // itself.
            CharmManifest manifest = resolveByDigest(CharmTicket.Digest(ticketHeader));
            var reg = manifest?.Registration;
            // Status must be exactly "active" and the hub ID must match ordinally, so a
            // registration from another hub is refused like an unknown one.
            if (reg == null || reg.Status != "active" || !string.Equals(reg.HubId, hubId, System.StringComparison.Ordinal))
                // Same shape as not-granted on purpose: do not confirm whether a ticket was
                // ever valid, which a revoked charm's holder could otherwise use to probe.
                return Refuse(401, "TICKET_UNKNOWN", null, null, "Unknown or revoked ticket");

            // A refusal from the ladder or the grant check carries this charm's ID; an allow does
            // not.
            return Named(Judge(manifest, required, nowUtc, allowances, target), manifest.Id);
        }

        /// <summary>
        /// A refusal deserves to say <em>which</em> charm it refused. Without this, the
        /// function's structured log line reads "denied: NOT_GRANTED" and names no one, which
        /// is a hard line to investigate and an easy one to forge. Only refusals say who:
        /// <see cref="ScopeDecision.Allowed"/> is shared, and an allow names nobody.
        /// </summary>
        private static ScopeDecision Named(ScopeDecision decision, string charmId)
        {
            // ScopeDecision.Allowed is a shared instance, so writing CharmId onto it would tag
            // every later allow with this charm.
            if (!decision.Allow) decision.CharmId = charmId;
            return decision;
        }

        /// <summary>
        /// The verb-nonce path: the nonce is spent first, whatever the route, then the charm it
        /// names is judged exactly as a ticket holder would be.
        /// </summary>
        private static ScopeDecision DecideVerb(
            string pathLower,
            string method,
            string verbHeader,
            bool isLocal,
            string hubId,
            VerbNonceBook verbNonces,
            System.Func<string, CharmManifest> resolveById,
            System.DateTime? nowUtc,
            RuntimeAllowances allowances,
            string target)
        {
            // The nonce is spent before the route is looked up, so it is used up even when the
            // route turns out ungoverned or the call is refused as non-local. A null nonce book
            // means nothing is ever consumed.
            string charmId = null;
            bool consumed = verbNonces != null
                && verbNonces.TryConsume(verbHeader, nowUtc ?? System.DateTime.UtcNow, out charmId);

            string required = ScopeTable.RequiredScopeFor(pathLower, method);
            // An ungoverned route is allowed whether or not the nonce was known.
            if (required == null) return ScopeDecision.Allowed;

            if (!isLocal)
                return Refuse(401, "VERB_NOT_LOCAL", null, null,
                    "A verb nonce is valid from this machine only");

            // A nonce that did not consume, or a missing resolveById, leaves the manifest null and
            // falls into VERB_UNKNOWN below.
            CharmManifest manifest = consumed && resolveById != null ? resolveById(charmId) : null;
            var reg = manifest?.Registration;
            // The refusal names a charm only when the nonce really resolved to one; an unknown
            // nonce names nobody.
            if (reg == null || reg.Status != "active" || !string.Equals(reg.HubId, hubId, System.StringComparison.Ordinal))
                return Named(Refuse(401, "VERB_UNKNOWN", null, null, "Unknown or spent verb nonce"),
                    consumed ? charmId : null);

            return Named(Judge(manifest, required, nowUtc, allowances, target), manifest.Id);
        }

        /// <summary>
        /// Called only with a manifest whose registration is non-null, active and on this hub; both
        /// Decide paths check that first.
        /// </summary>
        private static ScopeDecision Judge(CharmManifest charm, string required, System.DateTime? nowUtc, RuntimeAllowances allowances, string target)
        {
            var reg = charm.Registration;
            // The refusal ladder (gospel Decision 26) — owned by ScopeGate, one function, so no
            // endpoint branches it and none can forget a state.
            var refusal = RefusalFor(reg, required);
            // A ladder refusal returns before any grant, license or allowance is consulted, so
            // none of them can lift a ban, reservation or decline.
            if (refusal != null) return refusal;

            // Section 3's refusal ladder, in Gospel v2 order: banned → reserved → declined →
            // granted-or-licensed → one-shot. "Declined" (escape hatch 1.4) keeps its own 403 rather
            // than folding into not-granted.
            if (!IsGrantedOrLicensed(reg, required, nowUtc ?? System.DateTime.UtcNow))
            {
                // Not declared → maybe a per-request allowance, the programmatic door the
                // first-party pages open instead of carrying a songs.ratings/playback.change
                // grant they cannot use for anything else.
                if (allowances == null || !allowances.IsTrusted(charm.Id, required, target, reg.TicketDigest))
                    return Refuse(403, "CAPABILITY_NOT_GRANTED", "not-granted", required,
                        $"Capability '{required}' is not granted");
            }

            return ScopeDecision.Allowed;
        }

        /// <summary>
        /// The capability itself: declared by the charm (granted) or funded by an operator
        /// license that has not outrun its own expiry. A license can only ever <em>reach</em>
        /// this far — <see cref="RefusalFor(CharmRegistration, string)"/>'s ladder runs first, so a
        /// license never crosses reserved or banned (Decision 10).
        /// </summary>
        public static bool IsGrantedOrLicensed(CharmRegistration reg, string scope, System.DateTime nowUtc)
        {
            // Declared grants are checked before licenses, so a granted scope never depends on a
            // license expiry.
            if (reg == null) return false;
            if (reg.GrantedScopes != null && reg.GrantedScopes.Contains(scope)) return true;
            return IsLicensed(reg, scope, nowUtc);
        }

        /// <summary>
        /// Why this registration cannot be offered <paramref name="scope"/> — the refusal ladder
        /// (gospel Decision 26, §3). Owned by the gate so the charm's own self-check runs the
        /// <em>same</em> function instead of restating it.
        /// </summary>
        public static ScopeDecision RefusalFor(CharmRegistration reg, string scope)
        {
            // A scope missing from the Capabilities catalog gets a null row, which skips the
            // reserved rung; banned and declined still apply.
            return RefusalFor(reg, scope, Capabilities.TryGet(scope, out Capability cap) ? cap : null);
        }

        /// <param name="catalogRow">
        /// An override of the catalog's own ladder inputs, for a registry that does not govern
        /// the canonical catalog — tests, which would otherwise have to reserve a real scope to
        /// reach the reserved rung.
        /// </param>
        public static ScopeDecision RefusalFor(CharmRegistration reg, string scope, Capability catalogRow)
        {
            // A null registration yields no refusal here; it is the grant check that turns such a
            // caller away.
            if (reg == null) return null;
            // The first matching rung wins, so list order decides which code a scope that is both
            // banned and declined reports.
            foreach (var rung in RefusalLadder)
            {
                if (rung.Applies(reg, scope, catalogRow))
                    return Refuse(403, rung.ErrorCode, rung.State, scope, rung.Message(scope, catalogRow));
            }
            // Null means no rung refused; it does not mean the scope is granted.
            return null;
        }

        /// <summary>
        /// The refusal ladder as data, in gospel Decision 26's order: <c>banned → reserved →
        /// declined</c>, a charm's own refusal before the catalog's word on the capability.
        /// </summary>
        public static readonly IReadOnlyList<RefusalRung> RefusalLadder = new[]
        {
            new RefusalRung("banned", "CAPABILITY_BANNED",
                (reg, scope, cap) => reg.Banned != null && reg.Banned.Contains(scope),
                (scope, cap) => $"Capability '{scope}' is banned for this charm"),
            // A charm must not even be offered a reserved capability — the gates below this one
            // are never reached for a scope that exists nowhere yet.
            new RefusalRung("reserved", "CAPABILITY_RESERVED",
                (reg, scope, cap) => cap != null && cap.Reserved,
                (scope, cap) => $"Capability '{scope}' is not available yet: {cap.ReservedReason}"),
            // A human can answer "don't ask me that one" (escape hatch 1.4).
            new RefusalRung("declined", "CAPABILITY_DECLINED",
                (reg, scope, cap) => reg.Declined != null && reg.Declined.Contains(scope),
                (scope, cap) => $"Capability '{scope}' was declined; a new version may ask again"),
        };

        /// <summary>One ladder step: whether it applies, and the verdict it speaks.</summary>
        public sealed class RefusalRung
        {
            private readonly System.Func<CharmRegistration, string, Capability, bool> _applies;
            private readonly System.Func<string, Capability, string> _message;

            internal RefusalRung(string state, string errorCode,
                System.Func<CharmRegistration, string, Capability, bool> applies,
                System.Func<string, Capability, string> message)
            {
                State = state;
                ErrorCode = errorCode;
                _applies = applies;
                _message = message;
            }

            /// <summary>The matrix state the verdict speaks — what the prober waits for.</summary>
            public string State { get; }

            /// <summary>The 403's wire code, from the Appendix A third column.</summary>
            public string ErrorCode { get; }

            internal bool Applies(CharmRegistration reg, string scope, Capability catalogRow)
                => _applies(reg, scope, catalogRow);

            internal string Message(string scope, Capability catalogRow) => _message(scope, catalogRow);
        }

        private static bool IsLicensed(CharmRegistration reg, string required, System.DateTime nowUtc)
        {
            // A license counts only with the scope listed and its own non-empty, parseable expiry;
            // any missing piece makes it not licensed.
            if (reg.LicensedScopes == null || !reg.LicensedScopes.Contains(required)) return false;
            if (reg.LicenseExpiresUtc == null) return false;
            if (!reg.LicenseExpiresUtc.TryGetValue(required, out string expires) || string.IsNullOrEmpty(expires))
                return false;
            // The expiry is parsed culture-invariantly; a value without an offset is taken as UTC,
            // and one with an offset is shifted to UTC.
            if (!System.DateTime.TryParse(expires, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
                    out System.DateTime expiry))
                return false;
            // A Local clock is converted; an Unspecified one is compared as if it were already
            // UTC.
            if (nowUtc.Kind == System.DateTimeKind.Local) nowUtc = nowUtc.ToUniversalTime();
            // Strictly greater: at the exact expiry instant the license has already lapsed.
            return expiry > nowUtc;
        }

        /// <summary>
        /// A defined, enumerable refusal state (§4.3 of Gospel v2): branching on an HTTP status
        /// conflates every state a security surface has. <c>State</c> names the matrix state the
        /// 403 speaks for; <c>ErrorCode</c> stays the frozen Appendix A wire value beside it.
        /// </summary>
        private static ScopeDecision Refuse(int status, string code, string state, string capability, string message)
            => new ScopeDecision { Allow = false, StatusCode = status, ErrorCode = code, State = state, Capability = capability, Message = message };
    }
}
