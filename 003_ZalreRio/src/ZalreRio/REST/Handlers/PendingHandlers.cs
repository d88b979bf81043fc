/*
 * Exposes the player's pending file over HTTP through the IMusicBeeApi given at construction, with
 * every reply written by ResponseHelper. GetFileProperty and GetFileTag read an enum name from the
 * query string without regard to case, answer 400 for an unknown name and 500 for any exception.
 * GetFileUrl and GetPending catch nothing. GetPending checks the URL first and gathers tags and
 * properties only when one exists.
 */
using System;
using System.Net;
using System.Web;
using ZalreRio.Core;

namespace ZalreRio.REST.Handlers
{
    public class PendingHandlers
    {
        private readonly IMusicBeeApi _api;

        public PendingHandlers(IMusicBeeApi api)
        {
            // A null api fails here at construction instead of on the first request.
            _api = api ?? throw new ArgumentNullException(nameof(api));
        }

        public void GetFileUrl(HttpListenerResponse response)
        {
            var url = _api.Pending_GetFileUrl();
            ResponseHelper.SendSuccess(response, new
            {
                url,
                hasPending = !string.IsNullOrEmpty(url)
            });
        }

        public void GetFileProperty(HttpListenerRequest request, HttpListenerResponse response)
        {
            try
            {
                var query = HttpUtility.ParseQueryString(request.Url.Query);
                // A missing type parameter means Url, and because parsing ignores case, ?type=size
                // resolves to Size.
                var typeStr = query["type"] ?? "Url";
                if (!Enum.TryParse<FilePropertyType>(typeStr, true, out var propType))
                {
                    // The 400 message lists every FilePropertyType name so the caller can see the
                    // accepted values.
                    ResponseHelper.SendError(response, 400, "INVALID_REQUEST",
                        "Invalid property type. Valid: " + string.Join(", ", Enum.GetNames(typeof(FilePropertyType))));
                    return;
                }
                var value = _api.Pending_GetFileProperty(propType);
                ResponseHelper.SendSuccess(response, new { type = propType.ToString(), value });
            }
            catch (Exception ex)
            {
                ResponseHelper.SendError(response, 500, "INTERNAL_ERROR", ex.Message, ex);
            }
        }

        public void GetFileTag(HttpListenerRequest request, HttpListenerResponse response)
        {
            try
            {
                var query = HttpUtility.ParseQueryString(request.Url.Query);
                // With no field parameter the handler returns the track title.
                var fieldStr = query["field"] ?? "TrackTitle";
                if (!Enum.TryParse<MetaDataType>(fieldStr, true, out var field))
                {
                    ResponseHelper.SendError(response, 400, "INVALID_REQUEST", "Invalid metadata field");
                    return;
                }
                var value = _api.Pending_GetFileTag(field);
                ResponseHelper.SendSuccess(response, new { field = field.ToString(), value });
            }
            catch (Exception ex)
            {
                ResponseHelper.SendError(response, 500, "INTERNAL_ERROR", ex.Message, ex);
            }
        }

        public void GetPending(HttpListenerResponse response)
        {
            // Retrieve basic information for the pending file.
            var url = _api.Pending_GetFileUrl();
            // An empty URL short-circuits, so no tags or properties are requested.
            if (string.IsNullOrEmpty(url))
            {
                ResponseHelper.SendSuccess(response, new { hasPending = false });
                return;
            }

            var title = _api.Pending_GetFileTag(MetaDataType.TrackTitle);
            var artist = _api.Pending_GetFileTag(MetaDataType.Artist);
            var album = _api.Pending_GetFileTag(MetaDataType.Album);
            var kind = _api.Pending_GetFileProperty(FilePropertyType.Kind);
            var size = _api.Pending_GetFileProperty(FilePropertyType.Size);

            // Null tags and properties become "", so those fields are always strings in the reply.
            ResponseHelper.SendSuccess(response, new
            {
                hasPending = true,
                url,
                title = title ?? "",
                artist = artist ?? "",
                album = album ?? "",
                kind = kind ?? "",
                size = size ?? ""
            });
        }
    }
}
