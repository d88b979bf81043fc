using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using PRIVIVIK;
using ZalreRio.Core;

namespace ZalreRio.REST.Handlers
{
    /// <summary>
    /// Handles /charms/register and /charms/{id}: local, gated
    /// registration and the public read (the charm "describe").
    ///
    /// Registration is local-only (a remote registration is
    /// NOT_LOCAL). It validates the announced manifest (id, scopes,
    /// rationales, verb fields, settings, launch actions), refuses an
    /// id claimed by another publisher, and writes the record. Only a
    /// proc charm has its calling process observed for a trust tier.
    /// An 'active' registration is answered with its granted scopes
    /// and a ticket, unless the caller could not be resolved.
    ///
    /// Describe answers a charm's registration, or the banned/revoked
    /// state it holds in the admin lists.
    /// </summary>
    public static class CharmRegisterHandler
    {
        private static readonly Logger _logger = HubLogger.GetLogger("CharmRegister");

        /// <summary>
        /// A registration body is a small JSON document; this caps it
        /// well clear of one. The declared Content-Length is checked
        /// first, and the read itself is capped as well.
        /// </summary>
        private const long MaxRegisterBytes = 65536;

        /// <summary>
        /// The verb of a launch action. An entry whose action is this
        /// verb followed by a target is refused (INVALID_ACTION): the
        /// target belongs in the manifest's 'launch' field.
        /// </summary>
        private const string LaunchVerb = "launch";

        /// <summary>
        /// Does a charm hosted at this placement appear at MusicBee's next
        /// start? Case-insensitive: the field arrives from the wire as a
        /// plain string, and a charm that wrote "Menu" must not read as
        /// unrecognised.
        /// </summary>
        public static bool AppearsAtNextMusicBeeStart(string placement)
        {
            if (string.IsNullOrWhiteSpace(placement)) return false;
            return Array.FindIndex(MusicBeeHostedPlacements,
                p => string.Equals(p, placement, StringComparison.OrdinalIgnoreCase)) >= 0;
        }

        /// <summary>
        /// These names are written in lower case, but matching against them ignores case.
        /// </summary>
        private static readonly string[] MusicBeeHostedPlacements =
            { "menu", "node", "tab", "hotkey", "status" };

        /// <summary>
        /// Which placements a manifest resolves to that appear at MusicBee's
        /// next start, one entry per placement.
        /// </summary>
        private static string[] RestartRequiredFor(CharmManifest charm)
        {
            var hosted = new List<string>();
            if (charm == null || charm.Expand == null) return hosted.ToArray();
            // Placements are deduplicated case-insensitively, and the first spelling is kept, in
            // order of first appearance. "Menu", "menu" and "tab" give ["Menu", "tab"].
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var a in charm.Expand)
            {
                if (a == null) continue;
                var placement = a.ResolvedPlacement(charm);
                if (AppearsAtNextMusicBeeStart(placement) && seen.Add(placement))
                    hosted.Add(placement);
            }
            return hosted.ToArray();
        }

        private static string RefuseIfAnEntryCarriesALaunchTarget(CharmManifest charm)
        {
            if (charm == null || charm.Expand == null) return null;
            foreach (var a in charm.Expand)
            {
                if (a == null || string.IsNullOrWhiteSpace(a.Action)) continue;
                var trimmed = a.Action.Trim();
                // Only a space or tab separates verb from target. A bare "launch" has no split and
                // passes. " Launch app.exe " trims to "Launch app.exe", splits at 6, and is
                // refused because the verb matches case-insensitively.
                int split = trimmed.IndexOfAny(new[] { ' ', '\t' });
                if (split < 0) continue;
                if (!string.Equals(trimmed.Substring(0, split), LaunchVerb,
                        StringComparison.OrdinalIgnoreCase)) continue;
                // The message names the first offending entry only, and later entries are not
                // examined.
                return "Entry '" + a.Label + "' declares action '" + trimmed + "'. The action is bare '"
                    + LaunchVerb + "' — the target belongs in the manifest's 'launch' field; an optional "
                    + "second target belongs in 'launchFallback'. Both targets are shown before approval";
            }
            return null;
        }

