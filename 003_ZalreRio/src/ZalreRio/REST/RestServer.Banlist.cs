/*
 * Registers list, ban and unban routes on one BanlistHandlers, after setting its static Journal
 * and ClientRegistry, which every instance shares.
 */
using ZalreRio.REST.Handlers;

namespace ZalreRio.REST
{
    public sealed partial class RestServer
    {
        partial void RegisterBanlistRoutes()
        {
            var b = new BanlistHandlers(Plugins.MBXQueueApi, Access, Settings);
            BanlistHandlers.Journal = Journal;
            BanlistHandlers.ClientRegistry = Clients;
            Routes.Get("/banlist", b.GetBanlist);
            Routes.Post("/banlist", b.BanTrack);
            Routes.Prefix("/banlist/", "DELETE", b.UnbanTrack);
        }
    }
}
