/*
 * Reports and resets a shuffle cycle through an injected queue API, and pages through the cycle's
 * played and remaining track paths. Each handler checks that the queue API is available and
 * answers 503 if not; the reads also mark the response no-store so clients refetch live cycle
 * state. Only the reset action goes through the optional access control, which is skipped when
 * none was supplied.
 */
using System;
using System.Linq;
using System.Net;
using System.Web;
using ZalreRio.Core;

namespace ZalreRio.REST.Handlers
{
    /// <summary>
    /// Shuffle cycle management endpoints.
    /// </summary>
    public class ShuffleHandlers
    {
        private readonly IMBXQueueApi _mbxq;
        private readonly AccessControl _accessControl;

        public ShuffleHandlers(IMBXQueueApi mbxq, AccessControl accessControl = null)
        {
            _mbxq = mbxq ?? throw new ArgumentNullException(nameof(mbxq));
            _accessControl = accessControl;
        }

        /// <summary>
        /// GET /shuffle/status — shuffle cycle status.
        /// </summary>
        public void GetStatus(HttpListenerResponse response)
        {
            // Set before the availability check so the 503 response carries it too.
            response.Headers["Cache-Control"] = "no-store";

            if (!_mbxq.IsAvailable)
            {
                ResponseHelper.SendError(response, 503, "SERVICE_UNAVAILABLE", "AutoQ is not available");
                return;
            }

            var status = _mbxq.GetShuffleStatus();
            // cycleStarted uses the round-trip ISO 8601 format and is null when the status has no
            // start time.
            ResponseHelper.SendSuccess(response, new
            {
                enabled = status.Enabled,
                totalTracks = status.TotalTracks,
                playedCount = status.PlayedCount,
                remainingCount = status.RemainingCount,
                percentComplete = status.PercentComplete,
                cycleStarted = status.CycleStarted?.ToString("o")
            });
        }

        /// <summary>
        /// POST /shuffle/reset — start a fresh shuffle cycle.
        /// </summary>
        public void Reset(HttpListenerRequest request, HttpListenerResponse response)
        {
            // When an access control object was given and denies the request, the handler returns
            // without writing anything further; with none, reset is open to any caller.
            if (_accessControl != null && !_accessControl.CheckAccess(ActionCategory.Shuffle, request, response))
                return;

            if (!_mbxq.IsAvailable)
            {
                ResponseHelper.SendError(response, 503, "SERVICE_UNAVAILABLE", "AutoQ is not available");
                return;
            }

            // The result is sent with a 200 either way, so clients must read success to know
            // whether the reset happened.
            bool success = _mbxq.ResetShuffleCycle();
            ResponseHelper.SendSuccess(response, new
            {
                success
            });
        }

        /// <summary>
        /// GET /shuffle/played — paginated list of played track paths in current shuffle cycle.
        /// Query params: ?offset=0&amp;limit=50
        /// </summary>
        public void GetPlayed(HttpListenerRequest request, HttpListenerResponse response)
        {
            response.Headers["Cache-Control"] = "no-store";

            if (!_mbxq.IsAvailable)
            {
                ResponseHelper.SendError(response, 503, "SERVICE_UNAVAILABLE", "AutoQ is not available");
                return;
            }

            var query = HttpUtility.ParseQueryString(request.Url.Query);
            // Offset defaults to 0 and negatives become 0; limit defaults to 50 and is clamped to
            // 1..500. An unparsable or missing value falls back to the default because TryParse
            // fails and the ternary picks it.
            int offset = int.TryParse(query["offset"], out int o) ? Math.Max(0, o) : 0;
            int limit = int.TryParse(query["limit"], out int l) ? Math.Max(1, Math.Min(500, l)) : 50;

            var allPlayed = _mbxq.GetPlayedTracks();
            var totalCount = allPlayed.Length;
            // totalCount is taken before paging, so an offset past the end gives an empty paths
            // array but the full count; with 120 paths, offset=100 and limit=50 return 20 paths
            // and totalCount 120.
            var paginated = allPlayed.Skip(offset).Take(limit).ToArray();

            ResponseHelper.SendSuccess(response, new
            {
                totalCount,
                offset,
                limit,
                paths = paginated
            });
        }

        /// <summary>
        /// GET /shuffle/remaining — paginated list of remaining track paths in current shuffle cycle.
        /// Query params: ?offset=0&amp;limit=50
        /// </summary>
        public void GetRemaining(HttpListenerRequest request, HttpListenerResponse response)
        {
            response.Headers["Cache-Control"] = "no-store";

            if (!_mbxq.IsAvailable)
            {
                ResponseHelper.SendError(response, 503, "SERVICE_UNAVAILABLE", "AutoQ is not available");
                return;
            }

            var query = HttpUtility.ParseQueryString(request.Url.Query);
            // Same paging rules as GetPlayed, applied to the remaining list.
            int offset = int.TryParse(query["offset"], out int o) ? Math.Max(0, o) : 0;
            int limit = int.TryParse(query["limit"], out int l) ? Math.Max(1, Math.Min(500, l)) : 50;

            var allRemaining = _mbxq.GetRemainingTracks();
            var totalCount = allRemaining.Length;
            var paginated = allRemaining.Skip(offset).Take(limit).ToArray();

            ResponseHelper.SendSuccess(response, new
            {
                totalCount,
                offset,
                limit,
                paths = paginated
            });
        }
    }
}
