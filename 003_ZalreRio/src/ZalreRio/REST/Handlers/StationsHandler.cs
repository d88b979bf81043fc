/*
 * Serves the HTTP endpoints for stations: list, detail, create (plain, journey, or captured from
 * the running radio), update, delete, influence read and removal, and play. Each write handler
 * first passes the read-only gate in IsWritable, then parses the JSON body with JsonOptions.Read
 * and validates it before calling StationStore. When the store returns null or false, the handler
 * re-reads the station to choose between STORE_WRITE_FAILED and 404. Play passes the stored
 * station to AutoQEngine and then saves HubSettings. Each handler's main body runs inside a try
 * block that turns any exception into a logged 500 INTERNAL_ERROR.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Web;
using ZalreRio.Core;
using ZalreRio.Core.Stations;

namespace ZalreRio.REST.Handlers
{
    /// <summary>
    /// Stations CRUD surface.
    ///
    /// Write semantics:
    ///   - POST .../play hands the station to the AutoQ engine and persists the
    ///     resulting settings. AutoQ must be enabled (409 AUTOQ_DISABLED) - a
    ///     station is a mix running in the live engine; there is no server-side
    ///     radio loop to start.
    ///   - Write endpoints honor the API read-only mode (403 FORBIDDEN).
    /// </summary>
    public class StationsHandler
    {
        /// <summary>
        /// A single static logger shared by every handler instance.
        /// </summary>
        private static readonly Logger _logger = HubLogger.GetLogger("StationsHandler");

        /// <summary>
        /// StationStore is required and the constructor enforces it. Lookups, creates, updates and
        /// deletes all go through it, and a null or false result means the write did not succeed.
        /// </summary>
        private readonly StationStore _store;
        /// <summary>
        /// May be null. HandleDelete, HandleGetInfluences and HandleRemoveInfluence each guard
        /// against null before using it.
        /// </summary>
        private readonly StationInfluenceStore _influenceStore;
        /// <summary>
        /// Required. Used for mood-channel lookup, waypoint scan checks, track display text, the
        /// radio's live seeds and starting playback.
        /// </summary>
        private readonly AutoQEngine _engine;
        /// <summary>
        /// Not null-checked in the constructor. PersistSettings and the AutoQ check in HandlePlay
        /// both treat a null value as absent.
        /// </summary>
        private readonly HubSettings _settings;
        /// <summary>
        /// Optional. HandlePlay checks it only while party mode is active and only when it is
        /// non-null.
        /// </summary>
        private readonly AccessControl _access;
        private readonly PartyModeState _partyState;

        public StationsHandler(StationStore store, StationInfluenceStore influenceStore, AutoQEngine engine,
            HubSettings settings, AccessControl access, PartyModeState partyState)
        {
            // Throws ArgumentNullException at construction, so a handler can never exist without a
            // store.
            _store = store ?? throw new ArgumentNullException(nameof(store));
            _influenceStore = influenceStore;
            _engine = engine ?? throw new ArgumentNullException(nameof(engine));
            _settings = settings;
            _access = access;
            _partyState = partyState;
        }

        // ---- HTTP handlers ----

        /// <summary>GET .../stations - list (summaries).</summary>
        public void HandleList(HttpListenerRequest request, HttpListenerResponse response)
        {
            try
            {
                // The count in the response comes from the stored list itself, not from the
                // projected list; both have the same length.
                var stations = _store.List();
                var list = stations.Select(ToSummaryDto).ToList();
                ResponseHelper.SendSuccess(response, new { count = stations.Count, stations = list });
            }
            catch (Exception ex)
            {
                // The exception message is sent back to the client alongside the 500 code.
                _logger.Error(ex, "[stations] list failed");
                ResponseHelper.SendError(response, 500, "INTERNAL_ERROR", ex.Message, ex);
            }
        }

        /// <summary>
        /// POST .../stations - create {name, flow, seedUrls[], genreQuotaExempt?,
        /// filter?, targetMinutes?, mood?}.
        /// Seeds are stored verbatim.
        /// targetMinutes: plain number of minutes (1..1440) or omitted for
        /// unlimited; invalid values are a 400.
        /// mood: optional mood-channel name to steer this station toward,
        /// resolved case-insensitively against AutoQEngine.GetMoodChannels() -
        /// "mood not found" is a 400.
        /// </summary>
        public void HandleCreate(HttpListenerRequest request, HttpListenerResponse response)
        {
            // The read-only check runs before the body is read, so a forbidden request gets a 403
            // and the body is never parsed.
            if (!IsWritable(request, response)) return;
            try
            {
                var body = ResponseHelper.ReadRequestBody(request);
                // An empty body is rejected here, before deserialization is attempted.
                if (string.IsNullOrEmpty(body))
                {
                    ResponseHelper.SendError(response, 400, "INVALID_REQUEST", "Request body required");
                    return;
                }

                StationCreateRequest payload;
                // Only JsonException becomes a 400 INVALID_JSON carrying the parser's message. Any
                // other failure falls through to the outer 500.
                try { payload = JsonSerializer.Deserialize<StationCreateRequest>(body, JsonOptions.Read); }
                catch (JsonException ex) { ResponseHelper.SendError(response, 400, "INVALID_JSON", ex.Message); return; }

                // A body of JSON null deserializes to a null payload, which is rejected here the
                // same way as a missing name.
                if (payload == null || string.IsNullOrWhiteSpace(payload.Name))
                {
                    ResponseHelper.SendError(response, 400, "INVALID_REQUEST", "name is required");
                    return;
                }

                // Filter is optional: omitted/empty (or whitespace) = unfiltered.
                // A non-empty filter must parse - no silent normalization.
                var filterText = (payload.Filter ?? "").Trim();
                // The parsed filter is discarded because only validity matters here. The trimmed
                // text is what gets stored, and the parser's error message is returned unchanged.
                if (!CandidateFilter.TryParse(filterText, out _, out var filterError))
                {
                    ResponseHelper.SendError(response, 400, "INVALID_FILTER", filterError);
                    return;
                }
                // targetMinutes: plain whole minutes (1..1440) or omitted
                // (unlimited); anything else is a 400.
                if (payload.TargetMinutes.HasValue
                    && (payload.TargetMinutes.Value < 1 || payload.TargetMinutes.Value > 1440))
                {
                    // For example, 0 or 1441 is rejected and 90 is accepted. Create has no "0
                    // means unlimited" form; leaving the field out is the only way to ask for
                    // unlimited.
                    ResponseHelper.SendError(response, 400, "INVALID_TARGET_MINUTES",
                        "targetMinutes must be between 1 and 1440, or omitted for unlimited");
                    return;
                }

                // Steering mood: optional - omitted/null creates a plain station.
                // When present it must name an existing mood channel (resolved
                // case-insensitively; unknown is a 400 and nothing is created).
                var createMood = payload.Mood;
                // Null or empty skips the lookup. Otherwise the trimmed value is compared against
                // each channel name, and a null channel list leaves ch null, which also yields the
                // 400.
                if (!string.IsNullOrEmpty(createMood))
                {
                    // List.Find returns the first channel whose name matches, ignoring case.
                    var ch = _engine.GetMoodChannels()
                        ?.Find(c => c.Name.Equals(createMood.Trim(), StringComparison.OrdinalIgnoreCase));
                    if (ch == null)
                    {
                        ResponseHelper.SendError(response, 400, "INVALID_MOOD", $"'{createMood}' is not a mood channel");
                        return;
                    }
                    // For example, "chill" sent for a channel named "Chill" is stored as "Chill".
                    createMood = ch.Name;   // normalize casing onto the channel
                }

                // Journey mode: POST .../stations with a "journey" object creates
                // a journey station instead - same endpoint, same Station CRUD.
                // When a journey is present, seedUrls, the top-level
                // targetMinutes and mood on the same payload are ignored.
                if (payload.Journey != null)
                {
                    // A missing waypoint list is treated as empty, so it fails the count check
                    // below rather than throwing.
                    var waypoints = payload.Journey.Waypoints ?? new List<string>();
                    // Start and end are required, with up to three middles. One or six waypoints
                    // gets a 400.
                    if (waypoints.Count < 2 || waypoints.Count > 5)
                    {
                        ResponseHelper.SendError(response, 400, "INVALID_REQUEST",
                            "journey.waypoints is required: 2-5 track URLs in route order (start, optional middles, end)");
                        return;
                    }
                    // Create-time resolvability check: every waypoint must
                    // already have analyzed mood data.
                    foreach (var wu in waypoints)
                    {
                        // A null result means the track has no analyzed mood data. The first such
                        // waypoint is named in the error and no station is created.
                        if (_engine.GetScannedVa(wu) == null)
                        {
                            ResponseHelper.SendError(response, 400, "WAYPOINT_NOT_SCANNED",
                                $"Waypoint has no analyzed mood data (unknown or unscanned track): {wu}");
                            return;
                        }
                    }
                    // Fresh and GenreQuotaExempt both default to true when omitted. The journey's
                    // own targetMinutes is passed on as sent, because the range check above covers
                    // only the top-level field. The mood and targetMinutes checks above still run
                    // before this branch, so an invalid top-level value rejects a journey request
                    // even though it is ignored here.
                    var journey = _store.CreateJourney(
                        payload.Name.Trim(), waypoints,
                        payload.Journey.Fresh ?? true,
                        payload.Journey.TargetMinutes,
                        payload.Flow, payload.GenreQuotaExempt ?? true,
                        filterText);
                    // A null result from the store means the station file could not be written.
                    if (journey == null) { SendStoreWriteFailed(response); return; }
                    _logger.Info("[stations] CREATE journey name='{Name}' id={Id} waypoints={Count} fresh={Fresh} minutes={Min}",
                        journey.Name, journey.Id, journey.Journey.Waypoints.Count, journey.Journey.Fresh, journey.Journey.TargetMinutes);
                    // The journey response adds ok=true and leaves out targetMinutes and mood.
                    ResponseHelper.SendSuccess(response, new
                    {
                        id = journey.Id,
                        name = journey.Name,
                        flow = journey.Flow,
                        seedCount = journey.SeedUrls.Count,
                        genreQuotaExempt = journey.GenreQuotaExempt,
                        filter = journey.Filter,
                        ok = true
                    });
                    return;
                }

                // Create-before-play: the seed URLs go into the station
                // VERBATIM, with no normalization and no "resolve to actuals" step.
                if (payload.SeedUrls == null || payload.SeedUrls.Count == 0)
                {
                    // This check applies only to plain stations. A journey request without
                    // seedUrls has already returned above.
                    ResponseHelper.SendError(response, 400, "INVALID_REQUEST", "name and seedUrls (at least one) are required");
                    return;
                }
                // The mood passed here is the channel-cased name from the lookup above, or the
                // original value when none was given.
                var station = _store.Create(payload.Name.Trim(), payload.Flow, payload.SeedUrls,
                    payload.GenreQuotaExempt ?? true, filterText, minutes: payload.TargetMinutes, mood: createMood);
                // As with journeys, a null result means the write failed and nothing was stored.
                if (station == null) { SendStoreWriteFailed(response); return; }
                _logger.Info("[stations] CREATE name='{Name}' id={Id} genreQuotaExempt={Exempt}",
                    station.Name, station.Id, station.GenreQuotaExempt);
                // The response echoes the stored values rather than the request, so defaults such
                // as genreQuotaExempt=true are visible to the caller.
                ResponseHelper.SendSuccess(response, new
                {
                    id = station.Id,
                    name = station.Name,
                    flow = station.Flow,
                    seedCount = station.SeedUrls.Count,
                    genreQuotaExempt = station.GenreQuotaExempt,
                    filter = station.Filter,
                    targetMinutes = station.TargetMinutes,
                    mood = station.Mood
                });
            }
            catch (Exception ex)
            {
                // The exception message is returned in the 500 response.
                _logger.Error(ex, "[stations] create failed");
                ResponseHelper.SendError(response, 500, "INTERNAL_ERROR", ex.Message, ex);
            }
        }

        /// <summary>
        /// POST .../stations/create-from-run - capture the ACTIVE session run
        /// ("that was good, save it") as a station. Body {name} only; seeds are
        /// taken from the radio's current SeedUrls. The session itself is
        /// untouched - it keeps running. 409 NO_ACTIVE_RUN unless the radio is
        /// active with at least one seed.
        /// </summary>
        public void HandleCreateFromRun(HttpListenerRequest request, HttpListenerResponse response)
        {
            if (!IsWritable(request, response)) return;
            try
            {
                // An empty body is allowed to reach the name check, so it still ends in the same
                // 400 as a body without a name.
                var body = ResponseHelper.ReadRequestBody(request);
                StationCreateRequest payload = null;
                if (!string.IsNullOrEmpty(body))
                {
                    try { payload = JsonSerializer.Deserialize<StationCreateRequest>(body, JsonOptions.Read); }
                    catch (JsonException ex) { ResponseHelper.SendError(response, 400, "INVALID_JSON", ex.Message); return; }
                }
                if (payload == null || string.IsNullOrWhiteSpace(payload.Name))
                {
                    ResponseHelper.SendError(response, 400, "INVALID_REQUEST", "name is required");
                    return;
                }

                // The live seed list is read once. A new list copied from it is what gets handed
                // to RecipeFromRun, so the recipe never shares the radio's list instance.
                IReadOnlyList<string> runSeeds = _engine.Radio.SeedUrls;
                // The radio must be active and must also have at least one seed. Either condition
                // failing gives 409, and the running session is not touched.
                if (!_engine.IsRadioActive || runSeeds == null || runSeeds.Count == 0)
                {
                    ResponseHelper.SendError(response, 409, "NO_ACTIVE_RUN", "No seeded radio run to capture - go ON-AIR seeded first");
                    return;
                }
                // The engine turns the run's seeds into the station recipe.
                var station = _store.Create(
                    payload.Name.Trim(),
                    _engine.RecipeFromRun(new List<string>(runSeeds)));
                // Store failure is reported the same way as in a plain create.
                if (station == null) { SendStoreWriteFailed(response); return; }
                // The logged seed count is taken from the stored station, which holds the recipe
                // the engine produced.
                _logger.Info("[stations] CREATE-FROM-RUN name='{Name}' id={Id} seeds={Seeds}",
                    station.Name, station.Id, station.SeedUrls.Count);
                // Flow, filter, minutes and mood all come from the recipe the engine built, not
                // from the request body.
                ResponseHelper.SendSuccess(response, new
                {
                    id = station.Id,
                    name = station.Name,
                    flow = station.Flow,
                    seedCount = station.SeedUrls.Count,
                    genreQuotaExempt = station.GenreQuotaExempt,
                    filter = station.Filter,
                    targetMinutes = station.TargetMinutes,
                    mood = station.Mood
                });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "[stations] create-from-run failed");
                ResponseHelper.SendError(response, 500, "INTERNAL_ERROR", ex.Message, ex);
            }
        }

        /// <summary>GET .../stations/{id} - detail.</summary>
        public void HandleGet(string id, HttpListenerRequest request, HttpListenerResponse response)
        {
            try
            {
                // The store returns null for an unknown id, which is turned into the 404 below.
                var station = _store.Get(id);
                if (station == null)
                {
                    ResponseHelper.SendError(response, 404, "NOT_FOUND", "Station not found: " + id);
                    return;
                }
                // The detail view adds the full seed list and the journey block, neither of which
                // appears in the summary.
                ResponseHelper.SendSuccess(response, ToFullDto(station));
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "[stations] get {Id} failed", id);
                ResponseHelper.SendError(response, 500, "INTERNAL_ERROR", ex.Message, ex);
            }
        }

        /// <summary>POST .../stations/{id}/rename {name?, genreQuotaExempt?, filter?, targetMinutes?} -
        /// update any combination; at least one of them is required.</summary>
        public void HandleRename(string id, HttpListenerRequest request, HttpListenerResponse response)
        {
            // The same read-only gate as create is applied before the body is read.
            if (!IsWritable(request, response)) return;
            try
            {
                var body = ResponseHelper.ReadRequestBody(request);
                if (string.IsNullOrEmpty(body))
                {
                    ResponseHelper.SendError(response, 400, "INVALID_REQUEST", "Request body required");
                    return;
                }

                StationUpdateRequest payload;
                try { payload = JsonSerializer.Deserialize<StationUpdateRequest>(body, JsonOptions.Read); }
                catch (JsonException ex) { ResponseHelper.SendError(response, 400, "INVALID_JSON", ex.Message); return; }

                // A blank or whitespace-only name counts as absent, so an update can never set a
                // station's name to blank.
                var name = payload != null && !string.IsNullOrWhiteSpace(payload.Name) ? payload.Name.Trim() : null;
                // For example, a body of {"name":"  "} with nothing else has no usable field and
                // gets a 400.
                if (payload == null || (name == null && payload.GenreQuotaExempt == null && payload.Filter == null && payload.TargetMinutes == null))
                {
                    ResponseHelper.SendError(response, 400, "INVALID_REQUEST", "name, genreQuotaExempt, filter and/or targetMinutes is required");
                    return;
                }
                // targetMinutes: 0 = unlimited; 1..1440 = minutes; negative /
                // >1440 is a 400.
                if (payload.TargetMinutes != null && (payload.TargetMinutes.Value < 0 || payload.TargetMinutes.Value > 1440))
                {
                    // Unlike create, 0 is accepted here and means unlimited. For example, 0 and
                    // 1440 pass, while -1 and 1441 get a 400.
                    ResponseHelper.SendError(response, 400, "INVALID_TARGET_MINUTES", "targetMinutes must be between 1 and 1440, or 0 for unlimited");
                    return;
                }

                // Filter in a body: validated whenever present; same
                // no-normalization rule as create.
                var filterText = payload.Filter != null ? payload.Filter.Trim() : null;
                // A null filterText means the body carried no filter. Only a filter that is
                // present is parsed and passed on to the store.
                if (filterText != null && !CandidateFilter.TryParse(filterText, out _, out var filterError))
                {
                    ResponseHelper.SendError(response, 400, "INVALID_FILTER", filterError);
                    return;
                }

                // Each argument is null when that field was not sent.
                if (!_store.Update(id, name, payload.GenreQuotaExempt, filterText, payload.TargetMinutes))
                {
                    // Update returns false both for a missing id and a failed
                    // write - told apart so a read-only box never shows "not found"
                    // for a station that exists.
                    if (_store.Get(id) != null) { SendStoreWriteFailed(response); return; }
                    ResponseHelper.SendError(response, 404, "NOT_FOUND", "Station not found: " + id);
                    return;
                }
                // The station is re-read after the update so the response reflects the stored
                // state.
                var station = _store.Get(id);
                // The logged name is null when the update did not change it.
                _logger.Info("[stations] UPDATE id={Id} name='{Name}' genreQuotaExempt={Exempt}",
                    id, name, payload.GenreQuotaExempt);
                ResponseHelper.SendSuccess(response, ToFullDto(station));
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "[stations] update {Id} failed", id);
                ResponseHelper.SendError(response, 500, "INTERNAL_ERROR", ex.Message, ex);
            }
        }

        /// <summary>DELETE .../stations/{id} - also prunes its persisted influence set
        /// via StationInfluenceStore.RemoveStation: a deleted station
        /// must not leave an orphan influence-set entry on disk.</summary>
        public void HandleDelete(string id, HttpListenerRequest request, HttpListenerResponse response)
        {
            // The same read-only gate as create is applied.
            if (!IsWritable(request, response)) return;
            try
            {
                // A false result is ambiguous in the same way as for Update, and a second Get
                // tells the two cases apart.
                if (!_store.Delete(id))
                {
                    if (_store.Get(id) != null) { SendStoreWriteFailed(response); return; }
                    ResponseHelper.SendError(response, 404, "NOT_FOUND", "Station not found: " + id);
                    return;
                }
                // Influences are pruned only after the station is deleted. This step is skipped
                // when no influence store is configured, and its result does not affect the
                // response.
                _influenceStore?.RemoveStation(id);
                _logger.Info("[stations] DELETE id={Id}", id);
                ResponseHelper.SendSuccess(response, new { ok = true });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "[stations] delete {Id} failed", id);
                ResponseHelper.SendError(response, 500, "INTERNAL_ERROR", ex.Message, ex);
            }
        }

        /// <summary>
        /// GET .../stations/{id}/influences - the station's persisted influence
        /// set. "key" is the stored row id - the query/exclude surface.
        /// </summary>
        public void HandleGetInfluences(string id, HttpListenerRequest request, HttpListenerResponse response)
        {
            // Decorates a stored row id with its title/artist display.
            object Row(string url)
            {
                // Each key is looked up in the engine separately to get its title and artist.
                var (title, artist) = _engine.GetTrackDisplay(url);
                return new { key = url, title, artist };
            }
            try
            {
                // An unknown station gets a 404 even when an influence store is present.
                var station = _store.Get(id);
                if (station == null)
                {
                    ResponseHelper.SendError(response, 404, "NOT_FOUND", "Station not found: " + id);
                    return;
                }
                // With no influence store, both sets are empty, so an existing station returns
                // empty lists.
                var (query, exclude) = _influenceStore != null
                    ? _influenceStore.GetInfluences(id)
                    : (new HashSet<string>(), new HashSet<string>());
                // Both lists are sorted by key, ignoring case, so the response order is stable
                // across calls.
                ResponseHelper.SendSuccess(response, new
                {
                    stationId = id,
                    exclude = exclude.OrderBy(u => u, StringComparer.OrdinalIgnoreCase).Select(Row).ToList(),
                    query = query.OrderBy(u => u, StringComparer.OrdinalIgnoreCase).Select(Row).ToList()
                });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "[stations] get influences {Id} failed", id);
                ResponseHelper.SendError(response, 500, "INTERNAL_ERROR", ex.Message, ex);
            }
        }

        /// <summary>
        /// DELETE .../stations/{id}/influences?url=... - remove one track from
        /// THIS station's influence set. 404 when the station is unknown or
        /// had no such track.
        /// </summary>
        public void HandleRemoveInfluence(string id, HttpListenerRequest request, HttpListenerResponse response)
        {
            if (!IsWritable(request, response)) return;
            try
            {
                // The station must exist before the query string is examined, so an unknown id is
                // a 404 even when url is missing.
                var station = _store.Get(id);
                if (station == null)
                {
                    ResponseHelper.SendError(response, 404, "NOT_FOUND", "Station not found: " + id);
                    return;
                }
                // ParseQueryString URL-decodes the parameter, so the value compared against the
                // store is the decoded track key.
                var url = HttpUtility.ParseQueryString(request.Url.Query)["url"];
                if (string.IsNullOrEmpty(url))
                {
                    ResponseHelper.SendError(response, 400, "INVALID_REQUEST", "url query parameter required");
                    return;
                }
                // A missing influence store and a track that is not in the set both produce the
                // same 404.
                if (_influenceStore == null || !_influenceStore.RemoveTrack(id, url))
                {
                    ResponseHelper.SendError(response, 404, "NOT_FOUND", "No influence entry for that track");
                    return;
                }
                _logger.Info("[stations] influence removed id={Id} url={Url}", id, url);
                ResponseHelper.SendSuccess(response, new { ok = true, stationId = id, url });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "[stations] remove influence {Id} failed", id);
                ResponseHelper.SendError(response, 500, "INTERNAL_ERROR", ex.Message, ex);
            }
        }

        /// <summary>
        /// POST .../stations/{id}/play - build a session from the stored seeds
        /// and start it. Honors AutoQ-active (409 AUTOQ_DISABLED).
        /// </summary>
        public void HandlePlay(string id, HttpListenerRequest request, HttpListenerResponse response)
        {
            // The gates run in order: read-only, then native queue access, then party mode. Each
            // one returns early when it fails.
            if (!IsWritable(request, response)) return;
            if (!AccessControl.CheckNativeQueueAccess(_settings, response)) return;
            // The Shuffle permission is required only while party mode is active and only when
            // access control is configured.
            if ((_partyState?.IsActive ?? false) && _access != null && !_access.CheckAccess(ActionCategory.Shuffle, request, response))
                return;

            // AutoQ is HUB-WIDE - a station is just a mix you play in it; there
            // is no server-side radio loop.
            if (!(_settings?.AutoQ?.Enabled ?? false))
            {
                // Null settings or a null AutoQ section count as disabled.
                ResponseHelper.SendError(response, 409, "AUTOQ_DISABLED",
                    "Enable AutoQ before playing a station");
                return;
            }

            try
            {
                var station = _store.Get(id);
                if (station == null)
                {
                    ResponseHelper.SendError(response, 404, "NOT_FOUND", "Station not found: " + id);
                    return;
                }

                // The value returned by PlayStation is echoed to the client as queued and written
                // to the log.
                var seeded = _engine.PlayStation(station);
                // Settings are saved after the engine has started the station. A failed save only
                // logs a warning, and the play still succeeds.
                PersistSettings();
                _logger.Info("[stations] PLAY id={Id} name='{Name}' queued={Queued}", id, station.Name, seeded);
                ResponseHelper.SendSuccess(response, new
                {
                    message = "Station playing",
                    name = station.Name,
                    flow = station.Flow,
                    seeds = station.SeedUrls.Count,
                    queued = seeded
                });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "[stations] play {Id} failed", id);
                ResponseHelper.SendError(response, 500, "INTERNAL_ERROR", ex.Message, ex);
            }
        }

        // ---- Helpers ----

        /// <summary>
        /// 500 for a station-store write that could not reach disk (read-only box,
        /// missing/misconfigured folder).
        /// </summary>
        private static void SendStoreWriteFailed(HttpListenerResponse response)
        {
            // The message tells the client that nothing was changed, matching the store's null or
            // false result.
            ResponseHelper.SendError(response, 500, "STORE_WRITE_FAILED",
                "The station could not be saved — the station file could not be written. Nothing was changed.");
        }

        /// <summary>
        /// Returns false once the 403 has already been sent, so callers only need to return.
        /// </summary>
        private bool IsWritable(HttpListenerRequest request, HttpListenerResponse response)
        {
            if (AccessControl.IsReadOnlyFor(_settings, request))
            {
                ResponseHelper.SendError(response, 403, "FORBIDDEN", "API is in read-only mode");
                return false;
            }
            return true;
        }

        private void PersistSettings()
        {
            // A null settings object skips saving entirely. When Save returns false, only a
            // warning is written and the caller carries on.
            if (_settings != null && !_settings.Save(_settings.SettingsPath))
                _logger.Warn("Station play PickMode save refused - persisting skipped, in-memory state unaffected");
        }

        /// <summary>
        /// The summary carries only a seed count, with 0 when SeedUrls is null, and has no journey
        /// block. A null filter is sent as an empty string.
        /// </summary>
        private static object ToSummaryDto(Station s) => new
        {
            id = s.Id,
            name = s.Name,
            flow = s.Flow,
            seedCount = s.SeedUrls?.Count ?? 0,
            createdAt = s.CreatedAt,
            updatedAt = s.UpdatedAt,
            genreQuotaExempt = s.GenreQuotaExempt,
            filter = s.Filter ?? "",
            targetMinutes = s.TargetMinutes,
            mood = s.Mood
        };

        /// <summary>
        /// Null lists and a null filter are replaced with empty values, so clients never receive
        /// null for seedUrls, filter or waypoints.
        /// </summary>
        private static object ToFullDto(Station s) => new
        {
            id = s.Id,
            name = s.Name,
            flow = s.Flow,
            seedUrls = s.SeedUrls ?? new List<string>(),
            createdAt = s.CreatedAt,
            updatedAt = s.UpdatedAt,
            genreQuotaExempt = s.GenreQuotaExempt,
            filter = s.Filter ?? "",
            targetMinutes = s.TargetMinutes,
            mood = s.Mood,
            // Null for every non-journey station.
            journey = s.Journey == null ? null : new
            {
                waypoints = s.Journey.Waypoints ?? new List<string>(),
                fresh = s.Journey.Fresh,
                targetMinutes = s.Journey.TargetMinutes
            }
        };

        // ---- Request DTOs ----

        private class StationCreateRequest
        {
            /// <summary>
            /// Required for every create. It is trimmed before being stored.
            /// </summary>
            public string Name { get; set; }
            public string Flow { get; set; }
            /// <summary>
            /// Stored exactly as sent, in plain creates only.
            /// </summary>
            public List<string> SeedUrls { get; set; }
            public bool? GenreQuotaExempt { get; set; }
            public string Filter { get; set; }
            /// <summary>
            /// When non-null, the create becomes a journey create, and seedUrls, the top-level
            /// targetMinutes and mood are then ignored.
            /// </summary>
            public JourneyDto Journey { get; set; }
            /// <summary>
            /// Null means unlimited. Any value that is sent must be in the range 1..1440.
            /// </summary>
            public int? TargetMinutes { get; set; }
            public string Mood { get; set; }
        }

        private class JourneyDto
        {
            /// <summary>
            /// Between 2 and 5 track URLs, in route order, each of which must already be scanned.
            /// </summary>
            public List<string> Waypoints { get; set; }
            /// <summary>
            /// Defaults to true when omitted.
            /// </summary>
            public bool? Fresh { get; set; }
            public int? TargetMinutes { get; set; }
        }

        /// <summary>
        /// Every field is optional, but at least one usable field must be present, and null marks a
        /// field that was not sent.
        /// </summary>
        private class StationUpdateRequest
        {
            public string Name { get; set; }
            public bool? GenreQuotaExempt { get; set; }
            public string Filter { get; set; }
            /// <summary>
            /// 0 means unlimited and 1..1440 are minutes; any other value gets a 400.
            /// </summary>
            public int? TargetMinutes { get; set; }
        }
    }
}
