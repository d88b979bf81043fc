/*
 * Serves a read-only JSON listing of journal entries. A request passes through these checks in
 * order: the settings can switch the feature off and return 404; a missing static Journal returns
 * 503; an invalid limit returns 400. After that, Recent is called with the limit and an optional
 * address filter. Each returned entry becomes an anonymous object, with Kind, Origin and Source
 * passed through UndoHandler.Camel. The list is sent under an "actions" key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using ZalreRio.Core;

namespace ZalreRio.REST.Handlers
{
    // Read-only listing of recent configuration changes.
    //
    // GET /hub/actions
    //   ?limit=N            how many to return; 1-200, 50 when omitted
    //   ?address=...        only entries matching this address
    //
    // There is no write route here by design: a client cannot create, rewrite,
    // or clear history through the API.
    //
    // The journal is handed in by the host through Journal.
    public class ActionsHandler
    {
        /// <summary>
        /// Static, so every handler instance shares one journal. GetActions answers 503 until the
        /// host assigns it.
        /// </summary>
        public static ActionJournal Journal { get; set; }

        private readonly HubSettings _settings;
        /// <summary>
        /// Settings may be null; with null settings the disabled check is skipped and history is
        /// always served.
        /// </summary>
        public ActionsHandler(HubSettings settings = null) { _settings = settings; }

        private const int MaxLimit     = 200;
        private const int DefaultLimit = 50;

        public void GetActions(HttpListenerRequest request, HttpListenerResponse response)
        {
            // Set before any branch so that the 404, 503 and 400 replies also carry no-store.
            response.Headers["Cache-Control"] = "no-store";

            if (_settings != null && _settings.ApiDisableUndoHistory)
            {
                _logger.Debug("Actions refused: NOT_FOUND, Undo history API is disabled");
                ResponseHelper.SendError(response, 404, "NOT_FOUND",
                    "Undo history API is disabled");
                return;
            }

            // Read into a local once, so the null check and the Recent call see the same journal
            // even if the static property is reassigned meanwhile.
            ActionJournal journal = Journal;
            if (journal == null)
            {
                ResponseHelper.SendError(response, 503, "NOT_READY",
                    "ZalreRio is starting up. Try again in a moment.");
                return;
            }

            var query = System.Web.HttpUtility.ParseQueryString(request.Url.Query);

            int limit = DefaultLimit;
            string limitText = query["limit"];
            if (!string.IsNullOrEmpty(limitText))
            {
                // An empty "limit=" keeps 50. Values such as "abc", "1.5", "0" or "201" fail here
                // and get 400, while "200" passes. The 0 that a failed TryParse writes into limit
                // is never used because of the return.
                if (!int.TryParse(limitText, NumberStyles.Integer,
                                  CultureInfo.InvariantCulture, out limit)
                    || limit < 1 || limit > MaxLimit)
                {
                    ResponseHelper.SendError(response, 400, "INVALID_LIMIT",
                        "limit must be a whole number between 1 and " + MaxLimit + ".");
                    return;
                }
            }

            string address = query["address"];
            // A whitespace-only address counts as absent, so "?address=%20" returns unfiltered
            // entries.
            if (string.IsNullOrWhiteSpace(address)) address = null;

            var entries = journal.Recent(limit, address);

            var list = new List<object>(entries.Count);
            foreach (var e in entries)
            {
                list.Add(new
                {
                    id            = e.Id,
                    kind          = UndoHandler.Camel(e.Kind),
                    origin        = UndoHandler.Camel(e.Origin),
                    source        = UndoHandler.Camel(e.Source),
                    clientAddress = e.ClientAddress,
                    clientName    = e.ClientName,
                    description   = e.Description,
                    undone        = e.Undone,
                    recordedUtc   = e.RecordedUtc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'",
                                                           CultureInfo.InvariantCulture),
                });
            }

            ResponseHelper.SendSuccess(response, new { actions = list });
        }

        private static readonly Logger _logger = HubLogger.GetLogger("Actions");
    }
}
