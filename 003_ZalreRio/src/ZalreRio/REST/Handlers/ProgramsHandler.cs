/*
 * Serves HTTP requests to list, create, read, update, delete and play Programs, each an ordered
 * list of entries naming a Station with an optional dwell in tracks or minutes. Write paths go
 * through IsWritable first. Create and update then read and deserialize the body and check it with
 * ValidateEntries against the StationStore. Only after that do they convert the entry DTOs with
 * ToEntries and hand them to ProgramStore. Play also checks party access and the AutoQ setting,
 * then passes the program to AutoQEngine and saves settings. Outcomes go out through
 * ResponseHelper as anonymous-object payloads, or as 400, 403, 404, 409 and 500 errors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.Json;
using ZalreRio.Core;
using ZalreRio.Core.Stations;

namespace ZalreRio.REST.Handlers
{
    /// <summary>
    /// Programs — an ordered, dwell-based schedule of Stations.
    /// CRUD + Play; a Program is a schedule container and is never "current"
    /// — no Complete / Recycle.
    /// Writes are refused at the rest layer while read-only; Play is
    /// access-checked for a Non-host while a party is active.
    /// </summary>
    public class ProgramsHandler
    {
        /// <summary>
        /// One logger is shared by all instances, since the field is static.
        /// </summary>
        private static readonly Logger _logger = HubLogger.GetLogger("ProgramsHandler");
        private readonly ProgramStore _store;
        /// <summary>
        /// Used only by ValidateEntries, to confirm each stationId names a stored Station.
        /// </summary>
        private readonly StationStore _stationStore;
        /// <summary>
        /// Used only by HandlePlay.
        /// </summary>
        private readonly AutoQEngine _engine;
        /// <summary>
        /// Not null-checked: HandlePlay treats a null value as AutoQ disabled, and PersistSettings
        /// skips saving when it is null.
        /// </summary>
        private readonly HubSettings _settings;
        /// <summary>
        /// Together with _partyState, may be null; HandlePlay then skips the party access check.
        /// </summary>
        private readonly AccessControl _access;
        private readonly PartyModeState _partyState;

        public ProgramsHandler(ProgramStore store, StationStore stationStore, AutoQEngine engine,
            HubSettings settings, AccessControl access, PartyModeState partyState)
        {
            // Only the store, station store and engine are required; the other three arguments are
            // kept even when null.
            _store = store ?? throw new ArgumentNullException(nameof(store));
            _stationStore = stationStore ?? throw new ArgumentNullException(nameof(stationStore));
            _engine = engine ?? throw new ArgumentNullException(nameof(engine));
            _settings = settings;
            _access = access;
            _partyState = partyState;
        }

        /// <summary>GET /api/programs — summaries (entry count, no entries body).</summary>
        public void HandleList(HttpListenerRequest request, HttpListenerResponse response)
        {
            try
            {
                var all = _store.List();
                // The explicit type arguments are needed because ToSummaryDto returns object, so
                // the method group alone does not fix TResult.
                var items = all.Select<Program, object>(ToSummaryDto).ToList();
                // The count comes from the store's list, so it matches the number of summaries
                // sent.
                ResponseHelper.SendSuccess(response, new { count = all.Count, programs = items });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "[programs] list failed");
                ResponseHelper.SendError(response, 500, "INTERNAL_ERROR", ex.Message, ex);
            }
        }

        /// <summary>POST /api/programs — create. Body: { name, entries: [...] }.</summary>
        public void HandleCreate(HttpListenerRequest request, HttpListenerResponse response)
        {
            // This check runs outside the try, so an exception thrown by it does not reach the 500
            // handler below.
            if (!IsWritable(request, response))
            {
                return;
            }

            try
            {
                // Passes 1048576 (1 MiB) to ReadRequestBody; an empty result is answered with 400
                // just below.
                var body = ResponseHelper.ReadRequestBody(request, 1048576);
                if (string.IsNullOrEmpty(body))
                {
                    ResponseHelper.SendError(response, 400, "INVALID_REQUEST", "Request body required");
                    return;
                }

                ProgramCreateRequest parsed;
                try
                {
                    // Only JsonException becomes INVALID_JSON; any other failure here falls
                    // through to the outer 500 handler.
                    parsed = JsonSerializer.Deserialize<ProgramCreateRequest>(body, Core.JsonOptions.Read);
                }
                catch (JsonException ex)
                {
                    ResponseHelper.SendError(response, 400, "INVALID_JSON", ex.Message);
                    return;
                }

                // parsed is null when the body is the JSON literal null, so that case is also
                // reported as a missing name or entries.
                if (parsed == null || string.IsNullOrWhiteSpace(parsed.Name)
                    || parsed.Entries == null || parsed.Entries.Count == 0)
                {
                    ResponseHelper.SendError(response, 400, "INVALID_REQUEST",
                        "name and entries (at least one) are required");
                    return;
                }

                // Validation runs before the store is touched, so a rejected entry leaves nothing
                // written.
                var entryError = ValidateEntries(parsed.Entries, out var warnings);
                if (entryError != null)
                {
                    ResponseHelper.SendError(response, 400, "INVALID_ENTRY", entryError);
                    return;
                }

                // Only the name is trimmed; stationIds are stored exactly as sent.
                var program = _store.Create(parsed.Name.Trim(), ToEntries(parsed.Entries));
                _logger.Info("[programs] CREATE name='{Name}' id={Id} entries={Count}",
                    program.Name, program.Id, program.Entries.Count);
                ResponseHelper.SendSuccess(response, WithWarnings(program, warnings));
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "[programs] create failed");
                ResponseHelper.SendError(response, 500, "INTERNAL_ERROR", ex.Message, ex);
            }
        }

        /// <summary>GET /api/programs/{id} — full entries.</summary>
        public void HandleGet(string id, HttpListenerRequest request, HttpListenerResponse response)
        {
            try
            {
                var program = _store.Get(id);
                if (program == null)
                {
                    ResponseHelper.SendError(response, 404, "NOT_FOUND", $"Program not found: {id}");
                    return;
                }

                ResponseHelper.SendSuccess(response, ToFullDto(program));
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "[programs] get {Id} failed", id);
                ResponseHelper.SendError(response, 500, "INTERNAL_ERROR", ex.Message, ex);
            }
        }

        /// <summary>PUT /api/programs/{id} — update name / replace entries.</summary>
        public void HandleUpdate(string id, HttpListenerRequest request, HttpListenerResponse response)
        {
            if (!IsWritable(request, response))
            {
                return;
            }

            try
            {
                var body = ResponseHelper.ReadRequestBody(request, 1048576);
                if (string.IsNullOrEmpty(body))
                {
                    ResponseHelper.SendError(response, 400, "INVALID_REQUEST", "Request body required");
                    return;
                }

                ProgramUpdateRequest parsed;
                try
                {
                    parsed = JsonSerializer.Deserialize<ProgramUpdateRequest>(body, Core.JsonOptions.Read);
                }
                catch (JsonException ex)
                {
                    ResponseHelper.SendError(response, 400, "INVALID_JSON", ex.Message);
                    return;
                }

                // A whitespace-only name counts as absent, so {"name":"  "} with no entries gets
                // the 400 below rather than a blank rename.
                var name = parsed != null && !string.IsNullOrWhiteSpace(parsed.Name)
                    ? parsed.Name.Trim() : null;
                if (parsed == null || (name == null && parsed.Entries == null))
                {
                    ResponseHelper.SendError(response, 400, "INVALID_REQUEST",
                        "name and/or entries is required");
                    return;
                }

                // Starts empty so WithWarnings has a list when entries are omitted;
                // ValidateEntries replaces it through its out parameter when entries are present.
                var warnings = new List<string>();
                if (parsed.Entries != null)
                {
                    var entryError = ValidateEntries(parsed.Entries, out warnings);
                    if (entryError != null)
                    {
                        ResponseHelper.SendError(response, 400, "INVALID_ENTRY", entryError);
                        return;
                    }
                }

                // Null is passed for whichever of name or entries was not supplied, and a false
                // result is reported as 404.
                if (!_store.Update(id, name, parsed.Entries != null ? ToEntries(parsed.Entries) : null))
                {
                    ResponseHelper.SendError(response, 404, "NOT_FOUND", $"Program not found: {id}");
                    return;
                }

                // Re-reads the program so the response shows the stored state after the update.
                var updated = _store.Get(id);
                // The logged name is null when only entries were sent.
                _logger.Info("[programs] UPDATE id={Id} name='{Name}'", id, name);
                ResponseHelper.SendSuccess(response, WithWarnings(updated, warnings));
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "[programs] update {Id} failed", id);
                ResponseHelper.SendError(response, 500, "INTERNAL_ERROR", ex.Message, ex);
            }
        }

        /// <summary>DELETE /api/programs/{id}.</summary>
        public void HandleDelete(string id, HttpListenerRequest request, HttpListenerResponse response)
        {
            if (!IsWritable(request, response))
            {
                return;
            }

            try
            {
                if (!_store.Delete(id))
                {
                    ResponseHelper.SendError(response, 404, "NOT_FOUND", $"Program not found: {id}");
                    return;
                }

                _logger.Info("[programs] DELETE id={Id}", id);
                ResponseHelper.SendSuccess(response, new { success = true });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "[programs] delete {Id} failed", id);
                ResponseHelper.SendError(response, 500, "INTERNAL_ERROR", ex.Message, ex);
            }
        }

        /// <summary>
        /// POST /api/programs/{id}/play — start the engine on a Program.
        /// AutoQ must be ON (409 AUTOQ_DISABLED). Access-checked while a party
        /// is active.
        /// </summary>
        public void HandlePlay(string id, HttpListenerRequest request, HttpListenerResponse response)
        {
            // The order of checks sets which error a caller sees: read-only gives 403 before party
            // access, AutoQ state or program existence are looked at.
            if (!IsWritable(request, response))
            {
                return;
            }

            // While a party is active the request must pass the access check.
            if (_partyState != null && _partyState.IsActive && _access != null
                && !_access.CheckAccess(ActionCategory.Shuffle, request, response))
            {
                return;
            }

            // A missing settings object or AutoQ section counts as disabled.
            if (!(_settings?.AutoQ?.Enabled ?? false))
            {
                ResponseHelper.SendError(response, 409, "AUTOQ_DISABLED",
                    "Enable AutoQ before playing a program");
                return;
            }

            try
            {
                var program = _store.Get(id);
                if (program == null)
                {
                    ResponseHelper.SendError(response, 404, "NOT_FOUND", "No program with that id");
                    return;
                }

                // A negative result means no entry names an existing Station.
                var queued = _engine.PlayProgram(program);
                // Zero queued is still treated as a successful start; only a negative count is
                // refused.
                if (queued < 0)
                {
                    ResponseHelper.SendError(response, 409, "PROGRAM_EMPTY",
                        "No entry references an existing station");
                    return;
                }

                // Settings are saved only after a successful play; a refused save is logged and
                // does not change the response.
                PersistSettings();
                _logger.Info("[programs] PLAY id={Id} name='{Name}' queued={Queued}",
                    id, program.Name, queued);
                // entries is the program's full entry count, which can differ from the queued
                // figure the engine returned.
                ResponseHelper.SendSuccess(response, new
                {
                    message = "Program started",
                    name = program.Name,
                    entries = program.Entries.Count,
                    queued
                });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "[programs] play {Id} failed", id);
                ResponseHelper.SendError(response, 500, "INTERNAL_ERROR", ex.Message, ex);
            }
        }

        /// <summary>
        /// Shared-path guard — writes are refused outright when the request
        /// is read-only.
        /// </summary>
        private bool IsWritable(HttpListenerRequest request, HttpListenerResponse response)
        {
            // A read-only request ends with a 403 already sent, and callers must return when this
            // gives false.
            if (AccessControl.IsReadOnlyFor(_settings, request))
            {
                ResponseHelper.SendError(response, 403, "FORBIDDEN",
                    "API is in read-only mode");
                return false;
            }
            return true;
        }

        private void PersistSettings()
        {
            // Save reports failure through its bool result rather than an exception, so the
            // failure is logged as a warning here.
            if (_settings != null && !_settings.Save(_settings.SettingsPath))
            {
                _logger.Warn("Program play PickMode save refused - persisting skipped, " +
                             "in-memory state unaffected");
            }
        }

        /// <summary>
        /// Validates a program's entries: every stationId must reference an
        /// existing Station; at most one of dwellTracks/dwellMinutes and a
        /// positive dwell when present; a mid-program entry with no dwell is a
        /// warning (entries after it never play), not a rejection.
        /// </summary>
        private string ValidateEntries(List<ProgramEntryDto> entries, out List<string> warnings)
        {
            // Returns the first error as a message naming the entry index and stops there.
            // Warnings gathered before that point are dropped, because callers return on an error.
            warnings = new List<string>();
            for (int i = 0; i < entries.Count; i++)
            {
                var e = entries[i];
                // A blank stationId short-circuits before the store lookup; each entry costs one
                // StationStore.Get.
                if (string.IsNullOrWhiteSpace(e.StationId) || _stationStore.Get(e.StationId) == null)
                {
                    return $"entry {i}: unknown stationId '{e.StationId}'";
                }

                // Both dwell fields set is refused, but neither set is allowed.
                if (e.DwellTracks.HasValue && e.DwellMinutes.HasValue)
                {
                    return $"entry {i}: at most one of dwellTracks/dwellMinutes";
                }

                // Zero counts as not positive: dwellTracks 0 or dwellMinutes 0 is rejected.
                if ((e.DwellTracks.HasValue && e.DwellTracks.Value <= 0)
                    || (e.DwellMinutes.HasValue && e.DwellMinutes.Value <= 0))
                {
                    return $"entry {i}: dwell must be positive";
                }

                // The last entry may lack a dwell without a warning. For example, [A with no
                // dwell, B with dwellTracks 3] warns for entry 0 only, while [A with dwellTracks
                // 3, B with no dwell] gives no warning.
                if (!e.DwellTracks.HasValue && !e.DwellMinutes.HasValue && i < entries.Count - 1)
                {
                    warnings.Add($"entry {i} has no dwell — entries after it never play");
                }
            }

            return null;
        }

        /// <summary>
        /// A null Entries list is reported as 0 entries rather than failing.
        /// </summary>
        private static object ToSummaryDto(Program p) => new
        {
            id = p.Id,
            name = p.Name,
            entries = p.Entries?.Count ?? 0,
            createdAt = p.CreatedAt,
            updatedAt = p.UpdatedAt
        };

        /// <summary>
        /// Same shape as the no-warnings case of WithWarnings; the entries projection is lazy and
        /// is enumerated when the response is serialized.
        /// </summary>
        private static object ToFullDto(Program p) => new
        {
            id = p.Id,
            name = p.Name,
            entries = (p.Entries ?? new List<ProgramEntry>()).Select(e => new
            {
                stationId = e.StationId,
                dwellTracks = e.DwellTracks,
                dwellMinutes = e.DwellMinutes
            }),
            entryCount = p.Entries?.Count ?? 0,
            createdAt = p.CreatedAt,
            updatedAt = p.UpdatedAt
        };

        /// <summary>Full-program response, carrying any mid-program-dwell warnings.</summary>
        private static object WithWarnings(Program p, List<string> warnings)
        {
            // Repeats the ToFullDto projection with a concrete anonymous type so its members can
            // be read below, and a change to one shape should be made in both.
            var dto = new
            {
                id = p.Id,
                name = p.Name,
                entries = (p.Entries ?? new List<ProgramEntry>()).Select(e => new
                {
                    stationId = e.StationId,
                    dwellTracks = e.DwellTracks,
                    dwellMinutes = e.DwellMinutes
                }),
                entryCount = p.Entries?.Count ?? 0,
                createdAt = p.CreatedAt,
                updatedAt = p.UpdatedAt
            };

            // With no warnings the warnings key is left out of the response entirely, rather than
            // sent as an empty array.
            if (warnings == null || warnings.Count == 0)
            {
                return dto;
            }

            // Anonymous types cannot gain members, so a second object is built that copies every
            // field and adds warnings.
            return new
            {
                id = dto.id,
                name = dto.name,
                entries = dto.entries,
                entryCount = dto.entryCount,
                createdAt = dto.createdAt,
                updatedAt = dto.updatedAt,
                warnings
            };
        }

        /// <summary>
        /// Copies each DTO field by field into a new ProgramEntry, keeping order, so the stored
        /// entries share nothing with the request objects.
        /// </summary>
        private static List<ProgramEntry> ToEntries(List<ProgramEntryDto> dtos)
            => dtos.Select(d => new ProgramEntry
            {
                StationId = d.StationId,
                DwellTracks = d.DwellTracks,
                DwellMinutes = d.DwellMinutes
            }).ToList();

        /// <summary>
        /// Bound from request JSON through Core.JsonOptions.Read; the nullable ints let an omitted
        /// dwell be told apart from an explicit 0.
        /// </summary>
        private class ProgramEntryDto
        {
            public string StationId { get; set; }
            public int? DwellTracks { get; set; }
            public int? DwellMinutes { get; set; }
        }

        /// <summary>
        /// Create requires both a non-blank name and at least one entry, as HandleCreate checks.
        /// </summary>
        private class ProgramCreateRequest
        {
            public string Name { get; set; }
            public List<ProgramEntryDto> Entries { get; set; }
        }

        /// <summary>
        /// Same shape as the create request, but HandleUpdate needs only one of the two fields, and
        /// a null field is passed on as unchanged.
        /// </summary>
        private class ProgramUpdateRequest
        {
            public string Name { get; set; }
            public List<ProgramEntryDto> Entries { get; set; }
        }
    }
}
