/*
 * Builds the saved-search store and evaluator, keeps them as properties other code reads, and
 * serves free search and saved-search routes from them.
 */
using ZalreRio.Core.SavedSearch;
using ZalreRio.REST.Handlers;

namespace ZalreRio.REST
{
    public sealed partial class RestServer
    {
        /// <summary>The saved searches and their evaluator, which the hub's SavedSearchScheduler ticks over.</summary>
        public SavedSearchStore SavedSearches { get; private set; }
        public SavedSearchEvaluator SavedSearchEvaluator { get; private set; }

        partial void RegisterSearchRoutes()
        {
            // With no DataFolder the store falls back to the current directory.
            SavedSearches = new SavedSearchStore(DataFolder ?? ".");
            // Settings.Search is read once, at registration.
            SavedSearchEvaluator = new SavedSearchEvaluator(new MbLibrarySource(Api), Settings.Search);
            var s = new SearchHandlers(SavedSearches, SavedSearchEvaluator, Settings);
            Routes.Get("/search", s.HandleSearch);
            Routes.Get("/search/saved", s.HandleList);
            Routes.Pattern("^/search/saved/([^/]+)/results$", "GET", s.HandleResults);
            Routes.Pattern("^/search/saved/([^/]+)$", "GET", s.HandleGet);
        }
    }
}
