using System;
using System.Net;
using ZalreRio.Core;

namespace ZalreRio.REST.Handlers
{
    /// <summary>
    /// The hub-side handler of a charm's own store.
    ///
    /// A charm's store is a small JSON document the charm may read and write for itself. Reading
    /// parses the file and nothing else; writing checks what <see cref="CharmStore.Write(string,string)"/>
    /// checks, and for a charm that does not hold the settings grant it keeps the stored settings member.
    ///
    /// The scope the store requires is <c>"store"</c>. A request without a ticket is checked against the
    /// charm's current registration: it must be active, belong to this hub and hold the store grant.
    ///
    /// A charm with a ticket may open its own store and no other. A MANAGE-class verb's request is
    /// not let through, and a request from another machine is refused.
    /// </summary>
    public sealed class CharmStoreHandler
    {
        /// <summary>
        /// The scope this handler requires on a charm's registration.
        /// </summary>
        public const string Scope = "store";

        private static readonly Logger _logger = HubLogger.GetLogger("CharmStore");

        private readonly CharmStore _store;
        private readonly string _charmsFolder;
        private readonly Func<string> _hubId;
        private readonly HubSettings _settings;

        /// <summary>
        /// Reads the registration of a charm and says, in one step, whether the lookup succeeded and
        /// whether what it found is the record of a refused charm. A lookup whose answer is uncertain
        /// sets <paramref name="unreadable"/>, so a transient failure is never decided as a missing record.
        /// </summary>
        /// <param name="id">The id to look up.</param>
        /// <param name="unreadable">
        /// True when the lookup could not be completed this time.
        /// </param>
        /// <param name="refused">
        /// True when the record found is the record of a refused charm.
        /// </param>
        public delegate CharmManifest RecordLookup(string id, out bool unreadable, out bool refused);

        /// <summary>
        /// Constructs a handler for one hub's charm stores.
        /// </summary>
        /// <param name="store">The store directory; owned by <see cref="CharmStore"/>.</param>
        /// <param name="charmsFolder">
        /// The charm registry folder, read to resolve a ticket digest or an id to a charm's registration.
        /// </param>
        /// <param name="hubId">
        /// Returns the hub's hub id at the moment of the request. A function rather than a snapshot so
        /// the handler reads whatever the hub says <i>now</i>.
        /// </param>
        /// <param name="settings">The hub settings; supplies the read-only switch checked on write.</param>
        public CharmStoreHandler(CharmStore store, string charmsFolder, Func<string> hubId, HubSettings settings = null)
        {
            // Only the store is required; charmsFolder and settings may be null.
            _store = store ?? throw new ArgumentNullException(nameof(store));
            _charmsFolder = charmsFolder;
            // A missing hub-id function becomes one returning null, so _hubId() is always
            // callable. Decide's hub comparison then matches only a registration whose hub id is
            // also null.
            _hubId = hubId ?? new Func<string>(() => null);
            _settings = settings;
        }

        /// <summary>
        /// Handles GET /api/charm/store/{id} — the local console's read and the charm's own read of
        /// its own store. Reading is allowed from this machine only.
        /// </summary>
        /// <param name="id">The charm whose store is read.</param>
        /// <param name="request">The incoming request.</param>
        /// <param name="response">The outgoing response.</param>
        public void HandleGet(string id, HttpListenerRequest request, HttpListenerResponse response)
        {
            string caller;
            // Admit has already sent the refusal.
            if (!Admit(id, request, response, out caller))
                return;

            try
            {
                string document;
                // A charm with no stored document reads as an empty object, not an error.
                if (!_store.TryRead(id, out document))
                    document = "{}";

                // Parsing the stored text means a corrupt file ends in the 500 branch instead of
                // being sent as a broken body.
                using var parsed = System.Text.Json.JsonDocument.Parse(document);

                _logger.Debug("charm: store {Id} read by {Caller}", id, caller);

                // Clone yields an element independent of parsed, which the using declaration
                // disposes when the try block ends.
                ResponseHelper.SendSuccess(response, parsed.RootElement.Clone());
            }
            catch (Exception ex) when (ex is System.IO.IOException
                                      || ex is UnauthorizedAccessException
                                      || ex is System.Text.Json.JsonException)
            {
                // The answer cannot be rebuilt from what is on disk right now.
                _logger.Warn("charm: store {Id} read failed: {Error}", id, ex.Message);
                ResponseHelper.SendError(response, 500, "STORE_READ_FAILED",
                    $"The store for '{id}' could not be read; nothing was changed");
            }
        }

