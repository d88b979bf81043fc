/*
 * Serves GET, POST and DELETE on /search/history through one handler whose store lives in
 * DataFolder.
 */
using ZalreRio.Core;
using ZalreRio.Core.SearchHistory;
using ZalreRio.REST.Handlers;

namespace ZalreRio.REST
{
    public sealed partial class RestServer
    {
        partial void RegisterSearchHistoryRoutes()
        {
            var h = new SearchHistoryHandler(new SearchHistoryStore(DataFolder), Settings);
            Routes.Get("/search/history", h.HandleGet);
            Routes.Post("/search/history", h.HandlePost);
            Routes.Delete("/search/history", h.HandleDelete);
        }
    }
}
