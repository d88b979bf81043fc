using System;
using System.Collections.Generic;
using ZalreRio.Core;
using ZalreRio.REST.Handlers;

namespace ZalreRio.REST
{
    public sealed partial class RestServer
    {
        /// <summary>The loaded charm manifests, as the charm loader has them; none until it is set.</summary>
        public Func<List<CharmManifest>> CharmSource { get; set; }

        partial void RegisterCharmPagesRoutes()
        {
            var p = new CharmPagesHandler(() => CharmSource?.Invoke() ?? new List<CharmManifest>(), Settings, Party, Settings.ResolvedPagesPath);
            Routes.Get("/charms/pages", p.Handle);
        }
    }
}
