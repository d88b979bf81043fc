/*
 * Registers influence list, add, clear and remove routes on one InfluenceHandlers that also gets
 * Broadcaster and RateLimiter.
 */
using ZalreRio.REST.Handlers;

namespace ZalreRio.REST
{
    public sealed partial class RestServer
    {
        partial void RegisterInfluenceRoutes()
        {
            var i = new InfluenceHandlers(Plugins.MBXQueueApi, Broadcaster, Access, RateLimiter);
            Routes.Get("/influences", i.GetInfluences);
            Routes.Post("/influences", i.AddInfluence);
            Routes.Post("/influences/clear", i.ClearInfluences);
            // POST /influences/clear and DELETE /influences both reach ClearInfluences.
            Routes.Delete("/influences", i.ClearInfluences);
            Routes.Get("/influences/current", (req, res) => i.GetCurrentTrackInfluence(res));
            // The two captured segments come through Split as the two values RemoveInfluence takes
            // first.
            Routes.Pattern("^/influences/([^/]+)/([^/]+)$", "DELETE", (p, req, res) => Split(p, (t, v) => i.RemoveInfluence(t, v, req, res)));
        }
    }
}
