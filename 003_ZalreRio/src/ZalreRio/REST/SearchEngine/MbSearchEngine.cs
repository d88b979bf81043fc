/*
 * Adapts the search service from MBXU.Search to the ISearchEngine shape. Queries pass straight
 * through, while highlight, suggestion and index-state calls answer with fixed empty or
 * placeholder values. HighlightSpan and EngineIndexState are the plain result shapes those calls
 * return.
 */
using System.Collections.Generic;
using MBXU.Search;

namespace ZalreRio.REST.SearchEngine
{
    public class HighlightSpan
    {
        public int Start { get; set; }
        public int End { get; set; }
    }

    public class EngineIndexState
    {
        public string Engine { get; set; } = "mb";
        public string State { get; set; } = "n/a";
        public int? IndexedTracks { get; set; }
        public System.DateTime? LastBuiltAt { get; set; }
        public System.DateTime? LastReconciledAt { get; set; }
        public int? SchemaVersion { get; set; }
        public string CurrentPhase { get; set; }
        public int? ProgressIndexed { get; set; }
        public int? ProgressTotal { get; set; }
    }

    /// <summary>
    /// Zero-behavior-change wrapper of the existing SearchService.
    /// All real logic and scoring stay inside MBXU.Search.
    /// </summary>
    public class MbSearchEngine : ISearchEngine
    {
        /// <summary>
        /// Built once per engine from the source and settings given to the constructor; every Query
        /// goes to this instance.
        /// </summary>
        private readonly SearchService _service;

        public MbSearchEngine(ILibrarySource source, SearchSettings settings)
        {
            if (source == null) throw new System.ArgumentNullException(nameof(source));
            if (settings == null) throw new System.ArgumentNullException(nameof(settings));
            _service = new SearchService(source, settings);
        }

        /// <summary>
        /// Matches the name SearchEngineFactory resolves to by default.
        /// </summary>
        public string Name => "mb";

        public SearchResponse Query(SearchRequest req)
        {
            return _service.Query(req);
        }

        public IReadOnlyList<HighlightSpan> Highlight(string text, string query)
        {
            return System.Array.Empty<HighlightSpan>();
        }

        public IReadOnlyList<string> Suggest(string prefix, int limit)
        {
            return System.Array.Empty<string>();
        }

        /// <summary>
        /// Reports only the engine name. State stays "n/a", and all counts, timestamps and progress
        /// fields stay null.
        /// </summary>
        public EngineIndexState GetState()
        {
            return new EngineIndexState
            {
                Engine = Name,
                State = "n/a"
            };
        }
    }
}
