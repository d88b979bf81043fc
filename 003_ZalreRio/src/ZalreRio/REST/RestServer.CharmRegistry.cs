/*
 * Registers the per-charm store routes and the charm register and describe routes, all rooted at
 * CharmsFolder.
 */
using ZalreRio.Core;
using ZalreRio.REST.Handlers;

namespace ZalreRio.REST
{
    // The charm store Patterns go before the /charms/ catch-all that describes a charm.
    public sealed partial class RestServer
    {
        partial void RegisterCharmStoreRoutes()
        {
            // Store data lives under CharmsFolder/store, and the hub id comes through a delegate,
            // read at each use.
            var s = new CharmStoreHandler(new CharmStore(System.IO.Path.Combine(CharmsFolder, "store")), CharmsFolder, () => Settings.HubId, Settings);
            Routes.Pattern("^/charms/([^/]+)/store$", "GET", s.HandleGet);
            Routes.Pattern("^/charms/([^/]+)/store$", "PUT", s.HandlePut);
        }

        partial void RegisterCharmRegisterRoutes()
        {
            Routes.Post("/charms/register", (req, res) => CharmRegisterHandler.Register(req, res, CharmsFolder, Settings.HubId, Settings));
            // Prefix hands the describe handler the rest of the path as the charm id.
            Routes.Prefix("/charms/", "GET", (id, req, res) => CharmRegisterHandler.Describe(id, req, res, CharmsFolder));
        }
    }
}
