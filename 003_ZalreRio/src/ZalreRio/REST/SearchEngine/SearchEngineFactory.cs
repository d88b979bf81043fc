/*
 * Picks a search engine name from the argument, else the configured setting, else "mb", and builds
 * a fresh MbSearchEngine over the MusicBee API on every call.
 */
using System;
using MBXU.Search;

namespace ZalreRio.REST.SearchEngine
{
    public class SearchEngineFactory
    {
        private static readonly ZalreRio.Core.Logger _logger = ZalreRio.Core.HubLogger.GetLogger("SearchEngineFactory");

        private readonly ZalreRio.Core.IMusicBeeApi _api;
        private readonly ZalreRio.Core.HubSettings _hubSettings;
        private readonly MBXU.Search.SearchSettings _searchSettings;

        public SearchEngineFactory(
            ZalreRio.Core.IMusicBeeApi api,
            ZalreRio.Core.HubSettings hubSettings,
            MBXU.Search.SearchSettings searchSettings)
        {
            _api = api ?? throw new ArgumentNullException(nameof(api));
            _hubSettings = hubSettings ?? throw new ArgumentNullException(nameof(hubSettings));
            _searchSettings = searchSettings ?? throw new ArgumentNullException(nameof(searchSettings));
        }

        public ISearchEngine Resolve(string engineName = null)
        {
            // A blank argument defers to the settings, and blank settings give "mb". For example,
            // " MB " is trimmed and lowercased to "mb". Any other name is only logged, and the MB
            // engine is still returned.
            string effective = string.IsNullOrWhiteSpace(engineName) ? (string.IsNullOrWhiteSpace(_searchSettings.SearchEngine) ? "mb" : _searchSettings.SearchEngine) : engineName;
            effective = effective.Trim().ToLowerInvariant();

            if (effective != "mb")
            {
                _logger.Debug("Engine '{0}' not available — falling back to MB", effective);
            }

            var source = new MbLibrarySource(_api);
            return new MbSearchEngine(source, _searchSettings);
        }

        /// <summary>
        /// Resolves the default engine and returns its state, which for the MB engine is the "n/a"
        /// placeholder.
        /// </summary>
        public EngineIndexState GetFts5StateSnapshot()
        {
            return Resolve().GetState();
        }
    }
}
