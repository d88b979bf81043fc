/*
 * Serves the custom-field providers over REST. Every public handler first answers 403 when the
 * hub's custom-field flag is off, then looks the provider up by id in the manager and replies with
 * JSON. Retag and Clear write: before calling the manager they apply, in order, the smfm
 * retirement check, the read-only library-tags setting, the optional access control and the
 * provider lookup. Config only ever refuses. TrackScores reads one track's raw scores from the
 * smfm provider.
 */
using System;
using System.Linq;
using System.Net;
using System.Web;
using ZalreRio.Core;
using ZalreRio.Core.CustomFields;

namespace ZalreRio.REST.Handlers
{
    /// <summary>
    /// Handlers for the custom-field writer ("the bags"): list/coverage/retag/clear per tag provider plus
    /// the SMFM provider's score browser. The whole facility is gated on the hub-level Enabled flag
    /// (customFields.enabled).
    /// </summary>
    internal class CustomFieldsHandlers
    {
        private static readonly Logger _logger = HubLogger.GetLogger("Fields");
        private readonly Core.CustomFields.CustomFieldManager _manager;
        private readonly HubSettings _settings;
        private readonly AccessControl _access;

        public CustomFieldsHandlers(Core.CustomFields.CustomFieldManager manager, HubSettings settings, AccessControl access)
        {
            _manager = manager;
            _settings = settings;
            _access = access;
        }

        private bool FacilityOff(HttpListenerResponse response)
        {
            // Null settings or a null CustomFields section count as disabled, so the facility
            // stays off unless the flag is explicitly true.
            if (_settings?.CustomFields?.Enabled ?? false) return false;
            ResponseHelper.SendError(response, 403, "FIELDS_DISABLED", "Custom-field facility is disabled — enable it in Settings -> Labs (customFields.enabled)");
            return true;
        }

        public void GetProviders(HttpListenerRequest request, HttpListenerResponse response)
        {
            if (FacilityOff(response)) return;
            // Select is deferred, so each provider's GetCoverage runs only when this sequence is
            // enumerated, not on this line.
            var list = _manager.Providers.Select(p =>
            {
                var cov = p.GetCoverage();
                return new
                {
                    id = p.Id,
                    displayName = p.DisplayName,
                    enabled = p.Enabled,
                    targets = p.Targets.Select(t => new { field = t.Field, name = t.Name }),
                    coverage = new { total = cov.Total, withData = cov.WithData }
                };
            });
            ResponseHelper.SendSuccess(response, new { providers = list });
        }

        public void GetCoverage(HttpListenerRequest request, HttpListenerResponse response, string providerId)
        {
            if (FacilityOff(response)) return;
            var p = _manager.GetProvider(providerId);
            if (p == null) { ResponseHelper.SendError(response, 404, "NO_PROVIDER", $"Unknown provider '{providerId}'"); return; }
            var cov = p.GetCoverage();
            ResponseHelper.SendSuccess(response, new { id = p.Id, total = cov.Total, withData = cov.WithData });
        }

        public void Retag(HttpListenerRequest request, HttpListenerResponse response, string providerId)
        {
            if (FacilityOff(response)) return;
            // The smfm check comes before the read-only and access checks. A retag of "smfm"
            // therefore gets 410 even when tag writes are disabled or access would be denied.
            if (SmfmWritesRetired(response, providerId)) return;
            if (_settings?.IsLibraryTagsReadOnly ?? false)
            {
                ResponseHelper.SendError(response, 403, "READ_ONLY", "Library tag writes are disabled by access control settings");
                return;
            }
            // A null access control skips this gate. When access is refused, the handler returns
            // without sending anything itself; CheckAccess is given the response for that.
            if (_access != null && !_access.CheckAccess(ActionCategory.LibraryTags, request, response)) return;
            // The provider is looked up only after the write gates pass, so an unknown id on a
            // read-only hub gets 403, not 404.
            if (_manager.GetProvider(providerId) == null) { ResponseHelper.SendError(response, 404, "NO_PROVIDER", $"Unknown provider '{providerId}'"); return; }
            try
            {
                var stamped = _manager.RetagProvider(providerId, "REST", out var durationMs);
                // A return of -1 is reported as an in-progress run rather than a count. For
                // example, -1 becomes stamped 0, durationMs 0 and status "in-progress", while 42
                // becomes stamped 42 with the measured duration.
                if (stamped == -1)
                    ResponseHelper.SendSuccess(response, new { stamped = 0, durationMs = 0L, status = "in-progress" });
                else
                    ResponseHelper.SendSuccess(response, new { stamped, durationMs });
            }
            catch (Exception ex) { _logger.Warn(ex, "Retag({Provider}) failed", providerId); ResponseHelper.SendError(response, 500, "RETAG_FAILED", ex.Message, ex); }
        }

