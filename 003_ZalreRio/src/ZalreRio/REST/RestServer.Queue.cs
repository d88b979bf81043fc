/*
 * Registers queue read, edit and playback routes on one QueueHandlers, exposed as Queue once
 * built, and sets the statics that all QueueHandlers share.
 */
using System.Net;
using ZalreRio.Core;
using ZalreRio.REST.Handlers;
using ZalreRio.REST.Routing;

namespace ZalreRio.REST
{
    public sealed partial class RestServer
    {
        public QueueHandlers Queue { get; private set; }

        partial void RegisterQueueRoutes()
        {
            // The projection secret is looked up per call for the given hub id, null when
            // SacSecret has none; AutoQEngine is taken as it stands now, so a later assignment
            // does not reach this handler.
            var q = Queue = new QueueHandlers(Api, Access, CueResolver, Settings, SacNonces)
            {
                ProjectionSecretSource = hubId => SacSecret.TryCurrent(hubId, out var secret, null) ? secret : null,
                AutoQEngine = AutoQEngine,
            };
            // Static fields: every QueueHandlers instance sees the same registry, journal and UI
            // context.
            QueueHandlers.ClientRegistry = Clients;
            QueueHandlers.Journal = Journal;
            QueueHandlers.NativeProjectionUiContext = UiContext;
            Routes.Get("/queue", q.GetQueue);
            Routes.Get("/queue/current", (req, res) => q.GetCurrentIndex(res));
            Routes.Get("/queue/next-index", q.GetNextIndex);
            Routes.Get("/queue/has-prior", (req, res) => q.HasPriorTracks(res));
            Routes.Get("/queue/has-following", (req, res) => q.HasFollowingTracks(res));
            // \d+ lets int.Parse see only digits, but a run past Int32.MaxValue makes it throw
            // OverflowException.
            Routes.Pattern("^/queue/(\\d+)/url$", "GET", (i, req, res) => q.GetFileUrl(int.Parse(i), res));
            Routes.Pattern("^/queue/(\\d+)/tag$", "GET", (i, req, res) => q.GetFileTag(int.Parse(i), req, res));
            Routes.Pattern("^/queue/(\\d+)/property$", "GET", (i, req, res) => q.GetFileProperty(int.Parse(i), req, res));
            Routes.Pattern("^/queue/(\\d+)$", "DELETE", (i, req, res) => q.RemoveAt(int.Parse(i), req, res));
            Routes.Post("/queue/add", q.Add);
            Routes.Post("/queue/clear", q.Clear);
            Routes.Post("/queue/playnow", q.PlayNow);
            Routes.Post("/queue/play", q.PlayAtIndex);
            Routes.Post("/queue/move", q.Move);
            Routes.Post("/queue/play-library-shuffled", q.PlayLibraryShuffled);
            Routes.Post("/queue/projection", q.ProjectNativeQueue);
            Routes.Post("/queue/playlist", q.PlayList);
        }
    }
}
