using System.IO;
using ZalreRio.Core;
using ZalreRio.REST.Handlers;

namespace ZalreRio.REST
{
    public sealed partial class RestServer
    {
        partial void RegisterCharmStoreRoutes()
        {
            if (CharmsFolder == null) return;
            var store = new CharmStoreHandler(new CharmStore(Path.Combine(CharmsFolder, "store")), CharmsFolder, () => Settings.HubId, Settings);
            Routes.Pattern("^/charms/([^/]+)/store$", "GET", store.HandleGet);
            Routes.Pattern("^/charms/([^/]+)/store$", "PUT", store.HandlePut);
        }
    }
}
