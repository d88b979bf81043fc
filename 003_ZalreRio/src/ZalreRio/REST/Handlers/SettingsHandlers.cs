/*
 * Exposes host application settings as JSON by calling one getter on the injected API per endpoint
 * and wrapping the result in a success response. Handlers that take options read them from the
 * query string and parse them case-insensitively into the API's enum types. The skin-colour and
 * convert-command endpoints tolerate bad values, while the metadata-field and setting-id endpoints
 * answer 400. Handlers without a try block let API exceptions reach their caller, and the others
 * turn them into a 500 with the exception message.
 */
using System;
using System.Net;
using System.Web;
using ZalreRio.Core;

namespace ZalreRio.REST.Handlers
{
    public class SettingsHandlers
    {
        private readonly IMusicBeeApi _api;

        public SettingsHandlers(IMusicBeeApi api)
        {
            _api = api ?? throw new ArgumentNullException(nameof(api));
        }

        /// <summary>
        /// No try block here, so an exception from the API call propagates to whoever dispatched
        /// this handler; the same holds for the other single-getter endpoints.
        /// </summary>
        public void GetStoragePath(HttpListenerResponse response)
        {
            var path = _api.Setting_GetPersistentStoragePath();
            ResponseHelper.SendSuccess(response, new { path });
        }

        public void GetSkin(HttpListenerResponse response)
        {
            var skin = _api.Setting_GetSkin();
            ResponseHelper.SendSuccess(response, new { skin });
        }

        public void GetSkinElementColor(HttpListenerRequest request, HttpListenerResponse response)
        {
            try
            {
                var query = HttpUtility.ParseQueryString(request.Url.Query);
                // Presets used when a parameter is absent or empty.
                var element = SkinElement.SkinSubPanel;
                var state = ElementState.ElementStateDefault;
                var component = ElementComponent.ComponentBackground;

                // An unrecognised value produces no error: TryParse's failure result overwrites
                // the preset with the enum's zero value, and its return value is ignored. Numeric
                // strings also parse, so element=3 yields the enum value 3.
                if (!string.IsNullOrEmpty(query["element"]))
                    Enum.TryParse(query["element"], true, out element);
                if (!string.IsNullOrEmpty(query["state"]))
                    Enum.TryParse(query["state"], true, out state);
                if (!string.IsNullOrEmpty(query["component"]))
                    Enum.TryParse(query["component"], true, out component);

                var colour = _api.Setting_GetSkinElementColour(element, state, component);
                // Keeps only the low 24 bits and prints them as six uppercase hex digits in the
                // integer's own byte order, highest first; for example 0x1234ABCD becomes #34ABCD
                // and 255 becomes #0000FF. The unmasked integer is also returned as colorRef.
                var hex = $"#{colour & 0xFFFFFF:X6}";

                ResponseHelper.SendSuccess(response, new
                {
                    element = element.ToString(),
                    state = state.ToString(),
                    component = component.ToString(),
                    colorRef = colour,
                    hex
                });
            }
            catch (Exception ex)
            {
                ResponseHelper.SendError(response, 500, "INTERNAL_ERROR", ex.Message, ex);
            }
        }

        public void GetWindowBordersSkinned(HttpListenerResponse response)
        {
            var bordered = _api.Setting_IsWindowBordersSkinned();
            ResponseHelper.SendSuccess(response, new { skinned = bordered });
        }

        public void GetFieldName(HttpListenerRequest request, HttpListenerResponse response)
        {
            try
            {
                var query = HttpUtility.ParseQueryString(request.Url.Query);
                // A missing field parameter falls back to TrackTitle, but a present value that
                // does not parse is a 400 here, unlike the lenient skin-colour parameters.
                if (!Enum.TryParse(query["field"] ?? "TrackTitle", true, out MetaDataType field))
                {
                    ResponseHelper.SendError(response, 400, "INVALID_REQUEST", "Invalid metadata field");
                    return;
                }

                var name = _api.Setting_GetFieldName(field);
                ResponseHelper.SendSuccess(response, new { field = field.ToString(), name });
            }
            catch (Exception ex)
            {
                ResponseHelper.SendError(response, 500, "INTERNAL_ERROR", ex.Message, ex);
            }
        }

