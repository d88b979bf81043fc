/*
 * Plain request and response shapes for track search; the response echoes the query, the resolved
 * mode and the validated sort key.
 */
using System.Collections.Generic;

namespace MBXU.Search;

public class SearchRequest
{
    public string Query { get; set; } = "";
    public SearchMode Mode { get; set; }
    /// <summary>
    /// Page size when none is given; Offset defaults to 0.
    /// </summary>
    public int Limit { get; set; } = 50;
    public int Offset { get; set; }
    public string Sort { get; set; } = "alpha";
    public string Source { get; set; } = "";
}

public class SearchResponse
{
    public int Total { get; set; }
    public SearchMode Mode { get; set; }
    public IReadOnlyList<Dictionary<string, object?>> Tracks { get; set; } = new List<Dictionary<string, object?>>();
    public double TookMs { get; set; }
    public string Sort { get; set; } = "alpha";
    public string Query { get; set; } = "";
}
