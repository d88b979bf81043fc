using ZalreRio.Core;
using ZalreRio.REST.Handlers;

namespace ZalreRio.REST
{
    public sealed partial class RestServer
    {
        /// <summary>The pairing window: the settings dialog arms it, POST /system/sac/pair redeems it.</summary>
        public SacPairHandler SacPair { get; private set; }

        partial void RegisterSacPairRoutes()
        {
            SacPair = new SacPairHandler(new SacPairing(() => SacSecret.Rotate(Settings.HubId)), Settings);
            Routes.Post("/system/sac/pair", SacPair.HandlePair);
        }
    }
}
