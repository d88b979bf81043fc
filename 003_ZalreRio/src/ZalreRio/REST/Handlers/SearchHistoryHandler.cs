/*
 * Serves a search-history store over HTTP. Reads are open to any caller, while recording and
 * clearing first pass a read-only check that answers 403 and stops the handler. Each call parses
 * its own query string or body, calls the store once, and sends one success or error response.
 * Failures inside the try blocks are logged and returned as 500 with the exception message.
 */
using System;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Web;
using ZalreRio.Core;
using ZalreRio.Core.SearchHistory;

namespace ZalreRio.REST.Handlers
{
    /// <summary>
    /// Handlers for the shared search-history endpoints:
    ///   GET    /search/history  — list most recent submitted queries (all clients)
    ///   POST   /search/history  — record a submitted query
    ///   DELETE /search/history  — clear the history
    /// </summary>
    public class SearchHistoryHandler
    {
        private static readonly Logger _logger = HubLogger.GetLogger("SearchHistory");
        private readonly SearchHistoryStore _store;
        private readonly HubSettings _settings;

        /// <summary>
        /// Settings may be null and is handed unchanged to the read-only check, while a null store
        /// is refused at construction.
        /// </summary>
        public SearchHistoryHandler(SearchHistoryStore store, HubSettings settings = null)
        {
            _store = store ?? throw new ArgumentNullException(nameof(store));
            _settings = settings;
        }

        /// <summary>
        /// Returns false after already writing a 403, so callers must return at once and not write
        /// to the response again.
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

        // GET /search/history?limit=N
        public void HandleGet(HttpListenerRequest request, HttpListenerResponse response)
        {
            try
            {
                var query = HttpUtility.ParseQueryString(request.Url.Query);
                // Limit defaults to 20 when it is absent or not an integer; a parsed value is
                // clamped to 1..200, so limit=500 gives 200 and limit=0 or -5 gives 1.
                int limit = 20;
                var limitStr = query["limit"];
                if (!string.IsNullOrEmpty(limitStr) && int.TryParse(limitStr, out int parsed))
                {
                    limit = Math.Max(1, Math.Min(parsed, 200));
                }
                var entries = _store.GetRecent(limit);
                // Count is taken from the returned list, so it can differ from the echoed, clamped
                // limit.
                ResponseHelper.SendSuccess(response, new { count = entries.Count, limit, entries });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "GET /search/history failed");
                ResponseHelper.SendError(response, 500, "INTERNAL_ERROR", ex.Message, ex);
            }
        }

        // POST /search/history   body: { query, title?, kind, iconUrl?, sourceFeedId?, id? }
        // To clear the history, send POST with no body (or empty body).
        public void HandlePost(HttpListenerRequest request, HttpListenerResponse response)
        {
            // The read-only check runs before the body is read, so a forbidden request, including
            // one that would clear, never touches the store.
            if (!IsWritable(request, response)) return;

            try
            {
                // The second argument passes a 1,048,576-byte (1 MiB) cap to the body reader.
                string body = ResponseHelper.ReadRequestBody(request, 1048576);
                if (string.IsNullOrEmpty(body))
                {
                    _store.Clear();
                    ResponseHelper.SendSuccess(response, new { cleared = true });
                    return;
                }

                SearchHistoryEntry entry;
                // Malformed JSON is caught here so it becomes a 400 with the parser's message
                // instead of falling through to the outer 500 handler.
                try
                {
                    entry = JsonSerializer.Deserialize<SearchHistoryEntry>(body, JsonOptions.Read);
                }
                catch (JsonException jex)
                {
                    ResponseHelper.SendError(response, 400, "INVALID_JSON", jex.Message);
                    return;
                }

                // A literal null body deserialises to a null entry; both that and a blank or
                // whitespace-only query are rejected before anything is stored.
                if (entry == null || string.IsNullOrWhiteSpace(entry.Query))
                {
                    ResponseHelper.SendError(response, 400, "INVALID_REQUEST", "query required");
                    return;
                }

                _store.Append(entry);
                ResponseHelper.SendSuccess(response, new { recorded = true });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "POST /search/history failed");
                ResponseHelper.SendError(response, 500, "INTERNAL_ERROR", ex.Message, ex);
            }
        }

        // DELETE /search/history
        public void HandleDelete(HttpListenerRequest request, HttpListenerResponse response)
        {
            if (!IsWritable(request, response)) return;

            try
            {
                _store.Clear();
                ResponseHelper.SendSuccess(response, new { cleared = true });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "DELETE /search/history failed");
                ResponseHelper.SendError(response, 500, "INTERNAL_ERROR", ex.Message, ex);
            }
        }
    }
}
