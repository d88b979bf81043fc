/*
 * Registers Clouseau status, state and files routes; the Clouseau API is reached through a
 * delegate at each request, so one that Plugins gains after registration is still used.
 */
using ZalreRio.REST.Handlers;

namespace ZalreRio.REST
{
    // No path names these; they sit under /debug/, which ProfileRequestGate classifies.
    public sealed partial class RestServer
    {
        partial void RegisterDebugRoutes()
        {
            var d = new DebugHandlers(() => Plugins.ClouseauApi);
            Routes.Get("/debug/clouseau/status", d.GetClouseauStatus);
            Routes.Get("/debug/clouseau/state", d.GetClouseauState);
            Routes.Post("/debug/clouseau/state", d.SaveClouseauState);
            Routes.Get("/debug/clouseau/files", d.GetClouseauFiles);
        }
    }
}