        /// <summary>
        /// The caller-independent refusal paths, exposed as pure
        /// functions so they can be tested without the plugin host.
        /// </summary>
        public static RegisterResponse RefuseIfNotLocal(bool isLocal)
        {
            if (isLocal) return null;
            return new RegisterResponse
            {
                StatusCode = 403,
                ErrorCode = "NOT_LOCAL",
                Message = "Registration is accepted only from the machine ZalreRio runs on",
                ApiVersion = "1"
            };
        }

        public static RegisterResponse RefuseIfReadOnly(HubSettings settings)
        {
            return RefuseIfReadOnly(settings, null);
        }

        /// <summary>
        /// As above, for a request: read-only mode is judged for the
        /// request's caller.
        /// </summary>
        public static RegisterResponse RefuseIfReadOnly(HubSettings settings, HttpListenerRequest request)
        {
            if (!AccessControl.IsReadOnlyFor(settings, request)) return null;
            return new RegisterResponse
            {
                StatusCode = 403,
                ErrorCode = "API_READ_ONLY",
                Message = "API is in read-only mode",
                ApiVersion = "1"
            };
        }

        public static RegisterResponse RefuseIfNotJson(string contentType)
        {
            // Media type only: parameters (charset, boundary) may follow.
            var mediaType = (contentType ?? "").Split(';')[0].Trim();
            if (string.Equals(mediaType, "application/json", StringComparison.OrdinalIgnoreCase))
                return null;
            return new RegisterResponse
            {
                StatusCode = 415,
                ErrorCode = "UNSUPPORTED_MEDIA_TYPE",
                Message = "Content-Type must be application/json",
                ApiVersion = "1"
            };
        }

        /// <summary>
        /// The charm's registration could not be read this time.
        /// Transient, not a refusal: the charm's record is untouched.
        /// </summary>
        internal static RegisterResponse RegistryBusy(string id)
        {
            return new RegisterResponse
            {
                StatusCode = 503,
                ErrorCode = "REGISTRY_BUSY",
                Message = "The registration for '" + id + "' could not be read; nothing was changed. Announce again.",
                ApiVersion = "1"
            };
        }

        /// <summary>
        /// The registration for this id could not be read because its record
        /// is refused. Unlike the busy refusal, nothing here would clear by
        /// retrying.
        /// </summary>
        internal static RegisterResponse RecordRefused(string id, string message = null)
        {
            return new RegisterResponse
            {
                StatusCode = 500,
                ErrorCode = "REGISTRY_RECORD_REFUSED",
                Message = message
                    ?? "The registration record for '" + id
                       + "' could not be read; nothing was changed. It has to be repaired or removed on this hub"
                       + " before '" + id + "' can register.",
                ApiVersion = "1"
            };
        }

