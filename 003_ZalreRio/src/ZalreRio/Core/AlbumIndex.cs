using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MBXU.Search;
using PRIVIVIK;

namespace ZalreRio.Core
{
    /// <summary>
    /// Indexes albums in a MusicBee library by querying the library for Album tags
    /// </summary>
    public class AlbumIndex
    {
        public class AlbumEntry
        {
            /// <summary>
            /// Holds up to 3 tracks after the first, used only during the rebuild pass. It is null
            /// once the rebuild finishes.
            /// </summary>
            internal List<string> FallbackUrls;

            public string Name { get; set; }
            public int Count { get; set; }
            public string FirstTrackUrl { get; set; }
            public string Year { get; set; }
            public string DateAdded { get; set; }
            public string AlbumArtist { get; set; }
            public string SortAlbumArtist { get; set; }
            public string NameNormalized { get; set; }
            public string AlbumArtistNormalized { get; set; }
            /// <summary>
            /// Present when this entry is a virtual album rather than a real one.
            /// Null for real albums. "setlist" for live-recording setlist-as-album
            /// splits (<see cref="SetlistDetector"/>), "cue" for a single audio file
            /// with a CUE sheet beside it listing several tracks.
            /// </summary>
            public string VirtualKind { get; set; }
            /// <summary>
            /// Union of every track's GenreTag split on ';', dedup
            /// case-insensitively. Empty when no track in the album has a genre tag.
            /// </summary>
            public List<string> Genres { get; set; } = new List<string>();
            /// <summary>
            /// Every track in this album/virtual entry, by track URL.
            /// Populated once at index build time.
            /// </summary>
            public List<string> TrackUrls { get; set; } = new List<string>();
            /// <summary>
            /// Album rating in stars, rounded from the RatingAlbum tag of the first track.
            /// Null if that tag held no valid rating.
            /// </summary>
            public int? RatingStars { get; set; }
            /// <summary>
            /// Sum of all valid track ratings in this album.
            /// </summary>
            public double RatedTrackSum { get; set; }
            /// <summary>
            /// Count of tracks with a valid rating.
            /// </summary>
            public int RatedTrackCount { get; set; }
        }

        private static readonly Logger _logger = HubLogger.GetLogger("AlbumIndex");

        // Extensions of container formats the device can play as video. Albums whose
        // every track is one of these are movie/concert-video collections and have no
        // place in a Music section.
        private static readonly HashSet<string> _videoExt = MediaTypes.Set(MediaKind.Video, true);

        // Audio containers that *can* carry an embedded CUE sheet in their tags. Not
        // every file with these extensions does (a WAV in a plain album exists too), so
        // this is only used to decide which files are worth opening for the heuristic
        // scan — a cheap pre-filter, not a classification on its own.
        private static readonly HashSet<string> _cueLikelyExts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".flac", ".wav", ".ape", ".wv", ".tak", ".tta", ".dts", ".dsd", ".dsf",
        };

        private readonly object _lock = new object();
        private readonly IMusicBeeApi _api;
        /// <summary>
        /// Replaced as a whole list. The deferred CUE pass still updates entries inside the
        /// published list in place.
        /// </summary>
        private volatile List<AlbumEntry> _albums;
        private volatile bool _dirty = true; // Force rebuild on first access
        private volatile Task _rebuildTask;
        private static readonly System.Text.RegularExpressions.Regex _cueTrackRegex =
            new System.Text.RegularExpressions.Regex(@"^\s*TRACK\s+\d+\s+AUDIO",
                System.Text.RegularExpressions.RegexOptions.Compiled);

        public AlbumIndex(IMusicBeeApi api)
        {
            _api = api ?? throw new ArgumentNullException(nameof(api));
        }

        private static bool IsVideo(string url)
        {
            if (string.IsNullOrEmpty(url)) return false;
            var ext = Path.GetExtension(url);
            return !string.IsNullOrEmpty(ext) && _videoExt.Contains(ext);
        }

        public void Invalidate(string reason = null)
        {
            // Logs only on the clean-to-dirty transition, so repeated invalidations stay quiet.
            bool wasClean = !_dirty;
            _dirty = true;
            if (wasClean)
                _logger.Debug("[AlbumIndex] Marked dirty (reason: {Reason}) — next GetAlbums() will rebuild",
                    reason ?? "unspecified");
        }

