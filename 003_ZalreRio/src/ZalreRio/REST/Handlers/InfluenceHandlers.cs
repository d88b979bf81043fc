/*
 * Serves the influence endpoints over HttpListener by passing list, add, remove, clear and
 * current-track lookups to the queue API and writing JSON through ResponseHelper. Every handler
 * first checks that the queue API is available and answers 503 if it is not. The add, remove and
 * clear handlers run the access check first when one is configured. Removal is also throttled
 * through the rate limiter before the access check. Add and remove broadcast an InfluenceChanged
 * event when a broadcaster is configured.
 */
using ZalreRio.Core;
using System;
using System.Net;
using System.Linq;
using System.Web;
using System.Collections.Generic;

namespace ZalreRio.REST.Handlers
{
    /// <summary>
    /// REST API handlers for Influence operations.
    /// Influences are "++"/"--" boosts that apply to Genre or Artist targets.
    /// </summary>
    public class InfluenceHandlers
    {
        /// <summary>
        /// The only required dependency: the constructor throws if it is null, so handlers can use
        /// it without null checks.
        /// </summary>
        private readonly IMBXQueueApi _mbxq;
        private readonly IEventBroadcaster _broadcaster;
        private readonly AccessControl _accessControl;
        private readonly RateLimiter _rateLimiter;

        /// <summary>
        /// The broadcaster, access control and rate limiter are optional; passing null skips
        /// broadcasting, access checks or rate limiting.
        /// </summary>
        public InfluenceHandlers(
            IMBXQueueApi mbxq,
            IEventBroadcaster broadcaster = null,
            AccessControl accessControl = null,
            RateLimiter rateLimiter = null)
        {
            _mbxq = mbxq ?? throw new ArgumentNullException(nameof(mbxq));
            _broadcaster = broadcaster;
            _accessControl = accessControl;
            _rateLimiter = rateLimiter;
        }

        /// <summary>
        /// GET /api/v1/influences
        /// </summary>
        public void GetInfluences(HttpListenerRequest request, HttpListenerResponse response)
        {
            // no-store tells clients and proxies not to cache the list, since it changes as
            // influences are added or removed.
            response.Headers["Cache-Control"] = "no-store";

            if (!_mbxq.IsAvailable)
            {
                ResponseHelper.SendError(response, 503, "SERVICE_UNAVAILABLE",
                    "AutoQ is not available");
                return;
            }

            var queryParams = HttpUtility.ParseQueryString(request.Url.Query);
            // A missing, non-numeric or negative offset becomes 0. An offset past the end gives an
            // empty page, but total still counts every influence.
            int offset = int.TryParse(queryParams["offset"], out var o) ? Math.Max(0, o) : 0;
            // The limit defaults to 50 and is clamped to 1..500: limit=0 gives 1, limit=1000 gives
            // 500, and limit=abc gives 50.
            int limit = int.TryParse(queryParams["limit"], out var l) ? Math.Max(1, Math.Min(500, l)) : 50;

            var influences = _mbxq.GetInfluences();
            // The total is taken before paging so the client can work out how many more pages
            // exist.
            int total = influences.Length;
            
            // Each item is projected to a plain object, and the timestamp uses the round-trip "o"
            // format (ISO 8601 with offset).
            var page = influences
                .Skip(offset)
                .Take(limit)
                .Select(i => new
                {
                    type = i.Type,
                    target = i.Target,
                    value = i.Value,
                    timestamp = i.Timestamp.ToString("o")
                })
                .ToArray();

            ResponseHelper.SendSuccess(response, new
            {
                total = total,
                offset = offset,
                limit = limit,
                influences = page
            });
        }

        /// <summary>
        /// POST /api/v1/influences
        /// Body: { "type": "++", "target": "Genre", "value": "Electronic" }
        /// </summary>
        public void AddInfluence(HttpListenerRequest request, HttpListenerResponse response)
        {
            // On refusal this handler writes nothing more; CheckAccess is given the response for
            // that.
            if (_accessControl != null && !_accessControl.CheckAccess(ActionCategory.Shuffle, request, response))
                return;

            if (!_mbxq.IsAvailable)
            {
                ResponseHelper.SendError(response, 503, "SERVICE_UNAVAILABLE",
                    "AutoQ is not available");
                return;
            }

            try
            {
                // A malformed body throws here, and the catch below turns that into a 400 with the
                // exception message.
                var body = ResponseHelper.ReadJson<Dictionary<string, object>>(request);
                if (body == null)
                {
                    ResponseHelper.SendError(response, 400, "INVALID_REQUEST",
                        "Missing request body");
                    return;
                }

                // Only the keys are checked here. A key with a null value passes, and its null is
                // rejected by the type or target checks below.
                if (!body.ContainsKey("type") || !body.ContainsKey("target") || !body.ContainsKey("value"))
                {
                    ResponseHelper.SendError(response, 400, "INVALID_REQUEST",
                        "Missing required fields: type, target, value");
                    return;
                }

                // ToString turns any JSON value into text, so a numeric value such as 5 arrives as
                // "5".
                string type = body["type"]?.ToString();
                string target = body["target"]?.ToString();
                string value = body["value"]?.ToString();

                // Validate type
                if (type != "++" && type != "--" && type?.ToLower() != "positive" && type?.ToLower() != "negative")
                {
                    ResponseHelper.SendError(response, 400, "INVALID_REQUEST",
                        "Type must be '++' or '--' (or 'positive'/'negative')");
                    return;
                }

                // Validate target
                if (target?.ToLower() != "genre" && target?.ToLower() != "artist")
                {
                    ResponseHelper.SendError(response, 400, "INVALID_REQUEST",
                        "Target must be 'Genre' or 'Artist'");
                    return;
                }

                // A whitespace-only value is rejected, but the value is not trimmed, so " Rock "
                // is stored with its spaces.
                if (string.IsNullOrWhiteSpace(value))
                {
                    ResponseHelper.SendError(response, 400, "INVALID_REQUEST",
                        "Value cannot be empty");
                    return;
                }

                // "++" and "--" must match exactly, while positive/negative and the target are
                // matched ignoring case. The spelling sent is passed on unchanged. The event is
                // broadcast and a 200 is sent whatever AddInfluence returns; its result only
                // appears in the success flag.
                bool success = _mbxq.AddInfluence(type, target, value);
                _broadcaster?.BroadcastEvent("InfluenceChanged", new
                {
                    action = "added",
                    type = type,
                    target = target,
                    value = value
                });

                ResponseHelper.SendSuccess(response, new
                {
                    success = success,
                    type = type,
                    target = target,
                    value = value
                });
            }
            catch (Exception ex)
            {
                // Any exception in this block, including one from the queue API or the
                // broadcaster, is reported as a 400.
                ResponseHelper.SendError(response, 400, "INVALID_REQUEST", ex.Message);
            }
        }

