/*
 * Registers the /diag pages, whose handler reads live figures through getters called at request
 * time.
 */
using System.IO;
using ZalreRio.REST.Handlers;

namespace ZalreRio.REST
{
    public sealed partial class RestServer
    {
        partial void RegisterDiagRoutes()
        {
            // With no AutoQEngine the count is 0 and File.Exists gets null, which returns false,
            // so the size is 0 too; the connected-client count comes from Broadcaster on each
            // call.
            var d = new DiagHandler(Settings) { WsClientGetter = () => Broadcaster.ConnectedClientCount,
                MoodCacheCountGetter = () => AutoQEngine?.MoodCache.Count ?? 0,
                MoodCacheBytesGetter = () => File.Exists(AutoQEngine?.MoodCache.CatalogPath) ? new FileInfo(AutoQEngine.MoodCache.CatalogPath).Length : 0 };
            Routes.Get("/diag", (req, res) => d.SendPage(res));
            Routes.Get("/diag/perf", (req, res) => d.SendPerf(res));
            Routes.Get("/diag/zalrerio", (req, res) => d.SendZalrerio(res));
            Routes.Get("/diag/autoq/picks", (req, res) => d.SendAutoQPicks(res));
            Routes.Get("/diag/search", d.SendSearchPerf);
            Routes.Post("/diag/search/reset", d.ResetSearchPerf);
            Routes.Post("/diag/snapshot", d.SendSnapshotResult);
        }
    }
}
