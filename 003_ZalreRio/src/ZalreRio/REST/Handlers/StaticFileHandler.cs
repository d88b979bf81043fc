using System;
using System.Net;
using ZalreRio.Core;

namespace ZalreRio.REST.Handlers
{
    /// <summary>What the hub's pages share with the settings window: whose theme a caller sees, and which transport target is the HUD.</summary>
    public static class StaticFileHandler
    {
        private const string DeviceThemeCookie = "mbxh_device_theme";

        /// <summary>The caller's view: the device override its cookie carries, else the hub's theme.</summary>
        public static ThemeSettings ThemeFor(HttpListenerRequest request, ThemeSettings hubTheme)
        {
            string value = request?.Cookies[DeviceThemeCookie]?.Value;
            return string.IsNullOrEmpty(value) ? hubTheme : DeviceTheme.Resolve(value, hubTheme);
        }

        /// <summary>True when a transport-button command ("hud") opens the HUD itself.</summary>
        public static bool NamesTheHud(string command)
            => string.Equals(command?.Trim(), "hud", StringComparison.OrdinalIgnoreCase);
    }
}