        /// <summary>
        /// DELETE /api/v1/influences/{target}/{value}
        /// </summary>
        public void RemoveInfluence(string target, string value, HttpListenerRequest request, HttpListenerResponse response)
        {
            // The rate limit runs before the access and availability checks, so a throttled client
            // gets the rate-limit response first.
            if (_rateLimiter != null)
            {
                var clientIp = _rateLimiter.GetClientIp(request);
                if (!_rateLimiter.AllowVote(clientIp))
                {
                    RateLimiter.SendRateLimitResponse(response);
                    return;
                }
            }

            if (_accessControl != null && !_accessControl.CheckAccess(ActionCategory.Shuffle, request, response))
                return;

            if (!_mbxq.IsAvailable)
            {
                ResponseHelper.SendError(response, 503, "SERVICE_UNAVAILABLE",
                    "AutoQ is not available");
                return;
            }

            try
            {
                // Route segments arrive percent-encoded, so "Drum%20%26%20Bass" becomes "Drum &
                // Bass" before validation and lookup.
                target = Uri.UnescapeDataString(target);
                value = Uri.UnescapeDataString(value);

                // The target is matched ignoring case, but RemoveInfluence gets the original
                // casing. The value is not checked for emptiness here.
                if (target?.ToLower() != "genre" && target?.ToLower() != "artist")
                {
                    ResponseHelper.SendError(response, 400, "INVALID_REQUEST",
                        "Target must be 'Genre' or 'Artist'");
                    return;
                }

                // As with add, the event is broadcast and success returned whatever
                // RemoveInfluence reports.
                bool success = _mbxq.RemoveInfluence(target, value);
                _broadcaster?.BroadcastEvent("InfluenceChanged", new
                {
                    action = "removed",
                    target = target,
                    value = value
                });

                ResponseHelper.SendSuccess(response, new
                {
                    success = success,
                    target = target,
                    value = value
                });
            }
            catch (Exception ex)
            {
                // Failures here are reported as 500 with the exception passed along, unlike add,
                // which reports 400.
                ResponseHelper.SendError(response, 500, "INTERNAL_ERROR", ex.Message, ex);
            }
        }

        /// <summary>
        /// DELETE /api/v1/influences (clear all)
        /// </summary>
        public void ClearInfluences(HttpListenerRequest request, HttpListenerResponse response)
        {
            if (_accessControl != null && !_accessControl.CheckAccess(ActionCategory.Shuffle, request, response))
                return;

            if (!_mbxq.IsAvailable)
            {
                ResponseHelper.SendError(response, 503, "SERVICE_UNAVAILABLE",
                    "AutoQ is not available");
                return;
            }

            // The success flag carries the queue API's result; the message text is the same
            // whether or not it succeeded.
            bool success = _mbxq.ClearInfluences();
            ResponseHelper.SendSuccess(response, new { success = success, message = "All influences cleared" });
        }

        /// <summary>
        /// GET /api/v1/influences/current
        /// </summary>
        public void GetCurrentTrackInfluence(HttpListenerResponse response)
        {
            response.Headers["Cache-Control"] = "no-store";

            if (!_mbxq.IsAvailable)
            {
                ResponseHelper.SendError(response, 503, "SERVICE_UNAVAILABLE",
                    "AutoQ is not available");
                return;
            }

            // The fields are renamed to snake_case for the JSON response.
            var inf = _mbxq.GetCurrentTrackInfluence();
            
            ResponseHelper.SendSuccess(response, new
            {
                genre = inf.Genre,
                artist = inf.Artist,
                genre_influence = inf.GenreInfluence,
                artist_influence = inf.ArtistInfluence
            });
        }
    }
}
