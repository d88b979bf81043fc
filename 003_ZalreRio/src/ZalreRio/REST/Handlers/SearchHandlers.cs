/*
 * Serves four routes over SavedSearchStore and SavedSearchEvaluator. The list and single lookups
 * return stored searches unchanged, while the ad hoc search and a saved search's results both end
 * in Evaluate. An ad hoc query is wrapped in an unsaved SavedSearch so both paths share paging,
 * bucket selection and error mapping. Endpoint settings are read from HubSettings on every
 * request, not captured at construction.
 */
using System;
using System.Linq;
using System.Net;
using System.Web;
using ZalreRio.Core;
using ZalreRio.Core.SavedSearch;
using ZalreRio.Core.SearchDsl;

namespace ZalreRio.REST.Handlers
{
    /// <summary>
    /// The federated search endpoints over the Search DSL:
    ///   GET /search?q=&amp;limit=&amp;offset=&amp;buckets=  — one query, bucketed result (404 when Search.Endpoint is off)
    ///   GET /search/saved                          — the saved searches
    ///   GET /search/saved/{id}                     — one saved search
    ///   GET /search/saved/{id}/results             — a saved search evaluated now
    /// </summary>
    public class SearchHandlers
    {
        private static readonly Logger _logger = HubLogger.GetLogger("Search");
        private readonly SavedSearchStore _store;
        private readonly SavedSearchEvaluator _evaluator;
        private readonly HubSettings _settings;

        public SearchHandlers(SavedSearchStore store, SavedSearchEvaluator evaluator, HubSettings settings)
        {
            _store = store ?? throw new ArgumentNullException(nameof(store));
            _evaluator = evaluator ?? throw new ArgumentNullException(nameof(evaluator));
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        }

        public void HandleSearch(HttpListenerRequest request, HttpListenerResponse response)
        {
            // With no Search section, a fresh SearchEndpointSettings supplies the defaults; a
            // disabled endpoint answers 404 as though the route did not exist.
            var endpoint = _settings.Search?.Endpoint ?? new MBXU.Search.SearchEndpointSettings();
            if (!endpoint.Enabled) { ResponseHelper.SendNotFound(response, request.Url.AbsolutePath); return; }
            var qs = HttpUtility.ParseQueryString(request.Url.Query);
            var q = qs["q"];
            if (string.IsNullOrWhiteSpace(q)) { ResponseHelper.SendError(response, 400, "MISSING_QUERY", "q is required"); return; }
            // Passing a null saved id marks the reply as an ad hoc search.
            Evaluate(request, response, new SavedSearch { Query = q }, null);
        }

        public void HandleList(HttpListenerRequest request, HttpListenerResponse response)
        {
            var searches = _store.List();
            ResponseHelper.SendSuccess(response, new { count = searches.Count, searches });
        }

        public void HandleGet(string id, HttpListenerRequest request, HttpListenerResponse response)
        {
            var saved = _store.Get(id);
            if (saved == null) { ResponseHelper.SendError(response, 404, "NOT_FOUND", "No saved search '" + id + "'"); return; }
            ResponseHelper.SendSuccess(response, saved);
        }

        public void HandleResults(string id, HttpListenerRequest request, HttpListenerResponse response)
        {
            var saved = _store.Get(id);
            if (saved == null) { ResponseHelper.SendError(response, 404, "NOT_FOUND", "No saved search '" + id + "'"); return; }
            // The stored query runs now against the current library, with this request's paging,
            // and the reply carries the search's Id.
            Evaluate(request, response, saved, saved.Id);
        }

        private void Evaluate(HttpListenerRequest request, HttpListenerResponse response, SavedSearch search, string savedSearchId)
        {
            var endpoint = _settings.Search?.Endpoint ?? new MBXU.Search.SearchEndpointSettings();
            var qs = HttpUtility.ParseQueryString(request.Url.Query);
            // A missing, unparsable, zero or negative limit falls back to DefaultBucketLimit, and
            // a missing, unparsable or negative offset becomes 0.
            int limit = int.TryParse(qs["limit"], out var l) && l > 0 ? l : endpoint.DefaultBucketLimit;
            int offset = int.TryParse(qs["offset"], out var o) && o > 0 ? o : 0;
            // Names are trimmed and lower-cased, so buckets=Tracks, Albums asks for tracks and
            // albums; when none are given, DefaultBuckets applies.
            var wanted = string.IsNullOrWhiteSpace(qs["buckets"]) ? endpoint.DefaultBuckets
                : qs["buckets"].Split(',').Select(b => b.Trim().ToLowerInvariant()).ToArray();
            try
            {
                // The evaluator runs with the full limit and offset, and buckets the caller did
                // not ask for are dropped only afterwards.
                var r = _evaluator.Evaluate(search, limit, offset);
                // Bucket keys are matched exactly against the lower-cased names, so a key in
                // another case is dropped, while totals stay unfiltered. A disabled top hit gives
                // null, and disabled facets give an empty object rather than null.
                ResponseHelper.SendSuccess(response, new
                {
                    savedSearchId,
                    query = r.Query,
                    mode = r.Mode,
                    buckets = r.Buckets.Where(b => wanted.Contains(b.Key)).ToDictionary(b => b.Key, b => b.Value),
                    totals = r.Totals,
                    topHit = endpoint.TopHit.Enabled ? r.TopHit : null,
                    facets = endpoint.Facets.Enabled ? (object)r.Facets : new { },
                    appliedPostFilters = r.AppliedPostFilters,
                    capped = r.Capped,
                    matchedUrls = r.MatchedUrls,
                    tookMs = r.TookMs,
                });
            }
            catch (SearchDslException ex)
            {
                // A query the Search DSL rejects gets 400 with the parser's message.
                ResponseHelper.SendError(response, 400, "INVALID_QUERY", ex.Message);
            }
            catch (Exception ex)
            {
                // Any other failure is logged with the query text and answered with 500; SendError
                // also writes the exception to the debug log.
                _logger.Error(ex, "Search '{Query}' failed", search.Query);
                ResponseHelper.SendError(response, 500, "INTERNAL_ERROR", ex.Message, ex);
            }
        }
    }
}
