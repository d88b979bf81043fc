/*
 * Registers three groups on handlers built over Api: GET settings lookups, the pending file's URL,
 * property and tag, and POST notices for file sync start, end and delete. Each group gets its own
 * handler object.
 */
using ZalreRio.REST.Handlers;

namespace ZalreRio.REST
{
    // MusicBee's settings, the pending file and the file-sync notices: no path for these is named
    // anywhere, so they sit under the prefixes ProfileRequestGate classifies (/settings, /pending).
    public sealed partial class RestServer
    {
        partial void RegisterSettingsRoutes()
        {
            var s = new SettingsHandlers(Api);
            // Lambdas drop the request for handlers that take only the response, while method
            // groups such as GetSkinElementColor receive it.
            Routes.Get("/settings/storage-path", (req, res) => s.GetStoragePath(res));
            Routes.Get("/settings/skin", (req, res) => s.GetSkin(res));
            Routes.Get("/settings/skin-element-color", s.GetSkinElementColor);
            Routes.Get("/settings/window-borders-skinned", (req, res) => s.GetWindowBordersSkinned(res));
            Routes.Get("/settings/field-name", s.GetFieldName);
            Routes.Get("/settings/data-type", s.GetDataType);
            Routes.Get("/settings/lastfm-user", (req, res) => s.GetLastFmUser(res));
            Routes.Get("/settings/web-proxy", (req, res) => s.GetWebProxy(res));
            Routes.Get("/settings/value", s.GetValue);
            Routes.Get("/settings/convert-command-line", s.GetConvertCommandLine);
            Routes.Get("/settings/all", (req, res) => s.GetAllSettings(res));
        }

        partial void RegisterPendingRoutes()
        {
            // Pending lookups take the request only for property and tag; url and the bare route
            // pass just the response.
            var p = new PendingHandlers(Api);
            Routes.Get("/pending", (req, res) => p.GetPending(res));
            Routes.Get("/pending/url", (req, res) => p.GetFileUrl(res));
            Routes.Get("/pending/property", p.GetFileProperty);
            Routes.Get("/pending/tag", p.GetFileTag);
        }

        partial void RegisterMBSyncRoutes()
        {
            // Four POST routes, one per notice, each a method group that gets the request.
            var m = new MBSyncHandlers(Api);
            Routes.Post("/mbsync/file-start", m.FileStart);
            Routes.Post("/mbsync/file-end", m.FileEnd);
            Routes.Post("/mbsync/file-delete-start", m.FileDeleteStart);
            Routes.Post("/mbsync/file-delete-end", m.FileDeleteEnd);
        }
    }
}