        /// <summary>
        /// Handles PUT /api/charm/store/{id} — replaces the charm's store document with the request body.
        ///
        /// A charm that holds the settings grant writes the body as sent. For any other charm the
        /// body's top-level settings member is dropped and the stored document's settings member, when
        /// there is one, is carried across.
        /// </summary>
        /// <param name="id">The charm whose store is written.</param>
        /// <param name="request">The incoming request carrying the whole document as the body.</param>
        /// <param name="response">The outgoing response.</param>
        public void HandlePut(string id, HttpListenerRequest request, HttpListenerResponse response)
        {
            // Checked before Admit, so a read-only hub refuses every write without touching the
            // registry. Reads are not subject to this switch.
            var refusal = CharmRegisterHandler.RefuseIfReadOnly(_settings, request);
            if (refusal != null)
            {
                ResponseHelper.SendError(response, refusal.StatusCode, refusal.ErrorCode, refusal.Message);
                return;
            }

            string caller;
            if (!Admit(id, request, response, out caller))
                return;

            bool oversized;
            // The same 65536-byte ceiling the TooLarge reply quotes.
            string body = RequestBody.ReadUtf8(request, 65536L,
                out oversized, "STORE_TOO_LARGE");

            // The mediation reads the stored document and returns what is written. What it decided is
            // kept in captured locals for the log and the reply.
            string written = body;
            // These flags are set only inside the Update callback. They stay false on the
            // settings-holder path and whenever the callback never runs.
            bool keptMember = false;
            bool droppedMember = false;

            StoreWriteResult result;
            // A second registry read, separate from Admit's, made for ticket callers too. A
            // missing registration counts as not holding settings, so the write takes the mediated
            // path.
            if (HoldsSettings(id))
            {
                result = _store.Write(id, body);
            }
            else
            {
                try
                {
                    // Update hands the stored document to the callback and writes what it returns.
                    // Assigning written inside the lambda makes the byte count and log describe
                    // the merged text, not the raw body.
                    result = _store.Update(id, existing =>
                        written = KeepHubSettings(existing, body, out keptMember, out droppedMember));
                }
                catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException)
                {
                    // The read of the stored document failed before anything was written, so the
                    // previous document still stands.
                    _logger.Warn("charm: store {Id} read failed before the write: {Error}", id, ex.Message);
                    ResponseHelper.SendError(response, 500, "STORE_READ_FAILED",
                        $"The store for '{id}' could not be read; nothing was changed");
                    return;
                }
            }
            switch (result)
            {
                case StoreWriteResult.Ok:
                    if (keptMember)
                        _logger.Debug("charm: store {Id} kept its settings member; the charm does not hold settings", id);
                    else if (droppedMember)
                        _logger.Debug("charm: store {Id} dropped the body's settings member; the charm does not hold settings and the stored document had none to keep", id);

                    // Counted in UTF-8 bytes, not characters: {"a":"é"} is 9 characters but 10
                    // bytes.
                    int bytes = System.Text.Encoding.UTF8.GetByteCount(written);
                    _logger.Info("charm: store {Id} written by {Caller}, {Bytes} bytes", id, caller, bytes);
                    ResponseHelper.SendSuccess(response, new { id, bytes });
                    return;
                case StoreWriteResult.TooLarge:
                    ResponseHelper.SendError(response, 413, "STORE_TOO_LARGE",
                        $"A store document is at most {65536} bytes of UTF-8");
                    return;
                case StoreWriteResult.InvalidJson:
                    ResponseHelper.SendError(response, 400, "STORE_INVALID_JSON",
                        "A store document is one JSON object");
                    return;
                case StoreWriteResult.NoSuchCharm:
                    ResponseHelper.SendError(response, 404, "CHARM_NOT_FOUND",
                        $"No registration for '{id}'");
                    return;
                // Any other result is reported as a failed write that left the previous document
                // in place.
                default:
                    ResponseHelper.SendError(response, 500, "STORE_WRITE_FAILED",
                        $"The store for '{id}' could not be written; the previous document stands");
                    return;
            }
        }

