/*
 * Serves the undo REST endpoints on top of a host-installed action journal and undo performer,
 * which are held in static properties. GET reports the journal's current undoable offer, or
 * available=false when there is none, without applying any gate. POST runs a fixed chain of
 * refusals before applying anything: history switched off, host not ready, malformed expectedId,
 * nothing to undo, offer id mismatch, kind hidden by settings, then the per-kind access gate. Only
 * then does it ask the performer to undo that exact offer id. A null result or a failed result is
 * turned into a 409 or 500 error.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.Json;
using ZalreRio.Core;

namespace ZalreRio.REST.Handlers
{
    /// <summary>
    /// GET /api/undo and POST /api/undo/last.
    /// GET is ungated and read-only; POST re-checks the current offer and gates per kind.
    /// </summary>
    public class UndoHandler
    {
        private static readonly Core.Logger _logger = HubLogger.GetLogger("Actions");
        private readonly AccessControl _accessControl;
        private readonly HubSettings _settings;

        public UndoHandler(AccessControl accessControl = null, HubSettings settings = null)
        {
            _accessControl = accessControl;
            _settings = settings;
        }

        /// <summary>TEST ONLY, do not set in production. Runs after the access gate and before the
        /// undo is applied.</summary>
        internal static Action AfterGateForTests { get; set; }

        /// <summary>The host-owned action journal. Null until the host installs it.</summary>
        public static ActionJournal Journal { get; set; }

        /// <summary>The host's undo performer. Null until the host installs it.</summary>
        public static UndoPerformer Performer { get; set; }

        /// <summary>
        /// Reports the current offer without changing state; the same offer can be read repeatedly
        /// until something else changes the journal.
        /// </summary>
        public void GetUndo(HttpListenerRequest request, HttpListenerResponse response)
        {
            // Set before any branch, so the 404 and 503 replies also carry no-store.
            response.Headers["Cache-Control"] = "no-store";
            if (HistoryDisabled(response))
                return;
            // Read into a local once so a host swapping the static mid-request cannot change the
            // null check's outcome.
            var journal = Journal;
            if (journal == null)
            {
                SendNotReady(response);
                return;
            }
            var offer = journal.PeekUndoable();
            if (offer == null)
            {
                ResponseHelper.SendSuccess(response, new { available = false });
                return;
            }
            ResponseHelper.SendSuccess(response, new
            {
                available = true,
                actionId = offer.Id,
                kind = Camel(offer.Kind),
                description = offer.Description
            });
        }

        /// <summary>
        /// Every refusal path sends its own error response and returns, so each request gets
        /// exactly one reply.
        /// </summary>
        public void PostUndo(HttpListenerRequest request, HttpListenerResponse response)
        {
            if (HistoryDisabled(response))
                return;
            // Both statics are copied to locals for the same reason as in GetUndo; POST needs both
            // installed.
            var journal = Journal;
            var performer = Performer;
            if (journal == null || performer == null)
            {
                SendNotReady(response);
                return;
            }

            // The body is parsed before the journal is consulted, so a malformed expectedId gets
            // 400 even when there is nothing to undo.
            if (!TryReadExpectedId(request, response, out long? expectedId))
                return;

            // 1. Nothing undoable: 409.
            var offer = journal.PeekUndoable();
            if (offer == null)
            {
                _logger.Debug("Undo refused: NOTHING_TO_UNDO");
                ResponseHelper.SendError(response, 409, "NOTHING_TO_UNDO",
                    "There is nothing to undo.", false);
                return;
            }

            // 2. Offer moved on: refresh, never apply.
            if (expectedId.HasValue && expectedId.Value != offer.Id)
            {
                // An omitted or null expectedId skips this comparison, so such a caller undoes
                // whatever is current; e.g. expectedId 7 against offer #9 is refused.
                _logger.Debug("Undo refused: UNDO_CHANGED (caller expected #{Expected}, offer is {Kind} #{Id})",
                    expectedId.Value, offer.Kind, offer.Id);
                SendChanged(response);
                return;
            }

            // 3. Kind disabled in settings.
            if (Disabled(offer.Kind, response))
                return;

            // 4. Per-kind REST gate.
            if (!Allowed(offer.Kind, request, response))
            {
                // The gate has already written its own error response; its status code is only
                // read back here for the log.
                _logger.Debug("Undo refused: {Kind} gate denied (status {Status})", offer.Kind, response.StatusCode);
                return;
            }

            // Placed between the gate and the apply so a test can change the journal in that
            // window and exercise the null-result branch.
            AfterGateForTests?.Invoke();

            // 5. Apply the undo for the checked offer.
            var result = performer.UndoLast(offer.Id);

            // 6. The offer is no longer current: refresh.
            if (result == null)
            {
                // Passing offer.Id to UndoLast lets the performer report, by returning null, that
                // the checked offer was replaced after the gate ran.
                _logger.Debug("Undo refused: UNDO_CHANGED (checked {Kind} #{Id}, offer moved on)", offer.Kind, offer.Id);
                SendChanged(response);
                return;
            }

            // 7. Not done: 500.
            if (!result.Done)
            {
                _logger.Debug("Undo failed: UNDO_FAILED for {Kind}: {Message}", offer.Kind, result.Message);
                ResponseHelper.SendError(response, 500, "UNDO_FAILED", result.Message, false);
                return;
            }

            _logger.Info("Undo over REST: {Message}", result.Message);
            // result.Kind is nullable; when it has no value, the reply's undone field is null.
            ResponseHelper.SendSuccess(response, new { message = result.Message, undone = result.Kind.HasValue ? Camel(result.Kind.Value) : null });
        }

        /// <summary>Per-kind REST gate. Queue checks three category names; Mute reuses
        /// PlayerVolume. A kind without a category is refused with ACCESS_DENIED.</summary>
        private bool Allowed(UndoKind kind, HttpListenerRequest request, HttpListenerResponse response)
        {
            // With no access control configured, every kind passes.
            if (_accessControl == null)
                return true;

            switch (kind)
            {
                case UndoKind.Queue:
                    // A queue undo can add, remove or reorder entries, so all three categories
                    // must pass; the && chain stops at the first one that returns false.
                    return _accessControl.CheckAccess(ActionCategory.QueueAdd, request, response)
                        && _accessControl.CheckAccess(ActionCategory.QueueRemove, request, response)
                        && _accessControl.CheckAccess(ActionCategory.QueueReorder, request, response);
                case UndoKind.Volume:
                case UndoKind.Mute:
                    return _accessControl.CheckAccess(ActionCategory.PlayerVolume, request, response);
                case UndoKind.Skip:
                    return _accessControl.CheckAccess(ActionCategory.PlayerPlayback, request, response);
                case UndoKind.Ban:
                    return _accessControl.CheckAccess(ActionCategory.Shuffle, request, response);
                case UndoKind.Rating:
                case UndoKind.Love:
                    return _accessControl.CheckAccess(ActionCategory.LibraryTags, request, response);
                // Any kind not listed, including values added to UndoKind later, is refused here
                // rather than passed through.
                default:
                    _logger.Warn("Undo refused: no access category for {Kind}", kind);
                    ResponseHelper.SendError(response, 403, "ACCESS_DENIED",
                        "This action cannot be undone over the API.", false);
                    return false;
            }
        }

        /// <summary>Returns true when undo history itself is disabled, after sending NOT_FOUND.</summary>
        private bool HistoryDisabled(HttpListenerResponse response)
        {
            // The != true comparison treats missing settings the same as a false flag: history
            // stays enabled.
            if (_settings?.ApiDisableUndoHistory != true)
                return false;

            _logger.Debug("Undo refused: NOT_FOUND, Undo history API is disabled");
            ResponseHelper.SendError(response, 404, "NOT_FOUND", "Undo history API is disabled", false);
            return true;
        }

        /// <summary>Returns true when the offered kind's settings flag hides it, after sending
        /// NOT_FOUND.</summary>
        private bool Disabled(UndoKind kind, HttpListenerResponse response)
        {
            // With no settings, no kind is hidden.
            if (_settings == null)
                return false;

            // Only Love and Rating have a hiding flag; every other kind falls through with hide
            // still null.
            string hide = null;
            if (kind == UndoKind.Love && _settings.ApiDisableLoved)
                hide = "Love feature is disabled";
            else if (kind == UndoKind.Rating && _settings.ApiDisableRatings)
                hide = "Ratings feature is disabled";
            if (hide == null)
                return false;

            _logger.Debug("Undo refused: NOT_FOUND, {Kind} is disabled", kind);
            ResponseHelper.SendError(response, 404, "NOT_FOUND", hide, false);
            return true;
        }

        /// <summary>Absent, null, or a whole number; anything else is INVALID_REQUEST. A parse
        /// failure sends INVALID_REQUEST itself and returns false.</summary>
        private static bool TryReadExpectedId(HttpListenerRequest request, HttpListenerResponse response, out long? expectedId)
        {
            expectedId = null;
            Dictionary<string, object> body;
            try
            {
                // Any exception from reading or parsing is turned into a 400 whose message
                // includes the exception text.
                body = ResponseHelper.ReadJson<Dictionary<string, object>>(request);
            }
            catch (Exception e)
            {
                _logger.Debug("Undo refused: INVALID_REQUEST, unreadable body: {Error}", e.Message);
                ResponseHelper.SendError(response, 400, "INVALID_REQUEST", "Invalid JSON: " + e.Message, false);
                return false;
            }

            // A null body, a missing key and a raw null all leave expectedId null and count as
            // success.
            if (body == null || !body.TryGetValue("expectedId", out var raw) || raw == null)
                return true;

            // Values arrive as JsonElement when the dictionary is deserialized by
            // System.Text.Json; any other runtime type falls to the rejection below.
            if (raw is JsonElement element)
            {
                // TryGetInt64 fails for fractions and for values outside the long range, so 3.5 or
                // 1e30 are rejected, while 3 yields 3.
                if (element.ValueKind == JsonValueKind.Number && element.TryGetInt64(out long id))
                {
                    expectedId = id;
                    return true;
                }
                // An explicit JSON null is accepted as "no expectation".
                if (element.ValueKind == JsonValueKind.Null)
                    return true;
            }

            // Reached for strings, booleans, objects, arrays and numbers that are not whole, e.g.
            // "5" or 5.5.
            _logger.Debug("Undo refused: INVALID_REQUEST, expectedId is not a whole number");
            ResponseHelper.SendError(response, 400, "INVALID_REQUEST",
                "expectedId must be a whole number.", false);
            return false;
        }

        /// <summary>
        /// Shared by the mismatch check and the null-result branch so the client gets the same 409
        /// for both.
        /// </summary>
        private static void SendChanged(HttpListenerResponse response)
        {
            ResponseHelper.SendError(response, 409, "UNDO_CHANGED",
                "Something else happened first — open Undo again", false);
        }

        /// <summary>
        /// Used while Journal (or, for POST, Performer) has not yet been installed by the host.
        /// </summary>
        private static void SendNotReady(HttpListenerResponse response)
        {
            ResponseHelper.SendError(response, 503, "NOT_READY",
                "ZalreRio is starting up. Try again in a moment.", false);
        }

        /// <summary>Camel case of a kind name; "Skip" becomes "skip".</summary>
        internal static string Camel(object value)
        {
            // A null value yields an empty string, which is returned unchanged.
            string name = value == null ? string.Empty : value.ToString();
            // Only the first character is lowered, so "QueueAdd" becomes "queueAdd".
            return name.Length == 0 ? name : char.ToLowerInvariant(name[0]) + name.Substring(1);
        }
    }
}
