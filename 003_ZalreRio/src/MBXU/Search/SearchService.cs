using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace MBXU.Search
{
    /// <summary>
    /// Main search service.
    /// 
    /// Search pipeline:
    /// 1. Build MusicBee XML query from search terms
    /// 2. Execute QueryFiles() to get matching paths
    /// 3. Expand CUE virtual tracks
    /// 4. Post-filter in .Where() (substring or whole-phrase matching)
    /// 5. Sort and paginate
    /// </summary>
    public class SearchService
    {
        private readonly ILibrarySource _source;
        private readonly SearchSettings _settings;
        private readonly CueExpander _cueExpander;

        public SearchService(ILibrarySource source, SearchSettings settings)
        {
            _source = source ?? throw new ArgumentNullException(nameof(source));
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _cueExpander = new CueExpander(source);
        }

        /// <summary>
        /// Execute a search query against the music library.
        /// </summary>
        public SearchResponse Query(SearchRequest req)
        {
            // This is read before BeginScope, so it tells whether an outer counting scope was
            // already open.
            var topLevel = MbCallCounter.Current == null;
            using var scope = MbCallCounter.BeginScope();
            var sw = Stopwatch.StartNew();
            long lapStart = sw.ElapsedTicks;
            // Each call returns the ticks since the previous call and restarts the lap, so each t*
            // variable holds only its own phase.
            long Lap()
            {
                long now = sw.ElapsedTicks;
                long d = now - lapStart;
                lapStart = now;
                return d;
            }
            long tMb = 0, tCue = 0, tAlbum = 0, tFilter = 0, tSort = 0, tPage = 0;

            var query = req.Query ?? "";

            // This is the validated sort key, echoed in every response including the empty-query
            // one.
            var disabled = ResultSorter.Validate(req.Sort);

            // An empty query returns before any library call and is neither logged nor recorded in
            // the perf ring.
            if (string.IsNullOrWhiteSpace(query))
            {
                return new SearchResponse
                {
                    Tracks = Array.Empty<Dictionary<string, object?>>(),
                    Total = 0,
                    Mode = req.Mode,
                    Sort = disabled,
                    Query = query,
                    TookMs = sw.Elapsed.TotalMilliseconds
                };
            }

            // Auto resolves from settings, so the response reports Substring or Word, never Auto.
            var useSubstring = req.Mode == SearchMode.Substring;
            if (req.Mode == SearchMode.Auto)
            {
                useSubstring = _settings.DisableStrictSearch;
            }

            // Split input into terms; each term is normalized diacritic-insensitively
            // for the post-filter below.
            var searchWords = query.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            // Candidate recall: index-backed Contains on title / ArtistPeople / album /
            // genre, seeded with the longest term (the most selective index seek). For a
            // single word this is just that word; multi-word queries recall anything
            // containing the seed term and are then filtered.
            var queryWord = query;
            // The longest term seeds recall, and ties keep the earliest. For example, "the
            // beatles" seeds with "beatles".
            if (searchWords.Length > 0)
            {
                queryWord = searchWords[0];
                for (int wi = 1; wi < searchWords.Length; wi++)
                    if (searchWords[wi].Length > queryWord.Length) queryWord = searchWords[wi];
            }
            var searchWordsArray = searchWords.Select(w => Normalizer.Normalize(w)).ToArray();

            // Recall uses the raw term; normalization applies only to the post-filter.
            var xmlQuery = XmlQueryBuilder.BuildXmlQuery(
                new List<(string field, string value)>
                {
                    ("Title", queryWord),
                    ("ArtistPeople", queryWord),   // covers both Artist and Composer
                    ("Album", queryWord),
                    ("Genre", queryWord)
                },
                combineMethod: "Any",
                comparison: "Contains",
                sourceType: 1);

            // First pass: exact XML query
            var files = _source.QueryFiles(xmlQuery).ToArray();

            // Diacritic expansion fallback: if zero results, retry with diacritic variants
            if (files.Length == 0)
            {
                // This runs only when the first pass found nothing. Variants are tried in order,
                // and the first one with any hits stops the loop.
                var variants = Normalizer.ExpandToDiacriticVariants(queryWord);
                foreach (var variant in variants)
                {
                    var variantQuery = XmlQueryBuilder.BuildXmlQuery(
                        new List<(string field, string value)>
                        {
                            ("Title", variant),
                            ("ArtistPeople", variant),
                            ("Album", variant),
                            ("Genre", variant)
                        },
                        combineMethod: "Any",
                        comparison: "Contains",
                        sourceType: 1);
                    var variantFiles = _source.QueryFiles(variantQuery).ToArray();
                    if (variantFiles.Length > 0)
                    {
                        files = variantFiles;
                        MbxuLog.Debug($"[search] Diacritic expansion '{queryWord}' → '{variant}' found {files.Length} files");
                        break;
                    }
                }
            }

            // tMb covers the first pass plus any variant retries.
            tMb = Lap();

            // Add CUE child tracks
            var allTracks = _cueExpander.Expand(files);
            tCue = Lap();

            // Album crawl: resolve the query as an album name, get every track
            // with that album tag, and merge in. Skips full per-field iteration.
            var albumTracks = SearchAlbumTracks(queryWord);
            // Keys compare case-insensitively. First-pass tracks are never deduplicated among
            // themselves; album tracks are checked against first-pass tracks and each other.
            var seenKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var t in allTracks)
            {
                // Key by url + title — CUE children share a URL with their virtual title
                var k = (t["url"]?.ToString() ?? "") + "|" + (t["title"]?.ToString() ?? "");
                seenKeys.Add(k);
            }
            foreach (var atrack in albumTracks)
            {
                var k = (atrack["url"]?.ToString() ?? "") + "|" + (atrack["title"]?.ToString() ?? "");
                if (!seenKeys.Contains(k))
                {
                    allTracks.Add(atrack);
                    seenKeys.Add(k);
                }
            }
            tAlbum = Lap();

            // Post-filter: in substring mode every term must appear somewhere in
            // title/artist/album/genre (a single term may also match with spaces
            // ignored); otherwise the whole phrase must start at a word boundary
            // in one of those fields.
            var filterNormalizedWords = searchWordsArray;
            // Empty normalized terms are dropped. The needle's leading space anchors only the
            // start of a word, so "love" matches "Lovely Day" but not "Glove".
            var nPhrase = string.Join(" ", filterNormalizedWords.Where(w => w.Length > 0));
            var phraseNeedle = " " + nPhrase;
            // Album-crawl tracks go through the same filter, so the merge cannot add tracks that
            // fail it.
            var filteredTracks = allTracks
                .Where(t => MatchesTrack(t, filterNormalizedWords, nPhrase, phraseNeedle, useSubstring))
                .ToList();
            tFilter = Lap();

            // Sort
            var sorted = ResultSorter.SortTracks(filteredTracks, disabled);
            tSort = Lap();

            var total = sorted.Count;

            // Paginate
            var page = sorted.Skip(req.Offset).Take(req.Limit).ToList();
            tPage = Lap();

            sw.Stop();

            var response = new SearchResponse
            {
                Tracks = page,
                Total = total,
                Mode = useSubstring ? SearchMode.Substring : SearchMode.Word,
                Sort = disabled,
                Query = query,
                TookMs = sw.Elapsed.TotalMilliseconds
            };

            var snap = scope.Snapshot();
            var msg =
                $"Search request: '{query}' mode={response.Mode} limit={req.Limit} → " +
                $"{total} results in {response.TookMs:F1}ms " +
                $"[mb={TickMs(tMb):F0} cue={TickMs(tCue):F0} am={TickMs(tAlbum):F0} " +
                $"pf={TickMs(tFilter):F0} sort={TickMs(tSort):F0} pg={TickMs(tPage):F0}] " +
                $"cand={allTracks.Count} " +
                snap.ToLogLine();
            // Top-level searches log the perf line at Info; searches nested inside
            // another counting scope stay at Debug.
            if (topLevel) MbxuLog.Info(msg);
            else MbxuLog.Debug(msg);

            // Only top-level searches are recorded, so nested searches are not counted twice.
            if (topLevel)
            {
                SearchPerfRing.Record(new SearchPerfRing.Sample
                {
                    TimestampUtc = DateTime.UtcNow,
                    Endpoint = "library-search",
                    Query = query,
                    QueryLength = query.Length,
                    Mode = response.Mode.ToString().ToLowerInvariant(),
                    TotalMs = response.TookMs,
                    ResultCount = total,
                    CandidateCount = allTracks.Count,
                    Limit = req.Limit,
                    MbMs = TickMs(tMb),
                    CueMs = TickMs(tCue),
                    AlbumMergeMs = TickMs(tAlbum),
                    PostFilterMs = TickMs(tFilter),
                    SortMs = TickMs(tSort),
                    PageMs = TickMs(tPage),
                    MbCalls = snap.Total,
                    QueryFiles = snap.QueryFiles,
                    QueryLookupTable = snap.QueryLookupTable,
                    QueryLookupTableRaw = snap.QueryLookupTableRaw,
                    GetTag = snap.GetTag,
                    GetTags = snap.GetTags,
                    GetProperty = snap.GetProperty,
                    GetBasicInfo = snap.GetBasicInfo,
                    PlaylistApi = snap.PlaylistApi
                });
            }

            // Ticks divided by Stopwatch.Frequency (ticks per second) give seconds. For example,
            // 25,000 ticks at 10,000,000 per second is 2.5 ms.
            double TickMs(long t) => (double)t / Stopwatch.Frequency * 1000.0;

            return response;
        }

        /// <summary>
        /// Get distinct tag values (for metadata browsing).
        /// Uses a single QueryLookupTableRaw call.
        /// </summary>
        public LookupValuesResponse GetLookupValues(LookupValuesRequest req)
        {
            var sw = Stopwatch.StartNew();

            // Raw lookup call. Entries are separated by \0\0 and fields within an
            // entry by \0 (name, then count). Results are re-sorted by name via
            // OrdinalIgnoreCase.
            var raw = _source.QueryLookupTableRaw(
                req.KeyTags,
                req.ValueTags,
                req.FilterQuery ?? string.Empty);
            var allValues = new List<LookupValue>();

            if (!string.IsNullOrEmpty(raw))
            {
                var parts = raw.Split(new[] { "\0\0" }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var part in parts)
                {
                    var fields = part.Split('\0');
                    if (fields.Length == 0)
                        continue;

                    var name = fields[0];
                    if (string.IsNullOrEmpty(name))
                        continue;

                    int count;
                    // A missing or non-numeric count becomes 0.
                    count = fields.Length > 1 && int.TryParse(fields[1], out int c)
                        ? c
                        : 0;

                    allValues.Add(new LookupValue { Name = name, Count = count });
                }
            }

            // Sorting before Skip/Take keeps page boundaries consistent across requests with
            // different offsets.
            allValues = allValues
                .OrderBy(v => v.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // count==1 is a legitimate value (artists with a single track) — do not drop.

            var total = allValues.Count;
            var paged = allValues.Skip(req.Offset).Take(req.Limit).ToList();

            sw.Stop();
            MbxuLog.Info(
                $"Lookup: keyTags={req.KeyTags} filter={(req.FilterQuery != null ? "yes" : "no")} → {total} values in {sw.Elapsed.TotalMilliseconds:F1}ms");

            return new LookupValuesResponse
            {
                Values = paged,
                Total = total,
                Offset = req.Offset,
                Limit = req.Limit
            };
        }

        /// <summary>
        /// Get tracks matching specific conditions (for the Find endpoint).
        /// </summary>
        public FilesResponse GetFiles(FilesRequest req)
        {
            var sw = Stopwatch.StartNew();

            var sort = ResultSorter.Validate(req.Sort);

            // With no conditions, QueryFiles receives null.
            var xmlQuery = req.Conditions != null && req.Conditions.Count > 0
                ? XmlQueryBuilder.BuildXmlQuery(req.Conditions, req.CombineMethod, req.Comparison, req.SourceType)
                : null;
            // Materialize once — used for both the fast-path check and the slow path below.
            var rawFiles = _source.QueryFiles(xmlQuery).ToArray();

            // Fast path: limit=1, offset=0 and at least one match. Use GetBasicInfo
            // on the first file instead of expanding and sorting the whole result.
            if (req.Limit == 1 && req.Offset == 0 && rawFiles.Length > 0)
            {
                var info = _source.GetBasicInfo(rawFiles[0]);

                sw.Stop();
                MbxuLog.Info(
                    $"Files (fast): conditions={req.Conditions?.Count ?? 0} → {rawFiles.Length} files in {sw.Elapsed.TotalMilliseconds:F1}ms");

                return new FilesResponse
                {
                    Tracks = new[] { info },
                    Total = rawFiles.Length,
                    Offset = 0,
                    Limit = 1,
                    Sort = sort,
                    FastPath = true
                };
            }

            // Slow path: CUE expansion, sort and paginate
            var sorted = ResultSorter.SortTracks(_cueExpander.Expand(rawFiles), sort);
            var total = sorted.Count;
            var paged = sorted.Skip(req.Offset).Take(req.Limit).ToList();

            sw.Stop();
            MbxuLog.Info(
                $"Files: conditions={req.Conditions?.Count ?? 0} sourceType={req.SourceType} sort={sort} → {total} tracks in {sw.Elapsed.TotalMilliseconds:F1}ms");

            return new FilesResponse
            {
                Tracks = paged,
                Total = total,
                Offset = req.Offset,
                Limit = req.Limit,
                Sort = sort,
                FastPath = false
            };
        }

        /// <summary>
        /// Get recently-played tracks (last N days).
        /// Filters by LastPlayed property and sorts by most-recent-play-first.
        /// </summary>
        public RecentResponse GetRecent(RecentRequest req)
        {
            var sw = Stopwatch.StartNew();

            // Query tracks played within the last N days
            var xmlQuery =
                $"<Source Type=\"1\">"
                + $"<Conditions CombineMethod=\"All\">"
                + $"<Condition Field=\"Last Played\" Comparison=\"IsInTheLast\" Value=\"{req.Days}d\"/>"
                + $"</Conditions>"
                + $"</Source>";

            var files = _source.QueryFiles(xmlQuery);

            // Gather display metadata for each track
            var tags = new[] { "TrackTitle", "Artist", "Album", "AlbumArtist" };
            var results = new List<Dictionary<string, object?>>(files.Count);

            foreach (var path in files)
            {
                var tagValues = _source.GetTags(path, tags);
                // Tracks with fewer than four tag values are skipped, so indices 0 to 3 line up
                // with the tags array.
                if (tagValues == null || tagValues.Length < 4) continue;

                var lastPlayed = _source.GetProperty(path, "LastPlayed");
                var playCount = _source.GetProperty(path, "PlayCount");
                var skipCount = _source.GetProperty(path, "SkipCount");

                // Unparseable counts become 0.
                int.TryParse(playCount, out int pc);
                int.TryParse(skipCount, out int sc);

                results.Add(new Dictionary<string, object?>
                {
                    ["url"] = path,
                    ["title"] = tagValues[0] ?? "",
                    ["artist"] = tagValues[1] ?? "",
                    ["album"] = tagValues[2] ?? "",
                    ["albumArtist"] = tagValues[3] ?? "",
                    ["lastPlayed"] = lastPlayed ?? "",
                    ["playCount"] = pc,
                    ["skipCount"] = sc,
                });
            }

            // Sort by most recently played first (descending LastPlayed date)
            results.Sort((a, b) =>
            {
                var da = a["lastPlayed"]?.ToString() ?? "";
                var db = b["lastPlayed"]?.ToString() ?? "";
                // An unparseable or empty LastPlayed becomes DateTime.MinValue and sorts last.
                // Parsing uses the current culture, and List.Sort does not keep the order of equal
                // dates.
                DateTime.TryParse(da, out var ta);
                DateTime.TryParse(db, out var tb);
                return tb.CompareTo(ta);
            });

            var total = results.Count;
            var paged = results.Skip(req.Offset).Take(req.Limit).ToList();

            sw.Stop();
            MbxuLog.Info($"Recent: days={req.Days} → {total} tracks in {sw.Elapsed.TotalMilliseconds:F1}ms");

            return new RecentResponse
            {
                Tracks = paged,
                Total = total,
                Offset = req.Offset,
                Limit = req.Limit,
                Days = req.Days
            };
        }

        /// <summary>
        /// Return all files of the given source type, without CUE expansion.
        /// </summary>
        public IReadOnlyList<string> QueryFilesBySource(int sourceType)
        {
            // Empty Conditions select every file of that source type.
            var query =
                $"<Source Type=\"{sourceType}\">"
                + $"<Conditions CombineMethod=\"All\"></Conditions>"
                + $"</Source>";
            return _source.QueryFiles(query);
        }

        /// <summary>
        /// Post-filter check for one candidate track against the normalized search terms.
        /// </summary>
        private static bool MatchesTrack(
            Dictionary<string, object?> t,
            string[] searchWords,
            string nPhrase,
            string phraseNeedle,
            bool useSubstring)
        {
            var title = Normalizer.Normalize(FieldText(t, "title"));
            var artist = Normalizer.Normalize(FieldText(t, "artist"));
            var album = Normalizer.Normalize(FieldText(t, "album"));
            var genre = Normalizer.Normalize(FieldText(t, "genre"));

            if (useSubstring)
            {
                var combined = title + " " + artist + " " + album + " " + genre;
                // Terms that normalize to empty are ignored; if every term is empty, the track
                // matches.
                if (searchWords.All(w => w.Length == 0 || combined.Contains(w)))
                    return true;

                // A single term may also match with spaces ignored
                if (searchWords.Length == 1)
                    return combined.Replace(" ", "").Contains(searchWords[0].Replace(" ", ""));

                return false;
            }

            // With no usable terms, word mode matches nothing.
            if (nPhrase.Length == 0)
                return false;

            // Padding each field with spaces lets a phrase at the very start of a field match the
            // space-prefixed needle.
            return (" " + title + " ").Contains(phraseNeedle)
                || (" " + artist + " ").Contains(phraseNeedle)
                || (" " + album + " ").Contains(phraseNeedle)
                || (" " + genre + " ").Contains(phraseNeedle);
        }

        private static string FieldText(Dictionary<string, object?> t, string key)
            => t.ContainsKey(key) ? t[key]?.ToString() ?? "" : "";

        /// <summary>
        /// Album crawl — two-step resolve-then-fetch path.
        ///
        /// Step 1: <c>QueryLookupTable("album")</c> filtered by the search term
        /// returns the matching album names. Avoids per-field iteration over all
        /// tracks.
        ///
        /// Step 2: for each matching album name, run a direct XML query
        /// (<c>Album Is "&lt;name&gt;"</c>), then run CUE expansion on the result.
        /// </summary>
        private List<Dictionary<string, object?>> SearchAlbumTracks(string searchWord)
        {
            var albumTracks = new List<Dictionary<string, object?>>();
            if (string.IsNullOrWhiteSpace(searchWord)) return albumTracks;

            try
            {
                // Step 1: album names matching the search term.
                var allAlbumNames = _source.QueryLookupTable(
                    "album",
                    null,
                    XmlQueryBuilder.BuildXmlQuery(new List<(string field, string value)> { ("Album", searchWord) }, "All", "Contains", 1));

                if (allAlbumNames == null || allAlbumNames.Count == 0)
                    return albumTracks;

                // MusicBee packs multiple distinct values of the same tag into a single
                // string separated by \0 (e.g. Album = "Snow Blind\0The Dream Album").
                // QueryLookupTable returns each top-level string as one entry, so
                // multi-value DB rows arrive as e.g. "A\0B". Flatten here so the
                // per-album XML fan-out below runs once per individual album name.
                var flattenedAlbums = allAlbumNames
                    .Where(s => !string.IsNullOrEmpty(s))
                    .SelectMany(s => s.Split('\0'))
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .ToList();

                // Large fan-out guard: a short term can match hundreds of album
                // names, each costing one MB call. Log it at observable scale.
                if (flattenedAlbums.Count > 100)
                {
                    MbxuLog.Debug($"[search] SearchAlbumTracks: large fan-out — '{searchWord}' matched {flattenedAlbums.Count} album names");
                }

                // Step 2: for each matching album name, issue a direct XML query.
                foreach (var albumName in flattenedAlbums)
                {
                    if (string.IsNullOrWhiteSpace(albumName)) continue;

                    try
                    {
                        var albumQuery = XmlQueryBuilder.BuildXmlQuery(
                            new List<(string field, string value)> { ("Album", albumName) },
                            combineMethod: "All",
                            comparison: "Is",
                            sourceType: 1);

                        // A null QueryFiles result is treated as no files.
                        var albumFiles = _source.QueryFiles(albumQuery)?.ToArray();
                        if (albumFiles == null || albumFiles.Length == 0) continue;

                        var expanded = _cueExpander.Expand(albumFiles);
                        if (expanded != null)
                            albumTracks.AddRange(expanded);
                    }
                    catch (Exception exAlbum)
                    {
                        // Skip this album quietly and keep going
                        MbxuLog.Warn(exAlbum, $"[search] SearchAlbumTracks: album '{albumName}' failed");
                    }
                }
            }
            catch (Exception ex)
            {
                // An outer failure still returns whatever album tracks were collected before it.
                MbxuLog.Warn(ex, "[search] SearchAlbumTracks outer failure");
            }

            return albumTracks;
        }
    }
}