        /// <summary>
        /// Fires (on a background thread) after a rebuild publishes a new
        /// snapshot, so a window that failed against a not-yet-published index
        /// can refresh instead of resting on the failure until the next user
        /// action. Subscribers marshal to UI themselves.
        /// </summary>
        public event Action SnapshotPublished;

        public IReadOnlyList<AlbumEntry> GetAlbums()
        {
            // The snapshot is read before the rebuild is kicked, so this caller always gets one
            // consistent list.
            var snapshot = _albums;

            // Non-blocking contract: a stale snapshot is returned as-is and the
            // rebuild runs on the index's own task. Callers (snapshot poller,
            // list window, startup) never stall behind a library scan, and two
            // callers can no longer queue a second scan while one is running.
            if (_dirty) KickRebuildIfIdle();

            // Before the first build has published, this returns an empty list rather than null.
            return snapshot ?? (IReadOnlyList<AlbumEntry>)System.Array.Empty<AlbumEntry>();
        }

        /// <summary>
        /// True once a snapshot exists on this index.
        /// Volatile read: safe from any thread.
        /// </summary>
        public bool HasSnapshot => _albums != null;

        /// <summary>
        /// True while a rebuild is running.
        /// </summary>
        public bool IsRebuilding
        {
            get { var t = _rebuildTask; return t != null && !t.IsCompleted; }
        }

        // lock + re-check: Invalidate() can land between the starter's final
        // re-check and Task.Run below, which would leave _dirty=false with no
        // task queued and nobody prepared to kick again.
        private void KickRebuildIfIdle()
        {
            var t = _rebuildTask;
            // Lock-free fast path. The same check is repeated under the lock.
            if (t != null && !t.IsCompleted) return; // a rebuild is already coming
            lock (_lock)
            {
                t = _rebuildTask;
                if (t != null && !t.IsCompleted) return;
                // Cleared before the task starts. An Invalidate after this point sets it again,
                // and the next GetAlbums starts another rebuild.
                _dirty = false;
                _logger.Info("AlbumIndex: background rebuild starting (hadSnapshot={Had})", _albums != null);
                _rebuildTask = Task.Run(RebuildIndexSafe);
            }
        }

        private void RebuildIndexSafe()
        {
            try { RebuildIndex(); }
            catch (Exception ex)
            {
                // The old snapshot is kept, and the next GetAlbums retries.
                _dirty = true; // leave the snapshot in place; retry on the next call
                _logger.Error(ex, "AlbumIndex rebuild failed");
            }
        }

