using System;
using System.Net;
using System.Text.Json;
using ZalreRio.Core;

namespace ZalreRio.REST.Handlers
{
    // Set stores the per-device override; Clear removes it.
    //
    // Both routes answer with the full theme payload, and that payload reflects the
    // caller's view: a device with an override sees its own theme, a device without
    // one follows the hub. Those two can differ, so these handlers state which one
    // applies instead of leaving SystemHandlers to work out who is asking.
    public sealed class DeviceThemeHandler
    {
        // Device-theme lines go to the hub log under their own category.
        private static readonly Logger _logger = HubLogger.GetLogger("DeviceTheme");

        private readonly HubSettings _settings;
        private readonly SystemHandlers _system;

        public DeviceThemeHandler(HubSettings settings, SystemHandlers system)
        {
            _settings = settings ?? throw new ArgumentNullException("settings");
            _system = system ?? throw new ArgumentNullException("system");
        }

        /// <summary>
        /// Sets (or replaces) the caller's override and reports the result.
        ///
        /// The body may be partial: any mode section is optional, and colours the body
        /// does not mention keep their current values.
        ///
        /// The base they merge over is "the caller's current view": their cookie if
        /// they have one, the hub's theme otherwise. That choice is made here via
        /// <see cref="StaticFileHandler.ThemeFor"/>.
        /// </summary>
        public void Set(HttpListenerRequest request, HttpListenerResponse response)
        {
            ThemeSettings current = _settings.Theme ?? new ThemeSettings();
            ThemeSettings next;
            try
            {
                // The 1048576 limit is 1 MiB (1024 × 1024), passed to the body reader.
                string body = ResponseHelper.ReadRequestBody(request, 1048576);
                if (string.IsNullOrEmpty(body))
                {
                    ResponseHelper.SendError(response, 400, "INVALID_REQUEST", "Missing request body");
                    return;
                }
                // The merge base is the caller's cookie theme when ThemeFor yields one; otherwise
                // it is the hub theme, or defaults if the hub has none.
                next = Apply(body, StaticFileHandler.ThemeFor(request, current) ?? current);
            }
            catch (JsonException)
            {
                ResponseHelper.SendError(response, 400, "INVALID_JSON", "Body is not valid JSON");
                return;
            }
            catch (InvalidOperationException ex)
            {
                // A field of the wrong type — `"background": 5`, `"activeMode": "x"`.
                ResponseHelper.SendError(response, 400, "INVALID_REQUEST",
                    "Theme field has the wrong type: " + ex.Message);
                return;
            }
            catch (FormatException ex)
            {
                ResponseHelper.SendError(response, 400, "INVALID_REQUEST",
                    "Theme field is not a number: " + ex.Message);
                return;
            }

            // Headers must be appended before the payload is written, because HttpListener cannot
            // add them once output has started.
            response.AppendHeader("Set-Cookie", SetCookieHeader(DeviceTheme.Encode(next)));
            _logger.Info("Device theme set for {Client}", request?.RemoteEndPoint?.Address);
            // This passes true because the payload is the caller's new override. Clear passes
            // false.
            _system.WriteThemePayload(response, next, true, request);
        }

        /// <summary>Clears the override and reports the hub's own theme back.</summary>
        public void Clear(HttpListenerRequest request, HttpListenerResponse response)
        {
            // Clearing always succeeds: there is no body and no user input, and expiring
            // the cookie is the whole operation.
            response.AppendHeader("Set-Cookie", ClearCookieHeader());
            _logger.Info("Device theme cleared for {Client} - following the hub", request?.RemoteEndPoint?.Address);
            // The request still carries the old cookie, so the hub theme is passed explicitly
            // rather than resolved from the request.
            _system.WriteThemePayload(response, _settings.Theme ?? new ThemeSettings(), false, request);
        }

        /// <summary>
        /// Builds the caller's resulting theme from the request body over the current one,
        /// then validates it.
        /// </summary>
        internal static ThemeSettings Apply(string bodyJson, ThemeSettings current)
        {
            ThemeSettings resolved = current ?? new ThemeSettings();

            // Round-trip through the codec to get an independent copy to edit.
            string encoded = DeviceTheme.Encode(resolved);
            // Edits below go to this copy, so the hub's ThemeSettings object is never modified by
            // a device request.
            ThemeSettings target = DeviceTheme.Resolve(encoded, resolved);

            // Encode is meant to be total, so Resolve hands back a copy rather than the
            // base. Getting the base back means the codec is broken, which is an error,
            // not a silent fallback.
            if (ReferenceEquals(target, resolved))
            {
                throw new ThemeCopyException(
                    "DeviceTheme.Encode produced \"" + encoded + "\", which TryDecode rejected — "
                    + "Encode is supposed to be total, so the two halves of the codec have diverged.");
            }

            // Parse throws JsonException on malformed input, which Set turns into INVALID_JSON.
            using (JsonDocument doc = JsonDocument.Parse(bodyJson))
            {
                // GetInt32 and GetBoolean throw InvalidOperationException on the wrong JSON kind.
                // GetInt32 throws FormatException for numbers outside Int32, such as 1.5 or
                // 3000000000. Set maps both to 400.
                JsonElement body = doc.RootElement;

                // `activeMode` must be a NUMBER.
                if (body.TryGetProperty("activeMode", out JsonElement activeMode))
                    target.ActiveMode = activeMode.GetInt32();

                if (body.TryGetProperty("mode1", out JsonElement mode1))
                    ThemeJson.ApplyMode(mode1, target.Mode1);

                if (body.TryGetProperty("mode2", out JsonElement mode2))
                    ThemeJson.ApplyMode(mode2, target.Mode2);

                if (body.TryGetProperty("disablePinchZoomLock", out JsonElement pinch))
                    target.DisablePinchZoomLock = pinch.GetBoolean();
            }

            // Validation runs on the merged result, so a partial body is checked together with the
            // values it keeps.
            target.Validate();
            return target;
        }

        /// <summary>
        /// Max-Age 31536000 is 365 days × 86400 seconds.
        /// </summary>
        internal static string SetCookieHeader(string value)
            => "mbxh_device_theme=" + value + "; Path=/; Max-Age=31536000; SameSite=Lax";

        /// <summary>
        /// Path must match the set header, or the browser treats this as a different cookie and
        /// keeps the override.
        /// </summary>
        internal static string ClearCookieHeader()
            => "mbxh_device_theme=; Path=/; Max-Age=0; SameSite=Lax";
    }

    /// <summary>
    /// The codec and the reader disagree about what a theme is — a bug in this
    /// component.
    /// </summary>
    public sealed class ThemeCopyException : Exception
    {
        public ThemeCopyException(string message) : base(message) { }
    }
}