        /// <summary>
        /// These overloads only discard flags; all return the same text as the four-argument form.
        /// </summary>
        internal static string KeepHubSettings(string existing, string body)
        {
            return KeepHubSettings(existing, body, out _);
        }

        /// <summary>
        /// Copies <paramref name="body"/> with its top-level <c>settings</c> member removed
        /// (case-insensitively), then appends the member from <paramref name="existing"/> when one was present.
        /// Unchanged when the body's top level is not an object or does not parse as JSON at all — a
        /// body that is not valid JSON is <see cref="CharmStore.Write(string,string)"/>'s to reject.
        /// </summary>
        /// <param name="existing">The store document currently carried for the charm; may be null, empty, or not JSON.</param>
        /// <param name="body">The incoming write body; may be null or empty.</param>
        /// <param name="kept">
        /// True when the returned text carries the settings member from <paramref name="existing"/>.
        /// </param>
        internal static string KeepHubSettings(string existing, string body, out bool kept)
        {
            return KeepHubSettings(existing, body, out kept, out _);
        }

        /// <summary>
        /// dropped is true when the body had a settings member under any casing, even when a kept
        /// one replaces it, so both flags can be true. HandlePut logs keptMember first for that
        /// reason.
        /// </summary>
        internal static string KeepHubSettings(string existing, string body, out bool kept, out bool dropped)
        {
            kept = false;
            dropped = false;

            System.Text.Json.JsonDocument doc;
            try
            {
                // A null or empty body fails to parse and is returned as it came, leaving the
                // rejection to the store.
                doc = System.Text.Json.JsonDocument.Parse(body ?? "");
            }
            catch (System.Text.Json.JsonException)
            {
                return body;
            }

            using (doc)
            {
                // A top-level array, string or number is returned untouched, e.g. "[1]", so the
                // store's own check decides it.
                if (doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object)
                    return body;

                System.Text.Json.JsonDocument carried = null;
                try
                {
                    // A null, empty or unparsable existing document leaves carried null. The
                    // body's settings are then dropped and nothing replaces them: existing "oops"
                    // and body {"a":1,"settings":2} give {"a":1}.
                    if (!string.IsNullOrEmpty(existing))
                    {
                        try
                        {
                            carried = System.Text.Json.JsonDocument.Parse(existing);
                        }
                        catch (System.Text.Json.JsonException) { }
                    }

                    using (var ms = new System.IO.MemoryStream())
                    {
                        using (var writer = new System.Text.Json.Utf8JsonWriter(ms,
                            new System.Text.Json.JsonWriterOptions
                            {
                                Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
                            }))
                        {
                            writer.WriteStartObject();

                            foreach (var property in doc.RootElement.EnumerateObject())
                            {
                                // OrdinalIgnoreCase drops "settings", "Settings" and "SETTINGS"
                                // alike, and every one of them when the body repeats the name.
                                if (string.Equals(property.Name, "settings", StringComparison.OrdinalIgnoreCase))
                                {
                                    dropped = true;
                                    continue;
                                }
                                writer.WritePropertyName(property.Name);
                                // The value text comes from an already parsed document, so it is
                                // copied verbatim without a second validation pass.
                                writer.WriteRawValue(property.Value.GetRawText(), true);
                            }

                            // The carried member is written after all of the body's members. When
                            // existing is an object without settings, the result simply has none.
                            if (carried != null
                                && carried.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object
                                && carried.RootElement.TryGetProperty("settings", out var carriedSettings))
                            {
                                writer.WritePropertyName("settings");
                                writer.WriteRawValue(carriedSettings.GetRawText(), true);
                                kept = true;
                            }

                            writer.WriteEndObject();
                        }
                        // The return sits after the writer's using block, so the writer has been
                        // disposed and flushed into ms before ToArray; reading ms inside that
                        // block could return a truncated document.
                        return System.Text.Encoding.UTF8.GetString(ms.ToArray());
                    }
                }
                finally
                {
                    // Disposed in finally so a writer failure still releases it; doc is released
                    // by the outer using.
                    carried?.Dispose();
                }
            }
        }