        /// <summary>
        /// Pure body-to-response core. Does not check HTTP framing
        /// (method, Content-Type, read-only): those belong to the route,
        /// which owns the request.
        /// <paramref name="peer"/> is the HTTP caller's resolved process
        /// image, taken in <see cref="Register"/>; null means "no peer to
        /// speak of", which observes nothing.
        /// </summary>
        public static RegisterResponse BuildResponse(bool isLocal, string bodyJson,
            string charmsFolder, string hubId,
            PeerImage peer = null)
        {
            // Checked again even though Register has already refused remote callers. BuildResponse
            // is public, and a caller that is not local never reaches parsing.
            var refused = RefuseIfNotLocal(isLocal);
            if (refused != null) return refused;

            // Every manifest fault in this method is answered 400 through this helper. Only the
            // registry outcomes carry other codes.
            RegisterResponse Invalid(string code, string message) =>
                new RegisterResponse
                {
                    StatusCode = 400,
                    ErrorCode = code,
                    Message = message,
                    ApiVersion = "1"
                };

            if (string.IsNullOrWhiteSpace(bodyJson))
                return Invalid("INVALID_REQUEST", "Body required");

            // 'id' is read off the raw body first: absent or non-string,
            // the envelope cannot be identified — INVALID_REQUEST.
            try
            {
                // The id is checked on the raw document before deserialising. A body such as
                // {"id": 5} is then INVALID_REQUEST "Missing 'id'" rather than INVALID_ID.
                using (var doc = JsonDocument.Parse(bodyJson))
                {
                    if (doc.RootElement.ValueKind != JsonValueKind.Object)
                        return Invalid("INVALID_REQUEST", "Body must be a JSON object");
                    if (!doc.RootElement.TryGetProperty("id", out var idProp)
                        || idProp.ValueKind != JsonValueKind.String)
                        return Invalid("INVALID_REQUEST", "Missing 'id'");
                }
            }
            catch (JsonException)
            {
                return Invalid("INVALID_REQUEST", "Body must be a JSON object");
            }

            CharmManifest c;
            try
            {
                // A type mismatch in any field throws here and gets the same INVALID_REQUEST
                // answer as malformed JSON.
                c = JsonSerializer.Deserialize<CharmManifest>(bodyJson, JsonOptions.Read);
            }
            catch (JsonException)
            {
                return Invalid("INVALID_REQUEST", "Body must be a JSON object");
            }
            // A JSON null body deserialises to null rather than throwing.
            if (c == null) return Invalid("INVALID_REQUEST", "Body must be a JSON object");

            if (!PlatformContract.IsValidRegisteredId(c.Id))
                return Invalid("INVALID_ID",
                    "'id' must be publisher-namespaced, e.g. com.example.thing");

            // A scope is written exactly as GET /charms/capabilities
            // names it; an empty entry or one outside the vocabulary
            // refuses the registration.
            if (c.Scopes != null)
            {
                // Reports the first offending scope only. A null entry appears in the message as
                // "(null)".
                var unknownScope = c.Scopes.FindIndex(s => string.IsNullOrEmpty(s) || !Capabilities.IsKnown(s));
                if (unknownScope >= 0)
                    return Invalid("UNKNOWN_SCOPE",
                        "Unknown scope '" + (c.Scopes[unknownScope] ?? "(null)")
                            + "'. See GET /charms/capabilities");
            }

            // The rationales rule: required for, and present for exactly,
            // the scopes requested.
            var rationaleFault = ScopeRationales.FirstFault(c);
            if (rationaleFault != null)
            {
                _logger.Info("Charm {Id} refused: {Code} for scope {Scope}",
                    c.Id, rationaleFault.Code, rationaleFault.Scope ?? "(null)");
                return Invalid(rationaleFault.Code, rationaleFault.Message);
            }

            // Normalise before the record write.
            ScopeRationales.Normalize(c);

            // The verb-only fields rule.
            var verbFault = VerbFields.FirstFault(c);
            if (verbFault != null)
            {
                _logger.Warn("charm: {Id} registration refused: {Code} for verb {Verb}",
                    c.Id, verbFault.Code, verbFault.Verb ?? "(none)");
                return Invalid(verbFault.Code, verbFault.Message);
            }

            // The setting fields rule, then the settings scope precondition.
            var settingFault = CharmSettingRules.FirstFault(c) ?? CharmSettingRules.ScopeFault(c);
            // The scope precondition runs only when the field rules found no fault, so only the
            // first fault is ever answered.
            if (settingFault != null)
            {
                _logger.Warn("charm: {Id} registration refused: {Code} for setting {Key}",
                    c.Id, settingFault.Code, settingFault.Key ?? "(none)");
                return Invalid(settingFault.Code, settingFault.Message);
            }

            // An action carrying a launch target is refused by name
            // (INVALID_ACTION), before any registry read or write so a
            // refused registration records nothing.
            var actionFault = RefuseIfAnEntryCarriesALaunchTarget(c);
            if (actionFault != null)
                return Invalid("INVALID_ACTION", actionFault);

            // An id already registered to another publisher is refused
            // with ID_CLAIMED. An empty claimant matches nobody — a
            // registration that cannot name itself does not get to name
            // anything.
            var existing = CharmRegistry.TryGet(charmsFolder, c.Id,
                out bool listsBusy, out bool recordBusy);
            // A refused record is checked before busy lists. It cannot clear by retrying, so it
            // takes precedence over the transient 503.
            if (recordBusy)
                return RecordRefused(c.Id);
            if (listsBusy)
                return RegistryBusy(c.Id);
            // The registration's own publisher is preferred, and the charm-level publisher is used
            // only when the registration names none.
            var registeredPublisher = existing?.Registration?.Publisher ?? existing?.Publisher;
            // Refused only when all three hold: the stored status counts as claimed, the stored
            // publisher is not blank, and the caller's publisher differs or is missing. With "a"
            // stored, a body with no publisher gets 409. With a blank stored publisher, any caller
            // passes on to the upsert.
            if (existing?.Registration != null
                && CharmRegistry.IsClaimed(existing.Registration.Status)
                && !string.IsNullOrWhiteSpace(registeredPublisher)
                && (string.IsNullOrEmpty(c.Publisher)
                    || !string.Equals(registeredPublisher, c.Publisher, StringComparison.Ordinal)))
            {
                return new RegisterResponse
                {
                    StatusCode = 409,
                    ErrorCode = "ID_CLAIMED",
                    Message = "'" + c.Id + "' is registered to another publisher on this hub",
                    ApiVersion = "1"
                };
            }

            RegistryResult reg;
            try
            {
                reg = CharmRegistry.Upsert(charmsFolder, c, hubId);
            }
            catch (CharmFileRefusedException ex)
            {
                // A refused record fails this registration only; nothing
                // is recorded.
                _logger.Warn("charm: registration of {Id} refused: {Error}", c.Id, ex.Message);
                return RecordRefused(c.Id);
            }

            if (!string.IsNullOrEmpty(reg.Refusal))
            {
                // REGISTRY_BUSY is transient; ID_CLAIMED is the id-collision
                // refusal; anything else is answered as forbidden.
                if (string.Equals(reg.Refusal, "REGISTRY_BUSY", StringComparison.Ordinal))
                    return RegistryBusy(c.Id);
                if (string.Equals(reg.Refusal, "REGISTRY_RECORD_REFUSED", StringComparison.Ordinal))
                    return RecordRefused(c.Id, reg.RefusalMessage);
                // Any other refusal code from the upsert is passed through as the error code.
                // ID_CLAIMED gets 409, and everything else gets 403.
                return new RegisterResponse
                {
                    StatusCode = string.Equals(reg.Refusal, "ID_CLAIMED", StringComparison.Ordinal) ? 409 : 403,
                    ErrorCode = reg.Refusal,
                    Message = reg.RefusalMessage,
                    ApiVersion = "1"
                };
            }

            // The calling process's binary image, observed now, before the
            // record is read back for the reply.
            Observe(charmsFolder, c.Id, peer);

            // One read serves the status echo, the granted scopes and the
            // ticket. Where the record could not be read just now, the
            // upsert's own outcome stands in.
            var record = CharmRegistry.TryGet(charmsFolder, c.Id);
            var rec = record?.Registration;
            var status = rec != null && !string.IsNullOrWhiteSpace(rec.Status)
                ? rec.Status
                : reg.Status;
            var reply = new RegisterResponse
            {
                StatusCode = 200,
                CharmId = reg.CharmId,
                Status = status,
                ApiVersion = "1",
                RestartRequired = RestartRequiredFor(c),
                RegisteredId = c.Id
            };
            // A caller whose process could not be resolved gets no ticket:
            // the reply says it was withheld, and the ticket stays parked
            // for the next registration.
            bool callerUnresolved = peer != null && string.IsNullOrWhiteSpace(peer.Path);
            if (callerUnresolved)
                _logger.Info("Charm {Id} registered but its caller could not be resolved; any approved ticket stays parked for the next registration", c.Id);
            // The comparison is ordinal, so a status stored in another case does not count as
            // active and gets neither scopes nor a ticket.
            if (string.Equals(status, "active", StringComparison.Ordinal))
            {
                // The effective grant, so the charm can be told what it holds.
                reply.GrantedScopes = ((rec != null ? rec.GrantedScopes : reg.GrantedScopes)
                    ?? new System.Collections.Generic.List<string>()).ToArray();
                if (callerUnresolved)
                    reply.TicketWithheld = "caller-unresolved";
                else
                    reply.Ticket = CharmRegistry.ClaimTicket(charmsFolder, c.Id);
            }
            // RestartRequiredFor always returns an array, possibly empty, so Length is safe here.
            if (reply.RestartRequired.Length > 0)
                _logger.Info("Charm {Id} registered {Places} — hosted by MusicBee, so it appears at its next start",
                    c.Id, string.Join(", ", reply.RestartRequired));
            return reply;
        }

