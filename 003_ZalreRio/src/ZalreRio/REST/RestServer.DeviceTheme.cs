/*
 * Sets or clears the device theme; the handler wraps its own SystemHandlers, built like the system
 * routes' one but without Clients assigned.
 */
using ZalreRio.REST.Handlers;

namespace ZalreRio.REST
{
    public sealed partial class RestServer
    {
        partial void RegisterDeviceThemeRoutes()
        {
            var d = new DeviceThemeHandler(Settings, new SystemHandlers(Settings, Api, CastAllowance, SacNonces, Broadcaster, () => OpenSettings));
            Routes.Post("/device/theme", d.Set);
            Routes.Delete("/device/theme", d.Clear);
        }
    }
}
