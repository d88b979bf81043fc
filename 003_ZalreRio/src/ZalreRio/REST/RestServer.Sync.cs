/*
 * Registers sync status, peer, delta, operation, start, stop, pull and push routes on one
 * SyncHandlers over an MBXSyncApiStub built from Settings.
 */
using ZalreRio.Core;
using ZalreRio.REST.Handlers;

namespace ZalreRio.REST
{
    public sealed partial class RestServer
    {
        partial void RegisterSyncRoutes()
        {
            var s = new SyncHandlers(new MBXSyncApiStub(Settings));
            Routes.Get("/sync/status", (req, res) => s.GetStatus(res));
            Routes.Get("/sync/peers", (req, res) => s.GetPeers(res));
            Routes.Post("/sync/discover", (req, res) => s.DiscoverPeers(res));
            Routes.Get("/sync/delta", s.GetDelta);
            Routes.Get("/sync/operations", (req, res) => s.GetOperations(res));
            // The operation id captured from the path goes to GetOperation with only the response.
            Routes.Pattern("^/sync/operations/([^/]+)$", "GET", (id, req, res) => s.GetOperation(id, res));
            Routes.Post("/sync/start", s.StartSync);
            Routes.Post("/sync/stop", s.StopSync);
            Routes.Post("/sync/pull", s.PullFiles);
            Routes.Post("/sync/push", s.PushFiles);
        }
    }
}
