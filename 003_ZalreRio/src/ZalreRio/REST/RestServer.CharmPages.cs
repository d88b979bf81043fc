/*
 * The catalog loader is a delegate, run whenever the handler calls it, but ResolvedPagesPath is
 * read once, at registration.
 */
using ZalreRio.Core;
using ZalreRio.REST.Handlers;

namespace ZalreRio.REST
{
    public sealed partial class RestServer
    {
        partial void RegisterCharmPagesRoutes()
        {
            var p = new CharmPagesHandler(() => CharmPresentationCatalog.Load(Settings), Settings, Party, Settings.ResolvedPagesPath);
            Routes.Get("/charms/pages", p.Handle);
        }
    }
}
