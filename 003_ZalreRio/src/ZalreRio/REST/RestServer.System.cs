/*
 * Registers the system routes, the discovery documents and the player, file and stream routes.
 * SystemHandlers reads OpenSettings through a delegate, so the window opener can be assigned after
 * registration and is seen on each request.
 */
using System;
using System.Text;
using ZalreRio.Core;
using ZalreRio.REST.Handlers;

namespace ZalreRio.REST
{
    public sealed partial class RestServer
    {
        /// <summary>Opens the plugin's Settings window on MusicBee's UI thread; null while the plugin has none.</summary>
        public Action OpenSettings { get; set; }

        partial void RegisterSystemRoutes()
        {
            var s = new SystemHandlers(Settings, Api, CastAllowance, SacNonces, Broadcaster, () => OpenSettings) { Clients = Clients };
            Routes.Get("/ping", s.Ping);
            Routes.Get("/system/capabilities", s.GetCapabilities);
            Routes.Get("/system/features", s.GetFeatures);
            Routes.Get("/system/qr", s.GetQr);
            // The event name is the single captured segment.
            Routes.Pattern("^/system/events/([^/]+)$", "POST", s.PostEvent);
            // These three paths come from SacGate constants rather than literals.
            Routes.Post(SacGate.OpenSettingsRoute, s.OpenSettings);
            Routes.Post(SacGate.RestartRoute, s.Restart);
            Routes.Post(SacGate.ExitRoute, s.Exit);
            // The device description and WS-Discovery metadata the discovery module announces.
            Routes.Get("/device.xml", (req, res) => ResponseHelper.SendBinary(res, Encoding.UTF8.GetBytes(
                DiscoveryModule.GetDeviceXml(req.Url.Host, Settings.RestPort, DiscoveryModule.GetFriendlyName(Settings))), "text/xml; charset=utf-8"));
            // The SOAP body is read whole, and the reply uses the host the caller addressed, with
            // the REST port from Settings.
            Routes.Post("/wsd", (req, res) => ResponseHelper.SendBinary(res, Encoding.UTF8.GetBytes(DiscoveryModule.GetWsdMetadataResponse(
                ResponseHelper.ReadRequestBody(req), req.Url.Host, Settings.RestPort, DiscoveryModule.GetFriendlyName(Settings))), "application/soap+xml; charset=utf-8"));

            var p = new PlayerHandlers(Api, Settings, Access);
            Routes.Get("/player/status", p.GetStatus);
            Routes.Post("/player/pause", p.Pause);
            Routes.Post("/player/report-play", p.ReportPlay);
            // (.+) lets the file part contain slashes before /artwork.
            Routes.Pattern("^/library/file/(.+)/artwork$", "GET", p.GetArtwork);
            Routes.Prefix("/library/file/", "GET", p.GetFile);
            // Every GET under /stream/ goes to Stream.
            Routes.Prefix("/stream/", "GET", p.Stream);
        }
    }
}
