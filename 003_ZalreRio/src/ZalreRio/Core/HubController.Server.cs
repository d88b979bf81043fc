/*
 * Builds the REST server and the services wired to it, and tears them down. StartServer creates
 * the server, loads the library shuffle cycle from the settings folder, points the search
 * post-filters and mood-model selection at AutoQEngine and the settings, then starts the server
 * and the saved-search scheduler. StopServer disposes the scheduler, stops and drops the server,
 * then disposes the influence list. Once _server is null, BroadcastEvent does nothing and
 * CountClients reports zero.
 */
using System.IO;
using System.Linq;
using ZalreRio.REST;

namespace ZalreRio.Core
{
    // The REST + WebSocket server's part of the hub.
    public sealed partial class HubController
    {
        private RestServer _server;
        private SavedSearch.SavedSearchScheduler _savedSearches;
        private InfluenceList _influences;
        private JALMEVIOQueueApiNative _shuffle;
        public RestServer Server => _server;

        /// <summary>The plugin's Settings window opener (it posts to MusicBee's UI thread), for POST /system/open-settings.</summary>
        public System.Action OpenSettings { get; set; }

        partial void StartServer()
        {
            _server = new RestServer(Settings, MusicBee, UiContext) { OpenSettings = OpenSettings, AutoQEngine = AutoQEngine, VolumeRestored = NoteVolume };
            // data is the folder that holds zalrerio.json; the shuffle state sits under
            // data/shuffle/state_library.
            string data = Path.GetDirectoryName(Settings.SettingsPath), shuffleState = Path.Combine(data, "shuffle", "state_library");
            MusicBee.Library_QueryFilesEx(null, out var pool);
            ShuffleEngine cycle;
            // The cycle's pool is what MusicBee returns for a null query, with the state loaded
            // from shuffleState; the same object also becomes the server's native plugin.
            _server.Plugins.Native = _shuffle = new JALMEVIOQueueApiNative(cycle = new ShuffleEngine(pool, ShuffleState.Load(shuffleState)),
                AutoQEngine.Bans, _influences = new InfluenceList(data), Settings, MusicBee, shuffleState);
            cycle.State.Save(shuffleState);
            // A refresh queries the library again and swaps the pool; it returns false, and keeps
            // the old pool, when MusicBee's query fails.
            _shuffle.RefreshPoolHook = () => { if (!MusicBee.Library_QueryFilesEx(null, out var files)) return false; cycle.SetPool(files); return true; };
            _server.Broadcaster.ClientCountChanged += count => ClientCountChanged?.Invoke(count);
            SearchDsl.PostFilterMood.Lookup = url => AutoQEngine.TopMatches(url).Select(m => m.channel.Name).FirstOrDefault();
            SearchDsl.PostFilterVa.Lookup = AutoQEngine.ScannedVaOrNull;
            SearchDsl.PostFilterKey.Lookup = url => AutoQEngine.MoodCache.LookupMoodCache(url)?.CamelotCode;
            MoodModelSelection.DataFolder = data;
            MoodModelLoader.Selection = () => Settings.AutoQ?.Model;
            _server.Start();
            (_savedSearches = new SavedSearch.SavedSearchScheduler(_server.SavedSearches, _server.SavedSearchEvaluator, _server.Broadcaster, () => Settings)).Start();
        }

        partial void StopServer()
        {
            _savedSearches?.Dispose();
            _server?.Stop();
            _server = null;
            _influences?.Dispose();
        }

        partial void BroadcastEvent(string eventName, object data) => _server?.Broadcaster.BroadcastEvent(eventName, data);

        partial void CountClients(ref int count) => count = _server?.Broadcaster.ConnectedClientCount ?? 0;
    }
}
