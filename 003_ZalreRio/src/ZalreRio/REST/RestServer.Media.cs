/*
 * Registers media settings, category, list, next and file routes for images and videos on one
 * MediaHandler.
 */
using ZalreRio.REST.Handlers;

namespace ZalreRio.REST
{
    public sealed partial class RestServer
    {
        partial void RegisterMediaRoutes()
        {
            var m = new MediaHandler(Settings, Access);
            Routes.Get("/media/settings", m.GetSettings);
            Routes.Get("/media/images/categories", m.GetImageCategories);
            Routes.Get("/media/videos/categories", m.GetVideoCategories);
            // The category stops at a slash but (.+) lets the file part contain slashes; Split
            // hands both to the handler.
            Routes.Pattern("^/media/images/([^/]+)/file/(.+)$", "GET", (p, req, res) => Split(p, (c, f) => m.ServeImage(c, f, req, res)));
            Routes.Pattern("^/media/videos/([^/]+)/file/(.+)$", "GET", (p, req, res) => Split(p, (c, f) => m.ServeVideo(c, f, req, res)));
            // ^/media/images/([^/]+)$ cannot take a path ending in /next, so next and list never
            // collide.
            Routes.Pattern("^/media/images/([^/]+)/next$", "GET", m.NextImage);
            Routes.Pattern("^/media/videos/([^/]+)/next$", "GET", m.NextVideo);
            Routes.Pattern("^/media/images/([^/]+)$", "GET", m.ListImages);
            Routes.Pattern("^/media/videos/([^/]+)$", "GET", m.ListVideos);
        }
    }
}
