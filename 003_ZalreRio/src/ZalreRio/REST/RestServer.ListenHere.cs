/*
 * Registers claim, progress, release and holder routes on one ListenHereHandler built over
 * Broadcaster, so all four share that instance.
 */
using ZalreRio.REST.Handlers;

namespace ZalreRio.REST
{
    public sealed partial class RestServer
    {
        partial void RegisterListenHereRoutes()
        {
            var l = new ListenHereHandler(Broadcaster);
            Routes.Post("/listen-here/claim", l.Claim);
            Routes.Post("/listen-here/progress", l.Progress);
            Routes.Post("/listen-here/release", l.Release);
            Routes.Get("/listen-here/holder", l.Holder);
        }
    }
}