        public void Clear(HttpListenerRequest request, HttpListenerResponse response, string providerId)
        {
            if (FacilityOff(response)) return;
            if (SmfmWritesRetired(response, providerId)) return;
            if (_settings?.IsLibraryTagsReadOnly ?? false)
            {
                ResponseHelper.SendError(response, 403, "READ_ONLY", "Library tag writes are disabled by access control settings");
                return;
            }
            if (_access != null && !_access.CheckAccess(ActionCategory.LibraryTags, request, response)) return;
            if (_manager.GetProvider(providerId) == null) { ResponseHelper.SendError(response, 404, "NO_PROVIDER", $"Unknown provider '{providerId}'"); return; }
            try
            {
                var cleared = _manager.ClearProvider(providerId, "REST", out var durationMs);
                // Same convention as Retag: -1 is reported as cleared 0 with status "in-progress".
                if (cleared == -1)
                    ResponseHelper.SendSuccess(response, new { cleared = 0, durationMs = 0L, status = "in-progress" });
                else
                    ResponseHelper.SendSuccess(response, new { cleared, durationMs });
            }
            catch (Exception ex) { _logger.Warn(ex, "Clear({Provider}) failed", providerId); ResponseHelper.SendError(response, 500, "CLEAR_FAILED", ex.Message, ex); }
        }

        private static bool SmfmWritesRetired(HttpListenerResponse response, string providerId)
        {
            // The comparison ignores case, so "SMFM" and "Smfm" are retired too. Any other id
            // returns false without a response being sent.
            if (!string.Equals(providerId, "smfm", StringComparison.OrdinalIgnoreCase)) return false;
            ResponseHelper.SendError(response, 410, "SMFM_VA_RETIRED", "SMFM V/A field writing is retired. Raw Sony scores remain available for inspection.");
            return true;
        }

        public void Config(HttpListenerRequest request, HttpListenerResponse response, string providerId)
        {
            if (FacilityOff(response)) return;
            if (SmfmWritesRetired(response, providerId)) return;
            // Any provider id other than smfm, including an unknown one, gets 400 here; no lookup
            // is made.
            ResponseHelper.SendError(response, 400, "UNSUPPORTED", "Provider configuration is not supported.");
        }

        public void TrackScores(HttpListenerRequest request, HttpListenerResponse response, string providerId)
        {
            if (FacilityOff(response)) return;
            // A missing provider and a provider that is not the smfm type both fall into this 404.
            if (!(_manager.GetProvider(providerId) is SmfmFieldProvider smfm))
            {
                ResponseHelper.SendError(response, 404, "NO_PROVIDER", $"Provider '{providerId}' has no track scores");
                return;
            }
            // The smfm provider's own Enabled flag is checked here, on top of the hub-level
            // facility flag.
            if (!smfm.Enabled)
            {
                ResponseHelper.SendError(response, 403, "SMFM_DISABLED", "Sony score inspection is disabled in Labs.");
                return;
            }
            // The track path comes from the "url" query parameter. A missing, empty or
            // whitespace-only value is refused.
            var url = HttpUtility.ParseQueryString(request.Url.Query)["url"];
            if (string.IsNullOrWhiteSpace(url)) { ResponseHelper.SendError(response, 400, "MISSING_URL", "Provide ?url=<track path>"); return; }
            var scores = smfm.ScoresFor(url);
            // When no scores are found, the reply carries found false and an empty array rather
            // than null, so the scores field always holds an array.
            ResponseHelper.SendSuccess(response, new { url, found = scores != null, scores = scores ?? new int[0] });
        }
    }
}
