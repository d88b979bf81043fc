/*
 * Plain request and response shapes for three library searches: XML-condition track finds,
 * distinct tag-value lookups and recently played tracks. Each request pages with Limit and Offset,
 * and each response carries Limit, Offset and a Total next to its rows.
 */
using System.Collections.Generic;

namespace MBXU.Search
{
    /// <summary>Find request: tracks matching MusicBee XML conditions.</summary>
    public class FilesRequest
    {
        /// <summary>
        /// Each pair is a MusicBee field name and the value it is compared with. XmlQueryBuilder
        /// skips a pair whose field is empty.
        /// </summary>
        public List<(string field, string value)> Conditions { get; set; } = new List<(string field, string value)>();
        /// <summary>
        /// The "All" and "Is" defaults are the same values XmlQueryBuilder substitutes when the
        /// combine method or comparison is null or empty.
        /// </summary>
        public string CombineMethod { get; set; } = "All";
        public string Comparison { get; set; } = "Is";
        public int SourceType { get; set; } = 1;
        public string Sort { get; set; } = "alpha";
        public int Limit { get; set; } = 50;
        public int Offset { get; set; }
    }

    public class FilesResponse
    {
        public IReadOnlyList<Dictionary<string, object?>> Tracks { get; set; } = new List<Dictionary<string, object?>>();
        public int Total { get; set; }
        public int Limit { get; set; }
        public int Offset { get; set; }
        public string Sort { get; set; } = "alpha";
        public bool FastPath { get; set; }
    }

    /// <summary>Distinct tag values (metadata browsing).</summary>
    public class LookupValuesRequest
    {
        public string KeyTags { get; set; } = "";
        public string ValueTags { get; set; } = "";
        /// <summary>
        /// Unlike the other string fields it has no default, so it stays null unless set.
        /// </summary>
        public string FilterQuery { get; set; }
        public int Limit { get; set; } = 100;
        public int Offset { get; set; }
    }

    public class LookupValuesResponse
    {
        public IReadOnlyList<LookupValue> Values { get; set; } = new List<LookupValue>();
        public int Total { get; set; }
        public int Limit { get; set; }
        public int Offset { get; set; }
    }

    public class LookupValue
    {
        public string Name { get; set; } = "";
        public int Count { get; set; }
    }

    /// <summary>Recently played tracks (last N days).</summary>
    public class RecentRequest
    {
        /// <summary>
        /// Defaults to the last 7 days, in pages of 50 tracks.
        /// </summary>
        public int Days { get; set; } = 7;
        public int Limit { get; set; } = 50;
        public int Offset { get; set; }
    }

    public class RecentResponse
    {
        public IReadOnlyList<Dictionary<string, object?>> Tracks { get; set; } = new List<Dictionary<string, object?>>();
        public int Total { get; set; }
        public int Days { get; set; }
        public int Limit { get; set; }
        public int Offset { get; set; }
    }
}