        private void RebuildIndex()
        {
            var sw = Stopwatch.StartNew();

            // Get all tracks
            CursorLock.QueryFilesEx(_api, null, out var allTracks);
            // A null result from the query is treated as an empty library.
            allTracks = allTracks ?? Array.Empty<string>();

            // Collect album data with genre, compound key for grouping
            var albumMap = new Dictionary<string, AlbumEntry>(StringComparer.OrdinalIgnoreCase);
            var fields = new[] { MetaDataType.Album, MetaDataType.AlbumArtist, MetaDataType.Genre, MetaDataType.Rating };

            for (int i = 0; i < allTracks.Length; i++)
            {
                var trackUrl = allTracks[i];
                _api.Library_GetFileTags(trackUrl, fields, out var values);

                var albumName = values?[0];
                // Tracks without an Album tag are not indexed at all.
                if (string.IsNullOrEmpty(albumName)) continue;

                var artist = values?[1] ?? "";
                // Albums with the same name under different album artists stay separate: "A\0Live"
                // and "B\0Live" are two entries. The key comparison ignores case.
                var key = artist + "\0" + albumName;

                if (!albumMap.TryGetValue(key, out var entry))
                {
                    entry = new AlbumEntry
                    {
                        Name = albumName,
                        Count = 1,
                        FirstTrackUrl = trackUrl,
                        AlbumArtist = artist,
                        NameNormalized = Normalizer.Normalize(albumName),
                        AlbumArtistNormalized = Normalizer.Normalize(artist)
                    };
                    albumMap[key] = entry;
                }
                else
                {
                    entry.Count++;

                    // Prefer audio for FirstTrackUrl: an album mixing audio and video
                    // tracks should not be represented by a video.
                    if (IsVideo(entry.FirstTrackUrl) && !IsVideo(trackUrl))
                        entry.FirstTrackUrl = trackUrl;

                    // Up to 3 further tracks, probed below when the first track lacks
                    // Year or SortAlbumArtist tags.
                    if (entry.FallbackUrls == null)
                        entry.FallbackUrls = new List<string>(3);
                    // For a 10-track album, tracks 2 to 4 become fallbacks. FirstTrackUrl may
                    // later move to an audio track, so one of these fallbacks can be the original
                    // first track.
                    if (entry.FallbackUrls.Count < 3)
                        entry.FallbackUrls.Add(trackUrl);
                }

                entry.TrackUrls.Add(trackUrl);

                // The tag array may be shorter than the fields requested, so each index is
                // guarded.
                AccumulateGenres(entry, values != null && values.Length > 2 ? values[2] : null);
                AccumulateRating(entry, values != null && values.Length > 3 ? values[3] : null);
            }

            // Secondary fields: Year, SortAlbumArtist, Comment (setlist detection),
            // RatingAlbum. DateAdded is read via Library_GetFileProperty.
            var extraFields = new[] { MetaDataType.Year, MetaDataType.SortAlbumArtist, MetaDataType.Comment, MetaDataType.RatingAlbum };
            foreach (var entry in albumMap.Values)
            {
                _api.Library_GetFileTags(entry.FirstTrackUrl, extraFields, out var values);
                // Missing values become "", and the fallback probe below tests for that.
                entry.Year = values?[0] ?? "";
                entry.SortAlbumArtist = values?[1] ?? "";
                entry.DateAdded = _api.Library_GetFileProperty(entry.FirstTrackUrl, FilePropertyType.DateAdded) ?? "";

                // The album rating comes from the RatingAlbum tag of the first track.
                var ratingAlbumTag = values != null && values.Length > 3 ? values[3] : null;
                // A rating that is unparsable or zero or below leaves RatingStars null. Rounding
                // is away from zero: "2.5" becomes 3 and "3.4" becomes 3.
                if (!string.IsNullOrWhiteSpace(ratingAlbumTag) &&
                    double.TryParse(ratingAlbumTag, NumberStyles.Float,
                        CultureInfo.InvariantCulture, out var ratingAlbumValue) && ratingAlbumValue > 0.0)
                {
                    entry.RatingStars = (int)Math.Round(ratingAlbumValue, MidpointRounding.AwayFromZero);
                }

                var comment = values != null && values.Length > 2 ? values[2] : null;
                // A single-track setlist album is relabelled "cue" if the deferred pass finds a
                // CUE sheet with several tracks.
                if (!string.IsNullOrEmpty(comment) && SetlistDetector.IsSetlist(comment, 0))
                    entry.VirtualKind = "setlist";

                // Only when the first track left Year or SortAlbumArtist empty are the
                // fallback tracks probed, stopping as soon as both are filled.
                if (entry.FallbackUrls != null
                    && (string.IsNullOrEmpty(entry.Year)
                        || string.IsNullOrEmpty(entry.SortAlbumArtist)))
                {
                    foreach (var fallbackUrl in entry.FallbackUrls)
                    {
                        _api.Library_GetFileTags(fallbackUrl, extraFields, out var fv);
                        if (string.IsNullOrEmpty(entry.Year))
                        {
                            var y = fv?[0];
                            if (!string.IsNullOrEmpty(y)) entry.Year = y;
                        }
                        if (string.IsNullOrEmpty(entry.SortAlbumArtist))
                        {
                            var s = fv?[1];
                            if (!string.IsNullOrEmpty(s)) entry.SortAlbumArtist = s;
                        }
                        if (!string.IsNullOrEmpty(entry.Year)
                            && !string.IsNullOrEmpty(entry.SortAlbumArtist)) break;
                    }
                }
                // No longer needed once the pass above ran.
                entry.FallbackUrls = null;
            }

            // Publish a plain snapshot. Volatile write: a caller can never
            // observe anything but the previous or the new snapshot whole.
            _albums = albumMap.Values.OrderBy(a => a.Name, StringComparer.OrdinalIgnoreCase).ToList();

            sw.Stop();
            _logger.Info("Album index built: {Count} albums from {Tracks} tracks in {Ms}ms",
                _albums.Count, allTracks.Length, sw.ElapsedMilliseconds);

            // Second pass, off the rebuild path: counting the tracks of a CUE sheet
            // reads it from disk. The snapshot above is already published with
            // Count = 1 for these files; this pass updates each entry it changes in place.
            var cueSnapshot = _albums;
            Task.Run(() =>
            {
                var sw2 = Stopwatch.StartNew();
                int hits = 0, scanned = 0;
                try
                {
                    foreach (var entry in cueSnapshot)
                    {
                        // Only single-track entries with a CUE-capable extension are opened. A
                        // result of 0 or 1 leaves the entry unchanged.
                        if (entry.Count != 1
                            || string.IsNullOrEmpty(entry.FirstTrackUrl)
                            || !CueLikelyExtension(entry.FirstTrackUrl))
                            continue;
                        scanned++;
                        int cueCount = CountCueTracks(entry.FirstTrackUrl);
                        if (cueCount <= 1) continue;
                        // Readers of the published snapshot may still see Count = 1 until the pass
                        // reaches this entry.
                        entry.Count = cueCount;
                        entry.VirtualKind = "cue";
                        hits++;
                    }
                }
                catch (Exception ex)
                {
                    _logger.Warn("Deferred CUE count pass failed: {0}", ex.Message);
                }
                sw2.Stop();
                _logger.Debug("CUE count pass: scanned={0} hits={1} {2}ms",
                    scanned, hits, sw2.ElapsedMilliseconds);
            });

            // Let subscribers waiting on a snapshot refresh.
            try { SnapshotPublished?.Invoke(); }
            catch (Exception ex) { _logger.Warn("SnapshotPublished handler threw: {0}", ex.Message); }
        }

