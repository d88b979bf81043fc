/*
 * Serves GET /charms/capabilities from a static handler; no server state is passed to it.
 */
using ZalreRio.REST.Handlers;

namespace ZalreRio.REST
{
    public sealed partial class RestServer
    {
        partial void RegisterCharmCapabilitiesRoutes()
        {
            Routes.Get("/charms/capabilities", CharmCapabilitiesHandler.Get);
        }
    }
}
