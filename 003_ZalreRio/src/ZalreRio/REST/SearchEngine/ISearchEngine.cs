/*
 * A named search engine: it answers requests, highlights spans for a query, suggests strings from
 * a prefix and a limit, and reports index state.
 */
using System.Collections.Generic;
using MBXU.Search;
namespace ZalreRio.REST.SearchEngine
{
    public interface ISearchEngine
    {
        string Name { get; }
        SearchResponse Query(SearchRequest req);
        IReadOnlyList<HighlightSpan> Highlight(string text, string query);
        IReadOnlyList<string> Suggest(string prefix, int limit);
        EngineIndexState GetState();
    }
}
