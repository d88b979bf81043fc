/*
 * Turns a saved search's query text into a result. The text is parsed, translated into a library
 * query plus local post-filter nodes, run against the library source, expanded through cue sheets,
 * and then narrowed by the post-filter engine. Surviving tracks are sorted alphabetically and
 * paged into the tracks bucket, while all of their URLs go into MatchedUrls. Blank queries return
 * before the source is touched, and a post-filter cap breach returns empty buckets. A private
 * context class answers the engine's per-track questions from the same source.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using ZalreRio.Core.SearchDsl;
using MBXU.Search;

namespace ZalreRio.Core.SavedSearch
{
    /// <summary>
    /// Saved-search query evaluator. Composes the Search-DSL
    /// pipeline (parse → translate → library query) with the
    /// post-filter engine (cue-sheet expansion + post-filters) into a
    /// single evaluation that returns matched URLs.
    /// </summary>
    public sealed class SavedSearchEvaluator
    {
        /// <summary>
        /// Used only for the blank-query result, so that path reports a limit of 20, while Evaluate
        /// itself defaults to 100.
        /// </summary>
        private const int DefaultLimit = 20;
        private const int DefaultOffset = 0;

        private static readonly Logger _logger = HubLogger.GetLogger("SavedSearchEvaluator");
        private readonly ILibrarySource _source;
        private readonly SearchSettings _searchSettings;

        public SavedSearchEvaluator(ILibrarySource source, SearchSettings searchSettings)
        {
            _source = source ?? throw new ArgumentNullException(nameof(source));
            // A null settings object is replaced with defaults, so _searchSettings is never null;
            // its Dsl section can still be null and is defaulted inside Evaluate.
            _searchSettings = searchSettings ?? new SearchSettings();
        }

        /// <summary>
        /// Evaluate a parsed <see cref="SavedSearch"/> synchronously. Returns
        /// the matched URL set plus diagnostics. Empty queries return an
        /// empty result without contacting the library source.
        /// </summary>
        public SavedSearchResult Evaluate(SavedSearch search, int limit = 100, int offset = 0)
        {
            if (search == null) throw new ArgumentNullException(nameof(search));
            var sw = Stopwatch.StartNew();

            // A null Query is treated as empty, so null and whitespace-only text both take the
            // early return below.
            var query = search.Query ?? string.Empty;
            if (string.IsNullOrWhiteSpace(query))
            {
                sw.Stop();
                // This result echoes DefaultLimit and DefaultOffset rather than the caller's limit
                // and offset, and it leaves Capped, CandidatesIn and CandidatesOut at false and 0.
                return EmptyResult(query, sw.Elapsed.TotalMilliseconds);
            }

            // Parse the query and translate it into the library query plus
            // the post-filter nodes that have to run locally.
            var parsed     = new SearchDslParser().Parse(query);
            var translated = new MbXmlTranslator().Translate(parsed);

            // Materialised into an array so the source query runs exactly once, before cue
            // expansion consumes the paths.
            var mbPaths = System.Linq.Enumerable.ToArray(_source.QueryFiles(translated.MbXmlQuery));

            // Cue-sheet expansion.
            var expanded = new CueExpander(_source).Expand(mbPaths);

            // Post-filter pipeline.
            var settings = _searchSettings.Dsl ?? new SearchDslSettings();
            // The lyric flag and the candidate cap are both read per call from the Dsl settings,
            // or from a fresh default when that section is null.
            var ctx = new EvaluatorPostFilterContext(_source, settings.AllowLyricSearch);
            var pfr = new PostFilter().Apply(expanded, translated.PostFilterNodes, ctx, settings.MaxPostFilterCandidates);

            // When the cap is hit, no tracks are returned at all; CandidatesIn and the applied
            // filter list are kept so the caller can see why the result is empty.
            if (pfr.Capped)
            {
                _logger.Warn("[saved-search] post-filter cap exceeded for '{Name}' ({Id}): candidates={In} cap={Cap}",
                    search.Name, search.Id, pfr.CandidatesIn, settings.MaxPostFilterCandidates);
                sw.Stop();
                // Unlike the normal path, these empty buckets echo the raw limit and offset, even
                // when they are zero or negative.
                return new SavedSearchResult
                {
                    Query               = query,
                    Mode                = "dsl",
                    AppliedPostFilters  = pfr.AppliedPostFilters ?? Array.Empty<string>(),
                    Buckets             = EmptyBuckets(limit, offset),
                    Totals              = EmptyTotals(),
                    TookMs              = Math.Round(sw.Elapsed.TotalMilliseconds, 1),
                    Capped              = true,
                    CandidatesIn        = pfr.CandidatesIn,
                    CandidatesOut       = 0,
                    MatchedUrls         = Array.Empty<string>()
                };
            }

            // Sort to a deterministic «alpha» order BEFORE slicing, then
            // expose the full matched-URLs list and the Buckets dictionary
            // carrying the paginated track window. Artists / albums /
            // playlists stay present with empty entries.
            var rows = MBXU.Search.ResultSorter.SortTracks(pfr.Tracks, "alpha");
            int totalTracks = rows.Count;
            // A non-positive limit falls back to 100 and a negative offset to 0; for example,
            // limit 0 with offset -5 yields the first 100 sorted rows.
            int effLimit  = limit  > 0 ? limit  : 100;
            int effOffset = offset >= 0 ? offset : 0;
            // Skip(offset).Take(limit) already gives a natural empty page
            // when offset >= total.
            var page = System.Linq.Enumerable.ToList(
                System.Linq.Enumerable.Take(
                    System.Linq.Enumerable.Skip(rows, effOffset),
                    effLimit));

            // Top-level matched-URLs list — full sorted set, NOT the
            // page window.
            var matchedUrls = new List<string>(rows.Count);
            // Null rows and rows without a string "url" entry are skipped, so MatchedUrls can be
            // shorter than totalTracks.
            foreach (var row in rows)
            {
                if (row == null) continue;
                if (row.TryGetValue("url", out var urlObj) && urlObj is string s) matchedUrls.Add(s);
            }

            // Items holds only the page, while Total is the full sorted count; for example, 250
            // matches with limit 100 and offset 200 give 50 items and a Total of 250.
            var bucket = new BucketShape
            {
                Items  = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Cast<object>(page)),
                Total  = totalTracks,
                Limit  = effLimit,
                Offset = effOffset
            };
            // The other three buckets share this one instance and echo the effective paging
            // values, so every bucket reports the same Limit and Offset.
            var emptyBucket = new BucketShape
            {
                Items  = Array.Empty<object>(),
                Total  = 0,
                Limit  = effLimit,
                Offset = effOffset
            };

            // All four keys are present on every return path, so consumers can index them
            // directly.
            var buckets = new Dictionary<string, BucketShape>
            {
                { "artists",   emptyBucket },
                { "albums",    emptyBucket },
                { "tracks",    bucket },
                { "playlists", emptyBucket }
            };
            // Only tracks is ever non-zero, matching the tracks bucket's Total.
            var totals = new Dictionary<string, int>
            {
                { "artists",   0 },
                { "albums",    0 },
                { "tracks",    totalTracks },
                { "playlists", 0 }
            };

            sw.Stop();
            // CandidatesIn and CandidatesOut show how far the post-filters narrowed the
            // cue-expanded set.
            _logger.Info("[saved-search] '{Name}' ({Id}) → {Total} tracks in {Ms:F1}ms (post-filter narrowed {In}→{Out})",
                search.Name, search.Id, totalTracks, sw.Elapsed.TotalMilliseconds,
                pfr.CandidatesIn, pfr.CandidatesOut);

            return new SavedSearchResult
            {
                Query              = query,
                Mode               = "dsl",
                AppliedPostFilters = pfr.AppliedPostFilters ?? Array.Empty<string>(),
                Buckets            = buckets,
                Totals             = totals,
                TookMs             = Math.Round(sw.Elapsed.TotalMilliseconds, 1),
                Capped             = false,
                CandidatesIn       = pfr.CandidatesIn,
                CandidatesOut      = pfr.CandidatesOut,
                MatchedUrls        = matchedUrls
            };
        }

        /// <summary>
        /// Reached only for blank queries, with tookMs covering just the null and whitespace check.
        /// </summary>
        private static SavedSearchResult EmptyResult(string query, double tookMs) => new SavedSearchResult
        {
            Query              = query,
            Mode               = "dsl",
            AppliedPostFilters = Array.Empty<string>(),
            Buckets            = EmptyBuckets(DefaultLimit, DefaultOffset),
            Totals             = EmptyTotals(),
            TookMs             = Math.Round(tookMs, 1),
            MatchedUrls        = Array.Empty<string>()
        };

        /// <summary>
        /// A single empty instance is shared by all four keys and is never modified afterwards.
        /// </summary>
        private static IReadOnlyDictionary<string, BucketShape> EmptyBuckets(int limit, int offset)
        {
            var emptyBucket = new BucketShape
            {
                Items  = Array.Empty<object>(),
                Total  = 0,
                Limit  = limit,
                Offset = offset
            };
            return new Dictionary<string, BucketShape>
            {
                { "artists",   emptyBucket },
                { "albums",    emptyBucket },
                { "tracks",    emptyBucket },
                { "playlists", emptyBucket }
            };
        }

        private static IReadOnlyDictionary<string, int> EmptyTotals()
        {
            return new Dictionary<string, int>
            {
                { "artists",   0 },
                { "albums",    0 },
                { "tracks",    0 },
                { "playlists", 0 }
            };
        }

        // ----------------------------------------------------------------
        // Post-filter context — adapts ILibrarySource to the IPostFilterContext
        // contract used by the PostFilter engine.
        // ----------------------------------------------------------------

        private sealed class EvaluatorPostFilterContext : IPostFilterContext
        {
            /// <summary>
            /// Kept so that the loved and last-played checks can read per-track data from the same
            /// source that produced the candidates.
            /// </summary>
            private readonly ILibrarySource _src;

            public bool AllowLyricSearch { get; }

            public EvaluatorPostFilterContext(ILibrarySource source, bool allowLyric)
            {
                _src = source;
                AllowLyricSearch = allowLyric;
            }

            /// <summary>
            /// Mood matching goes to PostFilterMood directly; it does not use the library source.
            /// </summary>
            public bool MatchesMood(string trackUrl, string moodChannel)
            {
                return ZalreRio.Core.SearchDsl.PostFilterMood.Matches(trackUrl, moodChannel);
            }

            public double GetVibe(string trackUrl)
            {
                // No vibe value is produced for any track, so this always returns NaN.
                return double.NaN;
            }

            /// <summary>
            /// Arousal and valence both go to PostFilterVa; like mood, they bypass the library
            /// source.
            /// </summary>
            public double GetArousal(string trackUrl) =>
                ZalreRio.Core.SearchDsl.PostFilterVa.Arousal(trackUrl);

            public double GetValence(string trackUrl) =>
                ZalreRio.Core.SearchDsl.PostFilterVa.Valence(trackUrl);

            public bool LyricsContain(string trackUrl, string needle)
            {
                // Lyric matching is not wired into the evaluator; treat as
                // no-match.
                return false;
            }

            public bool MatchesPlaylist(string trackUrl, string playlistName)
            {
                // Playlist membership is not evaluated here; any playlist
                // filter yields zero matches.
                return false;
            }

            public bool IsLoved(string trackUrl)
            {
                // A missing URL, a missing or empty tag, any value outside the loved set, and any
                // exception from the source all count as not loved.
                if (string.IsNullOrEmpty(trackUrl)) return false;
                try
                {
                    var raw = _src.GetTag(trackUrl, "RatingLove");
                    if (string.IsNullOrEmpty(raw)) return false;
                    // The value is trimmed and lower-cased first, so " TRUE " and "L" also count
                    // as loved.
                    var t = raw.Trim().ToLowerInvariant();
                    // Treat "1" / "l" / "true" as Loved.
                    return t == "1" || t == "l" || t == "true";
                }
                catch
                {
                    return false;
                }
            }

            public bool IsPlayedNever(string trackUrl)
            {
                // Empty, "0" and an all-zero timestamp all mean "never played".
                if (string.IsNullOrEmpty(trackUrl)) return true;
                // Failures lean the opposite way from IsLoved: a missing URL, an empty property or
                // an exception all count as never played.
                try
                {
                    var raw = _src.GetProperty(trackUrl, "LastPlayed");
                    if (string.IsNullOrEmpty(raw)) return true;
                    // These comparisons are exact and untrimmed, so a value such as " 0" counts as
                    // played.
                    if (raw == "0" || raw == "00000000000000") return true;
                    return false;
                }
                catch
                {
                    return true;
                }
            }
        }
    }
}
