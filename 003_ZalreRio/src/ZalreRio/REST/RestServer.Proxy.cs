/*
 * Registers one POST proxy route, whose path is the ReadOnlyKeyRoutes.ProxyRoute constant.
 */
using ZalreRio.REST.Handlers;

namespace ZalreRio.REST
{
    public sealed partial class RestServer
    {
        partial void RegisterProxyRoutes()
        {
            var p = new ProxyHandler(Settings, Access);
            Routes.Post(ReadOnlyKeyRoutes.ProxyRoute, p.Proxy);
        }
    }
}