        /// <summary>True when the registration of <paramref name="id"/> currently holds an active settings grant or license.</summary>
        private bool HoldsSettings(string id)
        {
            var manifest = CharmRegistry.TryGet(_charmsFolder, id);
            var registration = manifest?.Registration;
            if (registration == null) return false;
            // A scope the gate refuses outweighs any grant or license on record.
            if (ScopeGate.RefusalFor(registration, "settings") != null) return false;
            return ScopeGate.IsGrantedOrLicensed(registration, "settings", DateTime.UtcNow);
        }

        /// <summary>
        /// Who is asking, and whether they may open the store being asked about. Sends the refusal
        /// and returns false when <see cref="Decide"/> turns the request away.
        /// </summary>
        private bool Admit(string id, HttpListenerRequest request, HttpListenerResponse response, out string caller)
        {
            // The label records only whether the header was present; Decide judges whether the
            // ticket is valid.
            var ticket = request.Headers["X-ZalreRio-Ticket"];
            caller = string.IsNullOrEmpty(ticket) ? "console" : "ticket";

            var refusal = Decide(id,
                request.IsLocal,
                ticket,
                request.Headers["X-ZalreRio-Verb"],
                _hubId(),
                digest => CharmRegistry.FindByTicketDigest(_charmsFolder, digest),
                LookupById);

            if (refusal == null)
                return true;

            ResponseHelper.SendError(response, refusal.Status, refusal.Code, refusal.Message);
            return false;
        }

        private CharmManifest LookupById(string charmId, out bool unreadable, out bool refused)
        {
            return CharmRegistry.TryGet(_charmsFolder, charmId, out unreadable, out refused);
        }

