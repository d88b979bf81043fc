/*
 * Serves the HTTP endpoints that list, add and remove banlist entries held by the injected queue
 * API. Each handler first checks the settings switch and answers "not found" when the banlist is
 * disabled. The two editing handlers then run the Shuffle access check, and all three answer 503
 * while the queue API reports itself unavailable. The static Journal and ClientRegistry are shared
 * by every instance and are set from outside; before a ban is applied, StampSource uses them to
 * record who made the request.
 */
using System;
using System.Linq;
using System.Net;
using System.Web;
using ZalreRio.Core;

namespace ZalreRio.REST.Handlers
{
    /// <summary>
    /// Handlers for session banlist operations
    /// </summary>
    public class BanlistHandlers
    {
        /// <summary>
        /// Stamps the journal's next record with the request's actor so a banlist flip names the
        /// caller. Browser origin = human; no origin = an API integration. Best-effort.
        /// </summary>
        private static void StampSource(HttpListenerRequest request)
        {
            // The static property is read once into a local, so the null check and the later use
            // see the same reference.
            var journal = Journal;
            if (journal == null) return;
            try
            {
                // Only the presence of an Origin header matters: a missing or empty header marks
                // the caller as Api, and any value marks it as Human.
                var origin = request?.Headers?["Origin"];
                var ip = request?.RemoteEndPoint?.Address;
                // The canonical address is both the recorded client and the key for the
                // observed-name lookup; with no remote address, both are passed as null.
                var canon = ip == null ? null : ClientAccessRules.Canonical(ip);
                journal.NextSource(
                    string.IsNullOrEmpty(origin) ? ActionSource.Api : ActionSource.Human,
                    canon,
                    canon == null ? null : ClientRegistry?.ObservedName(canon));
            }
            catch (Exception ex)
            {
                // Failures are logged at debug level and swallowed, so the ban still goes ahead
                // without a stamped source.
                _logger.Debug("Banlist source not stamped: {Message}", ex.Message);
            }
        }

        private readonly IMBXQueueApi _mbxq;
        private readonly AccessControl _accessControl;
        private readonly HubSettings _settings;
        /// <summary>
        /// Static and shared across all handler instances; while it is null, StampSource does
        /// nothing.
        /// </summary>
        public static ActionJournal Journal { get; set; }
        public static ClientActivityRegistry ClientRegistry { get; set; }
        private static readonly Logger _logger = HubLogger.GetLogger("Banlist");

        /// <summary>
        /// Only mbxq is required. A null accessControl skips the access checks, and null settings
        /// leaves the banlist enabled.
        /// </summary>
        public BanlistHandlers(IMBXQueueApi mbxq, AccessControl accessControl = null, HubSettings settings = null)
        {
            _mbxq = mbxq ?? throw new ArgumentNullException(nameof(mbxq));
            _accessControl = accessControl;
            _settings = settings;
        }

        /// <summary>
        /// Gets the banlist with optional pagination
        /// GET /banlist?offset=0&limit=50
        /// </summary>
        public void GetBanlist(HttpListenerRequest request, HttpListenerResponse response)
        {
            // Banlist is public but live-mutable — never let a proxy or
            // intermediary serve a stale copy. Set before the early-reject
            // return paths too.
            response.Headers["Cache-Control"] = "no-store";
            // A disabled banlist is answered as not found before the availability check runs.
            if (_settings?.ApiDisableBanlist ?? false) { ResponseHelper.SendNotFound(response, "/banlist"); return; }
            // Check if AUTOQ is available
            if (!_mbxq.IsAvailable)
            {
                ResponseHelper.SendError(response, (int)HttpStatusCode.ServiceUnavailable,
                    "SERVICE_UNAVAILABLE", "AutoQ is not available");
                return;
            }

            var query = HttpUtility.ParseQueryString(request.Url.Query);
            
            int offset = 0;
            // A missing or unparsable offset stays 0, and a negative one is clamped, so offset=-5
            // becomes 0.
            if (int.TryParse(query["offset"], out int parsedOffset))
                offset = Math.Max(0, parsedOffset);

            int limit = 50;
            // The limit is clamped to the range 1–500 and defaults to 50: limit=0 gives 1 and
            // limit=1000 gives 500.
            if (int.TryParse(query["limit"], out int parsedLimit))
                limit = Math.Max(1, Math.Min(500, parsedLimit));

            var allBanlist = _mbxq.GetBanList();
            // The total counts the whole list rather than the page. An offset past the end returns
            // an empty banlist while still reporting the full total.
            var total = allBanlist.Length;
            
            var banlist = allBanlist
                .Skip(offset)
                .Take(limit)
                .Select(b => new { url = b.Url, reason = b.Reason, bannedAt = b.BannedAt.ToString("o") })
                .ToArray();

            ResponseHelper.SendSuccess(response, new { total, offset, limit, banlist });
        }

