using System;

namespace ZalreRio.Core.SearchHistory
{
    /// <summary>
    /// QoL-5: single recorded search event. Persisted to <c>search-history.json</c> via the
    /// <see cref="SearchHistoryStore"/> ring buffer.
    ///
    /// <para>UTC throughout.</para>
    /// </summary>
    public class SearchHistoryEntry
    {
        /// <summary>The raw search string the client sent in <c>q=</c>.</summary>
        public string Query { get; set; } = "";

        /// <summary>Origin tag identifying the client that made the search.</summary>
        public string Source { get; set; } = "";

        /// <summary>Insertion timestamp, UTC.</summary>
        public DateTime At { get; set; } = DateTime.UtcNow;
    }
}
