/*
 * Registers field-provider routes over one CustomFieldManager with a single provider; each
 * per-field route passes the captured field id to its handler after the request and response.
 */
using ZalreRio.Core.CustomFields;
using ZalreRio.REST.Handlers;

namespace ZalreRio.REST
{
    public sealed partial class RestServer
    {
        partial void RegisterCustomFieldsRoutes()
        {
            // The mood cache is fetched through a delegate, so it is null while no AutoQEngine is
            // set and follows an engine assigned later.
            var manager = new CustomFieldManager(Api, new ICustomFieldProvider[] { new SmfmFieldProvider(() => AutoQEngine?.MoodCache, Settings) });
            var f = new CustomFieldsHandlers(manager, Settings, Access);
            Routes.Get("/fields/providers", f.GetProviders);
            Routes.Pattern("^/fields/([^/]+)/coverage$", "GET", (id, req, res) => f.GetCoverage(req, res, id));
            Routes.Pattern("^/fields/([^/]+)/track$", "GET", (id, req, res) => f.TrackScores(req, res, id));
            Routes.Pattern("^/fields/([^/]+)/retag$", "POST", (id, req, res) => f.Retag(req, res, id));
            Routes.Pattern("^/fields/([^/]+)/clear$", "POST", (id, req, res) => f.Clear(req, res, id));
            Routes.Pattern("^/fields/([^/]+)/config$", "POST", (id, req, res) => f.Config(req, res, id));
        }
    }
}
