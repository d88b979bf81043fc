/*
 * Registers shuffle status, reset, played and remaining routes on one ShuffleHandlers built over
 * the MBXQueueApi plugin and Access.
 */
using ZalreRio.REST.Handlers;

namespace ZalreRio.REST
{
    public sealed partial class RestServer
    {
        partial void RegisterShuffleRoutes()
        {
            var s = new ShuffleHandlers(Plugins.MBXQueueApi, Access);
            Routes.Get("/shuffle/status", (req, res) => s.GetStatus(res));
            Routes.Post("/shuffle/reset", s.Reset);
            Routes.Get("/shuffle/played", s.GetPlayed);
            Routes.Get("/shuffle/remaining", s.GetRemaining);
        }
    }
}