        /// <summary>
        /// The decision, kept off the listener so it can be exercised without one: who is asking, and
        /// whether they may open the store being asked about. Returns a refusal, or null when
        /// the request is welcome.
        ///
        /// A request from another machine or from a verb is refused. A request that names a charm's
        /// ticket is that charm acting: it may open its own store and no one else's. A request that
        /// names no ticket is checked against the charm's registration on this hub.
        /// </summary>
        /// <param name="lookupById">
        /// Answers whether a registration exists for a charm id, whether what was found is the record
        /// of a refused charm, and whether the lookup could not be completed.
        /// </param>
        /// <param name="nowUtc">
        /// The instant to test a grant against; null reads <see cref="DateTime.UtcNow"/>.
        /// </param>
        /// <param name="catalog">
        /// The catalog the scope name is checked against; null uses the gate's own catalog.
        /// </param>
        public static StoreRefusal Decide(string id, bool isLocal, string ticketHeader, string verbHeader,
            string hubId,
            Func<string, CharmManifest> resolveByDigest,
            RecordLookup lookupById,
            DateTime? nowUtc = null,
            Func<string, Capability> catalog = null)
        {
            // Order matters: a remote request is refused before any header is read, and a verb
            // before its ticket is looked at.
            if (!isLocal)
                return Refuse(403, "STORE_NOT_GRANTED", "A charm's store is reachable from this machine only");

            // A verb charm is not a store client. A MANAGE-class verb mints a ticket too, and a ticket
            // is the charm's proof that it may open ITS OWN store, not that it may open anyone's: a
            // charm the console triggers must not be able to rewrite the charm's settings or state.
            if (!string.IsNullOrEmpty(verbHeader))
                return Refuse(403, "STORE_NOT_GRANTED", "A charm verb is not a store client");

            // A ticket that resolves to this id is enough on this path; status, hub and store
            // grant are checked only for requests without a ticket.
            if (!string.IsNullOrEmpty(ticketHeader))
            {
                // The registry is searched by the ticket's digest. Without a resolver every ticket
                // resolves to no one and is refused.
                var caller = resolveByDigest != null
                    ? resolveByDigest(CharmTicket.Digest(ticketHeader))
                    : null;

                if (caller == null || !string.Equals(caller.Id, id, StringComparison.OrdinalIgnoreCase))
                    return Refuse(403, "STORE_NOT_GRANTED",
                        $"A charm's ticket opens its own store only, not the store of '{id}'");
                return null;
            }

            // No ticket named: the request is decided on the charm's registration.
            bool registrationUnreadable = false, registrationRefused = false;
            // Without a lookup the manifest is null and the request ends as 404.
            var manifest = lookupById != null ? lookupById(id, out registrationUnreadable, out registrationRefused) : null;
            // Checked before unreadable, so a record that is both gets the refusal that asks for
            // repair rather than a retry.
            if (registrationRefused)
            {
                var mislabeled = CharmRegisterHandler.RecordRefused(id, null);
                return Refuse(mislabeled.StatusCode, mislabeled.ErrorCode, $"The registration record for '{id}' could not be read; nothing was changed. It has to be repaired or removed on this hub first.");
            }

            if (registrationUnreadable)
            {
                var busyRead = CharmRegisterHandler.RegistryBusy(id);
                return Refuse(busyRead.StatusCode, busyRead.ErrorCode, $"The registration for '{id}' could not be read; nothing was changed. Try again.");
            }

            var registration = manifest?.Registration;
            if (registration == null)
                return Refuse(404, "CHARM_NOT_FOUND", $"No registration for '{id}'");

            // Checked against the charm's CURRENT registration on every request: the grant the charm
            // holds now, not a cached reading. The registration's hub id is compared against the hub
            // that is answering.
            var stillActive = string.Equals(registration.Status, "active", StringComparison.OrdinalIgnoreCase)
                && string.Equals(registration.HubId, hubId, StringComparison.OrdinalIgnoreCase);
            // The catalog parameter lets callers test the gate against a catalog other than its
            // own.
            var refusalByCatalog = catalog != null
                ? ScopeGate.RefusalFor(registration, Scope, catalog(Scope))
                : ScopeGate.RefusalFor(registration, Scope);
            // All three conditions are required; nowUtc pins the instant a time-limited grant is
            // tested at.
            if (stillActive && refusalByCatalog == null
                && ScopeGate.IsGrantedOrLicensed(registration, Scope, nowUtc ?? DateTime.UtcNow))
                return null;

            // Inactive, another hub's, scope-refused and ungranted all share this one code.
            return Refuse(403, "STORE_NOT_GRANTED", $"Charm '{id}' does not hold the store grant on this hub");
        }

        private static StoreRefusal Refuse(int status, string code, string message) => new StoreRefusal
        {
            Status = status,
            Code = code,
            Message = message,
        };

        /// <summary>A request the decision turned away, with the status the response carries.</summary>
        public sealed class StoreRefusal
        {
            /// <summary>The HTTP status the response carries.</summary>
            public int Status { get; set; }

            /// <summary>The error code the response carries.</summary>
            public string Code { get; set; }

            /// <summary>The message the response carries.</summary>
            public string Message { get; set; }
        }
    }
}
