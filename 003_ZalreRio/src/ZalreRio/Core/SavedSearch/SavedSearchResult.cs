using System;
using System.Collections.Generic;

namespace ZalreRio.Core.SavedSearch
{
    /// <summary>
    /// Evaluator return shape.
    ///
    /// Evaluator invariants:
    /// <list type="bullet">
    ///   <item><description><see cref="Buckets"/> always carries the four
    ///     known keys, even when artists / albums / playlists are empty
    ///     (guards consumers from KeyNotFoundException).</description></item>
    ///   <item><description><see cref="Capped"/> = true iff the post-filter
    ///     engine reported that its candidate cap was exceeded; in
    ///     that case Buckets/Totals are empty and AppliedPostFilters still
    ///     carries the diagnostic.</description></item>
    /// </list>
    /// </summary>
    public sealed class SavedSearchResult
    {
        public string Query { get; set; } = string.Empty;
        /// <summary>
        /// The evaluator always sets "dsl"; no other mode is produced here.
        /// </summary>
        public string Mode { get; set; } = "dsl";
        public IReadOnlyList<string> AppliedPostFilters { get; set; } = Array.Empty<string>();

        /// <summary>
        /// Mutable dictionaries are exposed read-only; the evaluator never shares them between
        /// results.
        /// </summary>
        public IReadOnlyDictionary<string, BucketShape> Buckets { get; set; }
            = new Dictionary<string, BucketShape>();
        public IReadOnlyDictionary<string, int> Totals { get; set; }
            = new Dictionary<string, int>();
        /// <summary>
        /// Per-field value counts for the matched track set. Each
        /// inner dict is <c>value → matched-track count</c>.
        /// </summary>
        public IReadOnlyDictionary<string, IReadOnlyDictionary<string, int>> Facets { get; set; }
            = new Dictionary<string, IReadOnlyDictionary<string, int>>();

        public object TopHit { get; set; }
        /// <summary>
        /// Rounded by the evaluator to one decimal place, so 12.34 ms is reported as 12.3.
        /// </summary>
        public double TookMs { get; set; }
        public bool Capped { get; set; }
        /// <summary>
        /// CandidatesIn is the post-filter input count. CandidatesOut is the narrowed count, or 0
        /// when Capped.
        /// </summary>
        public int CandidatesIn { get; set; }
        public int CandidatesOut { get; set; }
        /// <summary>
        /// This holds the full sorted URL set rather than the page window, so its length can exceed
        /// Items in the tracks bucket.
        /// </summary>
        public IReadOnlyList<string> MatchedUrls { get; set; } = Array.Empty<string>();
    }

    /// <summary>
    /// One bucket of the result shape, paginated.
    ///
    /// <para><see cref="Items"/> contains the page window (already sliced);
    /// <see cref="Total"/> is the un-paginated count. Limit + Offset echo
    /// what the evaluator used.</para>
    /// </summary>
    public sealed class BucketShape
    {
        public IReadOnlyList<object> Items { get; set; } = Array.Empty<object>();
        /// <summary>
        /// Items.Count never exceeds Limit, and Items is empty whenever Offset is at or past Total.
        /// </summary>
        public int Total { get; set; }
        public int Limit { get; set; }
        public int Offset { get; set; }
    }
}
