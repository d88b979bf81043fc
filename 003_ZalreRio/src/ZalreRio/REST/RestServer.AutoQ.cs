/*
 * Registers the AutoQ, station and program routes, each group skipped entirely when AutoQEngine is
 * null at registration time, so the engine must be assigned first. Each group builds one handler
 * object that all its routes share, and that handler reaches the engine and the Settings, Access
 * and Party values passed to it.
 */
using System.IO;
using ZalreRio.Core;
using ZalreRio.Core.Stations;
using ZalreRio.REST.Handlers;

namespace ZalreRio.REST
{
    public sealed partial class RestServer
    {
        /// <summary>The hub's AutoQ engine; the AutoQ, station and program routes serve it.</summary>
        public AutoQEngine AutoQEngine { get; set; }

        partial void RegisterAutoQRoutes()
        {
            if (AutoQEngine == null) return;
            // AlbumIndex is built over Api once, here, and lives as long as this handler.
            var a = new AutoQHandlers(AutoQEngine, Api, Settings, Access, Party, Broadcaster, RateLimiter, albumIndex: new AlbumIndex(Api));
            // Lambdas like this one discard the request for handlers that take only the response;
            // method groups get both.
            Routes.Get("/autoq/status", (req, res) => a.GetStatus(res));
            Routes.Post("/autoq/start", a.Start);
            Routes.Post("/autoq/stop", a.Stop);
            Routes.Post("/autoq/reset", a.Reset);
            Routes.Get("/autoq/radio", (req, res) => a.GetRadio(res));
            Routes.Post("/autoq/radio/flow", a.RadioFlow);
            Routes.Post("/autoq/radio/tightness", a.RadioTightness);
            Routes.Post("/autoq/radio/start", a.RadioStart);
            Routes.Post("/autoq/radio/stop", a.RadioStop);
            Routes.Post("/autoq/radio/generate", a.RadioGenerate);
            Routes.Post("/autoq/radio/connect", a.RadioConnect);
            Routes.Post("/autoq/radio/connect/queue", a.RadioConnectQueue);
            // Dice serves both routes; the flag is false for /autoq/dice and true for
            // /autoq/dice/select.
            Routes.Post("/autoq/dice", (req, res) => a.Dice(req, res, false));
            Routes.Post("/autoq/dice/select", (req, res) => a.Dice(req, res, true));
            Routes.Post("/autoq/send", a.Send);
            Routes.Post("/autoq/react", a.React);
            Routes.Get("/autoq/vibe-list", a.GetVibeList);
            Routes.Post("/autoq/vibe-list/refresh", a.RefreshVibeList);
            Routes.Post("/autoq/refresh-queue", a.RefreshAndQueueAction);
            Routes.Get("/autoq/taste-explorer", a.GetTasteExplorer);
            Routes.Get("/autoq/similar", a.GetSimilar);
            Routes.Get("/autoq/pick", (req, res) => a.PickNextTrack(res));
            Routes.Post("/autoq/unban", a.Unban);
            Routes.Get("/autoq/banned", (req, res) => a.IsBanned(res));
            Routes.Get("/autoq/mood-cache/status", (req, res) => a.GetMoodCacheStatus(res));
            Routes.Get("/autoq/edges/coverage", (req, res) => a.GetEdgeCoverage(res));
            Routes.Get("/autoq/moods", (req, res) => a.GetMoods(res));
            Routes.Get("/autoq/moods/browse", a.BrowseMoodChannel);
            Routes.Get("/autoq/track-mood", a.GetTrackMood);
            // The capture admits only hex digits of either case, so any other hash form matches no
            // route here.
            Routes.Pattern("^/autoq/mood-by-hash/([0-9a-fA-F]+)$", "GET", a.GetTrackMoodByHash);
            Routes.Post("/autoq/mood", a.SetMood);
            Routes.Get("/autoq/reactions", a.GetReactions);
            Routes.Post("/autoq/retag-moods", a.RetagMoods);
            Routes.Post("/autoq/clear-mood-tags", a.ClearMoodTags);
            Routes.Get("/autoq/mood-tag-progress", a.MoodTagProgress);
            Routes.Get("/autoq/moods.json", a.GetMoodsFile);
            Routes.Get("/autoq/stats", a.GetStats);
            Routes.Get("/autoq/settings", (req, res) => a.GetAutoQSettings(res));
            Routes.Post("/autoq/settings", a.UpdateAutoQSettings);
            Routes.Get("/autoq/autocal/candidates", a.GetAutoCalCandidates);
            Routes.Get("/autoq/mood-map", (req, res) => a.GetMoodMap(res));
            Routes.Post("/autoq/mood/reload", a.ReloadMoods);
        }

        partial void RegisterStationsRoutes()
        {
            if (AutoQEngine == null) return;
            // Station and influence stores are opened over DataFolder; RegisterProgramsRoutes
            // opens a second StationStore over the same folder, so the two handlers hold separate
            // store objects.
            var s = new StationsHandler(new StationStore(DataFolder), new StationInfluenceStore(DataFolder), AutoQEngine, Settings, Access, Party);
            Routes.Get("/autoq/stations", s.HandleList);
            Routes.Post("/autoq/stations", s.HandleCreate);
            Routes.Post("/autoq/stations/create-from-run", s.HandleCreateFromRun);
            // GET and DELETE on one path reach different handlers, chosen by the method string.
            Routes.Pattern("^/autoq/stations/([^/]+)/influences$", "GET", s.HandleGetInfluences);
            Routes.Pattern("^/autoq/stations/([^/]+)/influences$", "DELETE", s.HandleRemoveInfluence);
            Routes.Pattern("^/autoq/stations/([^/]+)/rename$", "POST", s.HandleRename);
            Routes.Pattern("^/autoq/stations/([^/]+)/play$", "POST", s.HandlePlay);
            // [^/]+ stops at a slash, so this pattern never takes the /influences, /rename or
            // /play paths above; the bare /autoq/stations list and create are exact routes.
            Routes.Pattern("^/autoq/stations/([^/]+)$", "GET", s.HandleGet);
            Routes.Pattern("^/autoq/stations/([^/]+)$", "DELETE", s.HandleDelete);
        }

        partial void RegisterProgramsRoutes()
        {
            if (AutoQEngine == null) return;
            // ProgramsHandler gets both a ProgramStore and a StationStore over DataFolder.
            var p = new ProgramsHandler(new ProgramStore(DataFolder), new StationStore(DataFolder), AutoQEngine, Settings, Access, Party);
            Routes.Get("/autoq/programs", p.HandleList);
            Routes.Post("/autoq/programs", p.HandleCreate);
            Routes.Pattern("^/autoq/programs/([^/]+)/play$", "POST", p.HandlePlay);
            Routes.Pattern("^/autoq/programs/([^/]+)$", "GET", p.HandleGet);
            // PUT updates and DELETE removes at the same per-program path GET reads.
            Routes.Pattern("^/autoq/programs/([^/]+)$", "PUT", p.HandleUpdate);
            Routes.Pattern("^/autoq/programs/([^/]+)$", "DELETE", p.HandleDelete);
        }
    }
}