        /// <summary>
        /// Socket-owner entry point:
        /// checks the four framing rules in order —
        /// not local, then read-only, then Content-Type, then declared
        /// length — reads the body under the cap, and writes the
        /// response.
        /// </summary>
        public static void Register(HttpListenerRequest request,
            HttpListenerResponse response, string charmsFolder, string hubId,
            HubSettings settings)
        {
            // A null request counts as not local, so it is refused here. That is why every later
            // step may dereference request. Keep this check first: each later check assumes it has
            // passed.
            var refused = RefuseIfNotLocal(request != null && request.IsLocal);
            if (refused != null)
            {
                ResponseHelper.SendError(response, refused.StatusCode,
                    refused.ErrorCode, refused.Message, false);
                return;
            }

            var readOnly = RefuseIfReadOnly(settings, request);
            if (readOnly != null)
            {
                ResponseHelper.SendError(response, readOnly.StatusCode,
                    readOnly.ErrorCode, readOnly.Message, false);
                return;
            }

            var notJson = RefuseIfNotJson(request?.ContentType);
            if (notJson != null)
            {
                ResponseHelper.SendError(response, notJson.StatusCode,
                    notJson.ErrorCode, notJson.Message, false);
                return;
            }

            // ContentLength64 is -1 when the length is not declared, as with a chunked body, so
            // this check passes such a request. The capped read below is what stops it. The first
            // check already refused a null request, so request is non-null here.
            if (request.ContentLength64 > MaxRegisterBytes)
            {
                ResponseHelper.SendError(response, 413, "REGISTER_TOO_LARGE",
                    $"Registration body exceeds {MaxRegisterBytes} bytes", false);
                return;
            }

            // Caps the bytes actually read, whatever length was declared. A body that lied about
            // its length, or declared none, still ends at MaxRegisterBytes and is answered 413,
            // not parsed.
            var body = RequestBody.ReadUtf8(request, MaxRegisterBytes,
                out bool tooLarge, "REGISTER_TOO_LARGE");
            if (tooLarge)
            {
                ResponseHelper.SendError(response, 413, "REGISTER_TOO_LARGE",
                    $"Registration body exceeds {MaxRegisterBytes} bytes", false);
                return;
            }

            // The process behind the loopback connection, resolved here by
            // the socket owner that holds the request.
            var peer = ResolvePeer(request);

            // A null body becomes "", which BuildResponse answers as "Body required".
            var result = BuildResponse(request != null && request.IsLocal, body ?? "", charmsFolder, hubId, peer);
            // Every non-200 from BuildResponse, including 409 and 503, goes out as an error. Only
            // 200 reaches the success body.
            if (result.StatusCode != 200)
            {
                ResponseHelper.SendError(response, result.StatusCode,
                    result.ErrorCode, result.Message, false);
                return;
            }

            // Only one of ticket and ticket_withheld is ever set. Both stay unset when the status
            // is not active.
            ResponseHelper.SendSuccess(response, new
            {
                charm_id = result.CharmId,
                status = result.Status,
                granted_scopes = result.GrantedScopes,
                ticket = result.Ticket,
                ticket_withheld = result.TicketWithheld,
                restart_required = result.RestartRequired,
                api_version = result.ApiVersion
            });
        }