        public void GetDataType(HttpListenerRequest request, HttpListenerResponse response)
        {
            try
            {
                var query = HttpUtility.ParseQueryString(request.Url.Query);
                // Same field parsing and TrackTitle fallback as GetFieldName; the data type is
                // returned by its enum name.
                if (!Enum.TryParse(query["field"] ?? "TrackTitle", true, out MetaDataType field))
                {
                    ResponseHelper.SendError(response, 400, "INVALID_REQUEST", "Invalid metadata field");
                    return;
                }

                var type = _api.Setting_GetDataType(field);
                ResponseHelper.SendSuccess(response, new { field = field.ToString(), dataType = type.ToString() });
            }
            catch (Exception ex)
            {
                ResponseHelper.SendError(response, 500, "INTERNAL_ERROR", ex.Message, ex);
            }
        }

        public void GetLastFmUser(HttpListenerResponse response)
        {
            var user = _api.Setting_GetLastFmUserId();
            ResponseHelper.SendSuccess(response, new { user });
        }

        public void GetWebProxy(HttpListenerResponse response)
        {
            var proxy = _api.Setting_GetWebProxy();
            ResponseHelper.SendSuccess(response, new { proxy });
        }

        public void GetValue(HttpListenerRequest request, HttpListenerResponse response)
        {
            try
            {
                var query = HttpUtility.ParseQueryString(request.Url.Query);
                // Unlike the field endpoints there is no default here, so id must be supplied.
                var idParam = query["id"];
                if (string.IsNullOrEmpty(idParam))
                {
                    ResponseHelper.SendError(response, 400, "INVALID_REQUEST", "Missing 'id' parameter");
                    return;
                }
                if (!Enum.TryParse(idParam, true, out SettingId settingId))
                {
                    // The error lists every SettingId name so a client can see the accepted
                    // values; matching is case-insensitive.
                    ResponseHelper.SendError(response, 400, "INVALID_REQUEST",
                        $"Invalid setting ID. Valid: {String.Join(", ", Enum.GetNames(typeof(SettingId)))}");
                    return;
                }

                // The value comes back through an out parameter typed as object and is serialised
                // as whatever runtime type the API returned.
                _api.Setting_GetValue(settingId, out object value);
                ResponseHelper.SendSuccess(response, new { id = settingId.ToString(), value });
            }
            catch (Exception ex)
            {
                ResponseHelper.SendError(response, 500, "INTERNAL_ERROR", ex.Message, ex);
            }
        }

        public void GetConvertCommandLine(HttpListenerRequest request, HttpListenerResponse response)
        {
            try
            {
                var query = HttpUtility.ParseQueryString(request.Url.Query);
                var codec = FileCodec.Mp3;
                var quality = EncodeQuality.HighQuality;

                // Same lenient parsing as the skin-colour endpoint: a bad codec or quality becomes
                // the enum's zero value, and the echoed names show what was actually used.
                if (!string.IsNullOrEmpty(query["codec"]))
                    Enum.TryParse(query["codec"], true, out codec);
                if (!string.IsNullOrEmpty(query["quality"]))
                    Enum.TryParse(query["quality"], true, out quality);

                var cmdLine = _api.Setting_GetFileConvertCommandLine(codec, quality);
                ResponseHelper.SendSuccess(response, new
                {
                    codec = codec.ToString(),
                    quality = quality.ToString(),
                    commandLine = cmdLine
                });
            }
            catch (Exception ex)
            {
                ResponseHelper.SendError(response, 500, "INTERNAL_ERROR", ex.Message, ex);
            }
        }

        public void GetAllSettings(HttpListenerResponse response)
        {
            try
            {
                // All five reads run before anything is sent, so one failing getter turns the
                // whole response into a 500 rather than a partial result.
                var path = _api.Setting_GetPersistentStoragePath();
                var skin = _api.Setting_GetSkin();
                var bordered = _api.Setting_IsWindowBordersSkinned();
                var lastFm = _api.Setting_GetLastFmUserId();
                var proxyInfo = _api.Setting_GetWebProxy();

                ResponseHelper.SendSuccess(response, new
                {
                    storagePath = path,
                    skin,
                    windowBordersSkinned = bordered,
                    lastFmUser = lastFm,
                    proxy = proxyInfo
                });
            }
            catch (Exception ex)
            {
                ResponseHelper.SendError(response, 500, "INTERNAL_ERROR", ex.Message, ex);
            }
        }
    }
}