        // Splits a per-track GenreTag on ';' and folds the pieces into the entry's
        // union, dedup case-insensitively. No canonicalization here.
        private static void AccumulateGenres(AlbumEntry entry, string genreTag)
        {
            if (string.IsNullOrWhiteSpace(genreTag)) return;
            // "Rock; rock ;Jazz" yields Rock and Jazz. The first spelling seen is the one kept.
            foreach (var piece in genreTag.Split(new[] { ';' }))
            {
                var trimmed = piece.Trim();
                if (trimmed.Length == 0) continue;
                bool already = false;
                for (int i = 0; i < entry.Genres.Count; i++)
                {
                    if (string.Equals(entry.Genres[i], trimmed, StringComparison.OrdinalIgnoreCase))
                    {
                        already = true;
                        break;
                    }
                }
                if (!already) entry.Genres.Add(trimmed);
            }
        }

        // Per-track rating accumulator: sums valid non-zero ratings and increments
        // the rated-track count.
        private static void AccumulateRating(AlbumEntry entry, string ratingTag)
        {
            if (string.IsNullOrWhiteSpace(ratingTag)) return;
            if (!double.TryParse(ratingTag, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var rating)) return;
            // A rating of zero or below counts as unrated and is left out of both the sum and the
            // count. Ratings 4 and 5 give a sum of 9 over a count of 2.
            if (rating <= 0.0) return;
            entry.RatedTrackSum += rating;
            entry.RatedTrackCount++;
        }

        private static bool CueLikelyExtension(string url)
        {
            var ext = Path.GetExtension(url);
            return !string.IsNullOrEmpty(ext) && _cueLikelyExts.Contains(ext);
        }

        private static int CountCueTracks(string audioUrl)
        {
            try
            {
                // The sheet must sit beside the audio file with the same base name: "x/b.flac"
                // pairs with "x/b.cue".
                var cuePath = Path.ChangeExtension(audioUrl, ".cue");
                if (!File.Exists(cuePath)) return 0;
                int n = 0;
                foreach (var line in File.ReadAllLines(cuePath))
                {
                    // Counts lines of the form "TRACK nn AUDIO", allowing leading whitespace. The
                    // match is case-sensitive.
                    if (_cueTrackRegex.IsMatch(line)) n++;
                }
                return n;
            }
            catch { return 0; }
        }
    }
}