        /// <summary>
        /// The HTTP caller's resolved process image. An empty Path means
        /// the caller could not be resolved.
        /// </summary>
        public sealed class PeerImage
        {
            public string Path { get; set; }
        }

        /// <summary>
        /// Resolves the calling process by its loopback TCP connection.
        /// A lookup that names nothing, or fails, degrades to a peer
        /// without a path rather than refusing.
        /// </summary>
        private static PeerImage ResolvePeer(HttpListenerRequest request)
        {
            // No request means no peer. In that case Observe records nothing and the ticket is not
            // withheld.
            if (request == null) return null;
            try
            {
                if (PeerProcess.TryResolveImagePath(request.RemoteEndPoint,
                        request.LocalEndPoint, out var imagePath, out _))
                    return new PeerImage { Path = imagePath };
                // A socket exists but no process behind it could be named.
                return new PeerImage();
            }
            catch (Exception ex)
            {
                _logger.Warn("Peer lookup for a registration failed: {Error}", ex.Message);
                // A failed lookup is treated the same as an unnamed process, so a lookup error
                // never fails the registration.
                return new PeerImage();
            }
        }

        /// <summary>
        /// Observes the calling process of a proc charm and records its
        /// image, digest and tier. An unresolved peer records no path and
        /// no digest. Failures are logged, never thrown.
        /// </summary>
        private static void Observe(string charmsFolder, string id, PeerImage peer)
        {
            try
            {
                // No peer to speak of: nothing is observed and the stored
                // image, digest and tier stand as they are.
                if (peer == null || string.IsNullOrEmpty(id)) return;
                // Only a proc registration is observed.
                var manifest = CharmRegistry.TryGet(charmsFolder, id);
                // The kind is compared ordinally against "proc", and every other kind is left
                // unobserved.
                if (manifest == null || manifest.ResolvedKind != "proc") return;
                if (string.IsNullOrWhiteSpace(peer.Path))
                {
                    CharmRegistry.RecordObservation(charmsFolder, id, null, null,
                        TierPolicy.ForProc(null));
                    _logger.Debug("Peer process for {Id} could not be resolved; nothing observed and the stored image, digest and tier stand", id);
                    return;
                }
                var ev = ImageTrust.Evaluate(peer.Path);
                // An empty thumbprint records no digest. A non-empty one is stored with a
                // "sha256:" prefix.
                var digest = string.IsNullOrEmpty(ev.ThumbprintSha256)
                    ? null : "sha256:" + ev.ThumbprintSha256;
                CharmRegistry.RecordObservation(charmsFolder, id, peer.Path, digest,
                    TierPolicy.ForProc(ev));
            }
            catch (Exception ex)
            {
                // Swallowed so that a failed observation never changes the registration's answer.
                _logger.Warn("Trust observation for {Id} failed: {Error}", id, ex.Message);
            }
        }

