using System.IO;
using ZalreRio.Core;
using ZalreRio.Core.SearchHistory;
using ZalreRio.REST.Handlers;

namespace ZalreRio.REST
{
    public sealed partial class RestServer
    {
        partial void RegisterSearchHistoryRoutes()
        {
            var folder = string.IsNullOrEmpty(Settings.SettingsPath) ? null : Path.GetDirectoryName(Settings.SettingsPath);
            var h = new SearchHistoryHandler(new SearchHistoryStore(folder), Settings);
            Routes.Get("/search/history", h.HandleGet);
            Routes.Post("/search/history", h.HandlePost);
            Routes.Delete("/search/history", h.HandleDelete);
        }
    }
}