        /// <summary>
        /// Adds a track to the banlist
        /// POST /banlist { "url": "...", "reason": "..." }
        /// </summary>
        public void BanTrack(HttpListenerRequest request, HttpListenerResponse response)
        {
            if (_settings?.ApiDisableBanlist ?? false) { ResponseHelper.SendNotFound(response, "/banlist"); return; }
            // Banlist editing needs shuffle access.
            if (_accessControl != null && !_accessControl.CheckAccess(ActionCategory.Shuffle, request, response)) return;
            // Check if AUTOQ is available
            if (!_mbxq.IsAvailable)
            {
                ResponseHelper.SendError(response, (int)HttpStatusCode.ServiceUnavailable,
                    "SERVICE_UNAVAILABLE", "AutoQ is not available");
                return;
            }

            try
            {
                // Any exception in this block, including one thrown by the ban itself, is answered
                // as 400 with the exception message.
                var body = ResponseHelper.ReadJson<System.Collections.Generic.Dictionary<string, object>>(request);
                
                if (body == null || !body.ContainsKey("url"))
                {
                    ResponseHelper.SendError(response, (int)HttpStatusCode.BadRequest, 
                        "INVALID_REQUEST", "Missing 'url' parameter");
                    return;
                }

                // A JSON null url makes ToString throw here, which the catch below reports as 400.
                var url = body["url"].ToString();
                // A missing or null reason becomes an empty string, and that empty string is also
                // echoed in the response.
                var reason = body.ContainsKey("reason") ? body["reason"]?.ToString() ?? "" : "";

                // Stamping happens immediately before the ban so that the ban is the journal's
                // next record.
                StampSource(request);
                var result = _mbxq.BanTrack(url, reason);
                ResponseHelper.SendSuccess(response, new { result, url, reason });
            }
            catch (Exception ex)
            {
                ResponseHelper.SendError(response, (int)HttpStatusCode.BadRequest, 
                    "INVALID_REQUEST", ex.Message);
            }
        }

        /// <summary>
        /// Removes a track from the banlist
        /// DELETE /banlist/:url
        /// </summary>
        public void UnbanTrack(string fileUrl, HttpListenerRequest request, HttpListenerResponse response)
        {
            if (_settings?.ApiDisableBanlist ?? false) { ResponseHelper.SendNotFound(response, "/banlist"); return; }
            // Same gating as BanTrack.
            if (_accessControl != null && !_accessControl.CheckAccess(ActionCategory.Shuffle, request, response)) return;
            // Check if AUTOQ is available
            if (!_mbxq.IsAvailable)
            {
                ResponseHelper.SendError(response, (int)HttpStatusCode.ServiceUnavailable,
                    "SERVICE_UNAVAILABLE", "AutoQ is not available");
                return;
            }

            try
            {
                // Decode URL-encoded file URL
                fileUrl = Uri.UnescapeDataString(fileUrl);
                
                var result = _mbxq.UnbanTrack(fileUrl);
                ResponseHelper.SendSuccess(response, new { result, url = fileUrl });
            }
            catch (Exception ex)
            {
                // Here failures are reported as 500 and the exception object is passed along,
                // unlike the 400 responses from BanTrack.
                ResponseHelper.SendError(response, (int)HttpStatusCode.InternalServerError, 
                    "INTERNAL_ERROR", ex.Message, ex);
            }
        }
    }
}