        /// <summary>
        /// Builds the single-charm description for one charm id.
        /// Pure function over (id, charmsFolder) — no HTTP.
        ///
        /// Read failures are answered, not turned into "no such charm":
        ///   - unreadable admin lists → 500 REGISTRY_RECORD_REFUSED, or
        ///     503 REGISTRY_BUSY when they are only busy;
        ///   - a refused registration record → 500 REGISTRY_RECORD_REFUSED;
        ///   - a charm file that could not be read just now → 503 REGISTRY_BUSY.
        /// A charm without a registration under this id is described by the
        /// banned or revoked state it holds in the admin lists; otherwise 404.
        /// </summary>
        public static DescribeResponse BuildDescribe(string id, string charmsFolder)
        {
            // A malformed id gets the same 404 as an unknown one.
            if (!PlatformContract.IsValidRegisteredId(id))
                return new DescribeResponse { StatusCode = 404 };

            var charm = CharmRegistry.TryGet(charmsFolder, id,
                out bool entryBusy, out bool recordBusy);
            var lists = CharmRegistry.ReadLists(charmsFolder);
            // The admin lists are part of a description: where they cannot
            // be read, that is said rather than degraded to 404.
            if (lists.Refusal != null && !lists.Busy
                && (charm == null
                    || charm.Registration == null
                    || string.Equals(charm.Exclusion, "lists-unreadable", StringComparison.Ordinal)))
                return new DescribeResponse
                {
                    StatusCode = 500,
                    ErrorCode = "REGISTRY_RECORD_REFUSED",
                    Message = "'" + id + "' cannot be described: " + lists.Refusal
                        + ". It has to be repaired or removed on this hub first."
                };
            if (lists.Refusal != null && lists.Busy
                && (charm == null
                    || charm.Registration == null
                    || string.Equals(charm.Exclusion, "lists-unreadable", StringComparison.Ordinal)))
                return new DescribeResponse
                {
                    StatusCode = 503,
                    ErrorCode = "REGISTRY_BUSY",
                    Message = "'" + id + "' cannot be described just now: " + lists.Refusal + ". Ask again."
                };
            // recordBusy means the record is refused, not busy, so it gets a permanent 500.
            // entryBusy is the transient case and gets 503.
            if (recordBusy)
            {
                _logger.Debug("Describe of {Id} refused: its registration record is damaged or a newer build's", id);
                return new DescribeResponse
                {
                    StatusCode = 500,
                    ErrorCode = "REGISTRY_RECORD_REFUSED",
                    Message = "'" + id + "' cannot be described: its registration record could not be read. "
                        + "It has to be repaired or removed on this hub first."
                };
            }
            if (entryBusy)
            {
                _logger.Debug("Describe of {Id} answered busy: its charm file or registration record could not be read just now", id);
                return new DescribeResponse
                {
                    StatusCode = 503,
                    ErrorCode = "REGISTRY_BUSY",
                    Message = "'" + id + "' cannot be described just now: its registration could not be read. Ask again."
                };
            }

            // The terminal states, read off the charm's exclusion.
            string exclusion = charm == null ? null
                : string.Equals(charm.Exclusion, "banned", StringComparison.Ordinal) ? "banned"
                : string.Equals(charm.Exclusion, "revoked", StringComparison.Ordinal) ? "revoked"
                : null;

            if (charm != null)
            {
                // The stored id must equal the requested one ordinally. A charm returned under a
                // differently cased id falls through to the file and list checks below.
                var matches = (charm.Registration != null || exclusion != null)
                    && string.Equals(charm.Id, id, StringComparison.Ordinal);
                if (matches)
                {
                    // What the hub would give this charm now: the
                    // stored grant, narrowed by any exclusion — an
                    // excluded charm's answer is the empty set.
                    return new DescribeResponse
                    {
                        StatusCode = 200,
                        Id = charm.Id,
                        Kind = charm.ResolvedKind,
                        Publisher = charm.Publisher,
                        Version = charm.Version,
                        Status = exclusion ?? (string.IsNullOrWhiteSpace(charm.Registration.Status)
                            ? "pending" : charm.Registration.Status),
                        Tier = charm.Registration != null ? charm.Registration.Tier : null,
                        GrantedScopes = exclusion != null || charm.Registration == null
                            ? new string[0]
                            : (charm.Registration.GrantedScopes ?? new System.Collections.Generic.List<string>()).ToArray(),
                        // What the charm asked for on its most recent
                        // registration: the raw request, never narrowed.
                        RequestedScopes = (charm.Scopes ?? new System.Collections.Generic.List<string>()).ToArray()
                    };
                }
            }

            string path;
            // An id that yields an invalid path fails here with ArgumentException, and that is
            // answered 404.
            try { path = Path.Combine(charmsFolder, CharmRegistry.FileNameFor(id)); }
            catch (ArgumentException) { return new DescribeResponse { StatusCode = 404 }; }

            // A charm file under this id that did not answer above is not
            // described from the lists.
            if (File.Exists(path))
                return new DescribeResponse { StatusCode = 404 };

            ZalreRio.Core.CharmRecord record = null;
            var recordRead = CharmRegistry.ReadRecordToReport(charmsFolder, id, out record);
            if (recordRead == CharmRecordRead.Busy)
            {
                _logger.Debug("Describe of {Id} answered busy: its registration record could not be read just now", id);
                return new DescribeResponse
                {
                    StatusCode = 503,
                    ErrorCode = "REGISTRY_BUSY",
                    Message = "'" + id + "' cannot be described just now: its registration record could not be read. Ask again."
                };
            }
            if (recordRead == CharmRecordRead.Unreadable || recordRead == CharmRecordRead.Newer)
            {
                _logger.Debug("Describe of {Id} refused: its registration record {Why}",
                    id, recordRead == CharmRecordRead.Newer
                        ? "was written by a newer build" : "could not be read");
                return new DescribeResponse
                {
                    StatusCode = 500,
                    ErrorCode = "REGISTRY_RECORD_REFUSED",
                    Message = "'" + id + "' cannot be described: its registration record "
                        + (recordRead == CharmRecordRead.Newer
                            ? "was written by a newer build" : "could not be read")
                        + ". It has to be repaired or removed on this hub first."
                };
            }

            // The id alone does not name a charm: where the record names a
            // publisher, only a listed line under that publisher answers.
            string recordPublisher = recordRead == CharmRecordRead.Record
                && record != null && record.Registration != null
                ? record.Registration.Publisher : null;
            var entry = ListedLine(lists, id, recordPublisher, out var exclusionState);

            if (entry == null)
                return new DescribeResponse { StatusCode = 404 };
            // The listing's view of the charm: its granted and requested
            // scope lists are empty, status is the terminal state it holds,
            // and the publisher is the lists' own.
            return new DescribeResponse
            {
                StatusCode = 200,
                Id = id,
                Publisher = entry.Publisher,
                Status = exclusionState,
                GrantedScopes = new string[0],
                RequestedScopes = new string[0]
            };

        }

