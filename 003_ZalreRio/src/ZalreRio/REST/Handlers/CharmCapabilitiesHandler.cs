using System;
using System.Linq;
using System.Net;
using ZalreRio.Core;

namespace ZalreRio.REST.Handlers
{
    /// <summary>
    /// GET /charm/capabilities — the manifest of every capability this hub serves.
    ///
    /// The body is generated from ZalreRio.Core.Capabilities.
    ///
    /// Deliberately ungated: a capability list is public.
    /// </summary>
    public static class CharmCapabilitiesHandler
    {
        /// <summary>
        /// There is no access check, so anyone may read this. The version is that of the manifest
        /// contract, and each entry mirrors one Capabilities.All item.
        /// </summary>
        public static void Get(HttpListenerRequest request, HttpListenerResponse response)
        {
            // Version of the contract itself.
            ResponseHelper.SendSuccess(response, new
            {
                version = "1",
                capabilities = Capabilities.All.Select(c => new
                {
                    scope = c.Scope,
                    name = c.Name,
                    agreeing = c.Agreeing,
                    maturity = c.Maturity,
                    reserved = c.Reserved,
                    reservedReason = c.ReservedReason
                }).ToArray()
            });
        }
    }
}
