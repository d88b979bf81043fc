using System;
using ZalreRio.Core;
using ZalreRio.REST.Handlers;

namespace ZalreRio.REST
{
    public sealed partial class RestServer
    {
        /// <summary>The Shell pairing the settings window arms; while armed the pair route needs no other credential.</summary>
        public SacPairing Pairing { get; private set; }

        partial void RegisterSacPairRoutes()
        {
            Pairing = new SacPairing(() => SacSecret.Rotate(Settings.HubId));
            var p = new SacPairHandler(Pairing, Settings);
            Routes.Post(SacGate.PairRoute, p.HandlePair);
        }

        partial void IsPairingArmed(ref bool armed) => armed = Pairing != null && Pairing.IsArmed(DateTimeOffset.UtcNow);
    }
}