        /// <summary>
        /// The listed line a supplied id answers as, under an optional claimed
        /// publisher, read off the lists (the last match wins): banned first,
        /// then revoked, or none.
        /// </summary>
        private static CharmListEntry ListedLine(CharmLists lists, string id, string publisher, out string status)
        {
            status = null;
            // With no publisher, the id alone selects the line. Otherwise the line must also match
            // that publisher.
            bool Matches(CharmListEntry e) => string.Equals(e.Id, id, StringComparison.Ordinal)
                    && (publisher == null || CharmRecords.Matches(e, publisher, id));
            // Banned wins over revoked when both lists hold the id. Within one list, the last
            // matching line is the one returned.
            var banned = lists.Banned.LastOrDefault(Matches);
            if (banned != null)
            {
                status = "banned";
                return banned;
            }
            var revoked = lists.Revoked.LastOrDefault(Matches);
            if (revoked != null)
            {
                status = "revoked";
                return revoked;
            }
            return null;
        }

        /// <summary>
        /// GET /charms/{id} socket-owner entry point:
        /// unescapes the URL segment (a stray escape must not fail the
        /// request), then sends the description, a not-found answer, or
        /// the error.
        /// </summary>
        public static void Describe(string id, HttpListenerRequest request,
            HttpListenerResponse response, string charmsFolder)
        {
            string unescaped;
            // If unescaping fails, the raw segment is used as the id. The 404 message then echoes
            // that same string.
            try { unescaped = Uri.UnescapeDataString(id ?? ""); }
            catch (UriFormatException) { unescaped = id ?? ""; }

            var result = BuildDescribe(unescaped, charmsFolder);
            if (result.StatusCode == 404)
            {
                ResponseHelper.SendNotFound(response, "/charms/" + unescaped);
                return;
            }

            if (result.StatusCode != 200)
            {
                ResponseHelper.SendError(response, result.StatusCode,
                    result.ErrorCode, result.Message, false);
                return;
            }

            ResponseHelper.SendSuccess(response, new
            {
                id = result.Id,
                kind = result.Kind,
                publisher = result.Publisher,
                version = result.Version,
                status = result.Status,
                tier = result.Tier,
                granted_scopes = result.GrantedScopes,
                requested_scopes = result.RequestedScopes
            });
        }
    }
}
