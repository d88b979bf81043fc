using ZalreRio.Core;
using ZalreRio.REST.Handlers;

namespace ZalreRio.REST
{
    public sealed partial class RestServer
    {
        partial void RegisterCharmRegisterRoutes()
        {
            // The pages list the charms the loader renders, unless the host gave another source.
            if (CharmSource == null) CharmSource = () => CharmLoader.LoadAll(CharmsFolder, Settings.CharmBar);
            Routes.Post("/charms/register", (req, res) => CharmRegisterHandler.Register(req, res, CharmsFolder, Settings.HubId, Settings));
            // The catch-all describe: after the store patterns and the static /charms/* routes.
            Routes.Prefix("/charms/", "GET", (id, req, res) => CharmRegisterHandler.Describe(id, req, res, CharmsFolder));
        }
    }
}
