/*
 * Serves image and video files from the configured media roots over HttpListener: it lists
 * categories, lists the files in a category, serves the next file in a rotation, and serves a
 * named file. Each public endpoint first checks whether media is disabled, then checks party
 * access, and then hands off to a multi-root helper. GetRoots merges the image and video roots,
 * and ResolveCategory maps a category name to a directory under each root. GetCachedScan stores
 * recursive scan results for 60 seconds, and a RotationState per media type and category tracks
 * rotation position. Both of these live in shared concurrent dictionaries that EvictOldest caps at
 * 128 entries.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using ZalreRio.Core;

namespace ZalreRio.REST.Handlers
{
    /// <summary>
    /// Handles media file serving with support for large files and range requests
    /// </summary>
    public class MediaHandler
    {
        /// <summary>
        /// One static logger named "Media" is shared by every instance.
        /// </summary>
        private static readonly Logger _logger = HubLogger.GetLogger("Media");

        /// <summary>
        /// Required: the constructor throws ArgumentNullException when settings is null.
        /// </summary>
        private readonly HubSettings _settings;
        /// <summary>
        /// Optional: when null, IsBlockedByParty always reports false, so every request passes the
        /// party check.
        /// </summary>
        private readonly AccessControl _access;
        /// <summary>
        /// Chunk size in bytes (64 KB) for the read/write loop in ServeWithRange. ServeDirectFile
        /// uses 8192 instead.
        /// </summary>
        private const int BufferSize = 65536;
        /// <summary>
        /// Files shorter than this are left out of scans and do not count in HasMediaFiles. A 4 KB
        /// jpg, for example, is never listed or served by rotation.
        /// </summary>
        private const long MinFileSize = 5120; // 5 KB

        /// <summary>
        /// Built once per process. Lookups use Path.GetExtension output lowercased, so the sets are
        /// matched against dotted, lowercase extensions.
        /// </summary>
        private static readonly HashSet<string> ImageExtensions = PRIVIVIK.MediaTypes.Set(PRIVIVIK.MediaKind.Image, true);
        private static readonly HashSet<string> VideoExtensions = PRIVIVIK.MediaTypes.Set(PRIVIVIK.MediaKind.Video, true);

        // C4: Sorted at class level — VideoExtensions is static, so this never needs recomputing.
        private static readonly string[] SortedVideoExtensions = VideoExtensions.OrderBy(e => e).ToArray();

        // Shuffle and sequential rotation state.
        private readonly ConcurrentDictionary<string, RotationState> _rotation = new ConcurrentDictionary<string, RotationState>();

        // C9/C11: Scan result cache — keyed by roots + category + extensions to avoid mixing image and video results
        private readonly ConcurrentDictionary<string, (List<string> Files, DateTime ScannedAt)> _scanCache = new ConcurrentDictionary<string, (List<string>, DateTime)>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// A scan taken at time T is reused until T plus 60 seconds. Files added or removed on disk
        /// in that window do not show up in listings or rotation.
        /// </summary>
        private static readonly TimeSpan ScanCacheTtl = TimeSpan.FromSeconds(60);

        /// <summary>
        /// The access parameter defaults to null, which turns off party checks.
        /// </summary>
        public MediaHandler(HubSettings settings, AccessControl access = null)
        {
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _access = access;
        }

        /// <summary>
        /// Writes the 404 response itself and returns true. Callers must then return without
        /// touching the response again.
        /// </summary>
        private bool IsDisabled(HttpListenerResponse response)
        {
            if (!_settings.DisableMedia) return false;
            ResponseHelper.SendError(response, 404, ErrorCodes.NOT_FOUND, "Media not enabled");
            return true;
        }

        /// <summary>
        /// Returns true when CheckMediaPartyAccess reports false. Callers then return without
        /// writing anything further.
        /// </summary>
        private bool IsBlockedByParty(HttpListenerRequest request, HttpListenerResponse response)
        {
            if (_access == null) return false;
            return !_access.CheckMediaPartyAccess(request, response);
        }

        /// <summary>
        /// One shared cap for both _rotation and _scanCache, applied after each insert through
        /// EvictOldest.
        /// </summary>
        private const int MaxCachedCategories = 128;

        /// <summary>
        /// Reports the effective media settings. roots_all comes from GetRoots, so it lists only
        /// existing, de-duplicated directories, while roots and videoRoots are passed through
        /// exactly as the settings resolve them.
        /// </summary>
        public void GetSettings(HttpListenerRequest request, HttpListenerResponse response)
        {
            if (IsDisabled(response)) return;
            if (IsBlockedByParty(request, response)) return;

            // A default MediaSettings stands in when none is configured, so every field below
            // still has a value.
            var media = _settings.Media ?? new ZalreRio.Core.MediaSettings();
            ResponseHelper.SendJson(response, 200, new
            {
                intervalSeconds = media.IntervalSeconds,
                shuffle = media.Shuffle,
                root = media.ResolvedImageRoot,
                videoRoot = media.ResolvedVideoRoot,
                roots = media.ResolvedImageRoots,
                videoRoots = media.ResolvedVideoRoots,
                videoFormats = SortedVideoExtensions,
                roots_all = GetRoots(),
                kenBurns = media.KenBurns,
                ambientGlow = media.AmbientGlow,
                transitionStyle = media.TransitionStyle
            });
        }

        // H4: List categories from all roots
        public void GetImageCategories(HttpListenerRequest request, HttpListenerResponse response)
        {
            // The disabled check runs before the access check, so disabled media answers 404 even
            // to callers the party check would block.
            if (IsDisabled(response)) return;
            if (IsBlockedByParty(request, response)) return;
            // The "images" string here is used only in log messages. Roots come from GetRoots, so
            // image categories can come from video roots too and are filtered by extension alone.
            GetCategoriesMultiRoot(ImageExtensions, "images", response);
        }

        public void GetVideoCategories(HttpListenerRequest request, HttpListenerResponse response)
        {
            if (IsDisabled(response)) return;
            if (IsBlockedByParty(request, response)) return;
            GetCategoriesMultiRoot(VideoExtensions, "videos", response);
        }

        public void ListImages(string category, HttpListenerRequest request, HttpListenerResponse response)
        {
            if (IsDisabled(response)) return;
            if (IsBlockedByParty(request, response)) return;
            ListFilesMultiRoot(category, ImageExtensions, response);
        }

        public void ListVideos(string category, HttpListenerRequest request, HttpListenerResponse response)
        {
            if (IsDisabled(response)) return;
            if (IsBlockedByParty(request, response)) return;
            ListFilesMultiRoot(category, VideoExtensions, response);
        }

        public void NextImage(string category, HttpListenerRequest request, HttpListenerResponse response)
        {
            if (IsDisabled(response)) return;
            if (IsBlockedByParty(request, response)) return;
            // Images are sent whole, so no request is passed. "images" becomes the prefix of both
            // the scan-cache key and the rotation key.
            ServeNextMultiRoot("images", category, ImageExtensions, false, null, response);
        }

        public void NextVideo(string category, HttpListenerRequest request, HttpListenerResponse response)
        {
            if (IsDisabled(response)) return;
            if (IsBlockedByParty(request, response)) return;
            // Videos pass the request so ServeWithRange can read the Range header.
            ServeNextMultiRoot("videos", category, VideoExtensions, true, request, response);
        }

        public void ServeImage(string category, string fileName, HttpListenerRequest request, HttpListenerResponse response)
        {
            if (IsDisabled(response)) return;
            if (IsBlockedByParty(request, response)) return;
            ServeFileMultiRoot(category, fileName, ImageExtensions, false, null, response);
        }

        public void ServeVideo(string category, string fileName, HttpListenerRequest request, HttpListenerResponse response)
        {
            if (IsDisabled(response)) return;
            if (IsBlockedByParty(request, response)) return;
            ServeFileMultiRoot(category, fileName, VideoExtensions, true, request, response);
        }

        /// <summary>
        /// Collects all unique root directories from both image and video root settings
        /// </summary>
        private List<string> GetRoots()
        {
            // Image roots are added first and video roots second. A directory configured as both
            // is kept once, at its first position, which sets the order in which roots are
            // searched for a file.
            var roots = new List<string>();
            var seen = new HashSet<string>(PRIVIVIK.PathComparer.Instance);
            var media = _settings.Media;
            // No media settings means an empty list, which callers turn into an empty category
            // list, an empty file list, or a 404.
            if (media == null) return roots;

            foreach (var root in media.ResolvedImageRoots)
                AddRoot(root, roots, seen);
            foreach (var root in media.ResolvedVideoRoots)
                AddRoot(root, roots, seen);

            return roots;
        }

        private static void AddRoot(string root, List<string> roots, HashSet<string> seen)
        {
            // Existence is checked on every call, so a root that disappears drops out of results
            // without a restart.
            if (string.IsNullOrEmpty(root)) return;
            if (!Directory.Exists(root)) return;
            // HashSet.Add returns false for a duplicate under PathComparer, so the path is not
            // added a second time.
            if (seen.Add(root)) roots.Add(root);
        }

        /// <summary>
        /// Enumerates directories across all roots, returns unique names sorted.
        /// Includes "_root" for root-level files and each named subdirectory.
        /// </summary>
        private void GetCategoriesMultiRoot(HashSet<string> extensions, string mediaType, HttpListenerResponse response)
        {
            var roots = GetRoots();
            // No usable roots is not an error: the client receives 200 with an empty JSON array.
            if (roots.Count == 0)
            {
                _logger.Debug("No {MediaType} roots configured", mediaType);
                ResponseHelper.SendJson(response, 200, Array.Empty<string>());
                return;
            }

            try
            {
                // Case-insensitive, so "Anime" under one root and "anime" under another merge into
                // one entry. The spelling from the first root wins.
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var categories = new List<string>();

                // HasMediaFiles searches recursively, so "_root" is listed whenever any qualifying
                // file exists anywhere below a root, even if only inside subfolders.
                foreach (var root in roots)
                {
                    // Root-level files → "_root" (add only once)
                    if (HasMediaFiles(root, extensions) && seen.Add("_root"))
                        categories.Add("_root");

                    // Scan immediate subdirectories
                    foreach (var dir in Directory.GetDirectories(root))
                    {
                        // Only immediate subdirectories become categories. Deeper folders count
                        // toward their top-level parent.
                        string dirName = Path.GetFileName(dir);
                        if (HasMediaFiles(dir, extensions) && seen.Add(dirName))
                            categories.Add(dirName);
                    }
                }

                // Sorting after merging gives a stable, case-insensitive order regardless of root
                // order.
                categories.Sort(StringComparer.OrdinalIgnoreCase);
                _logger.Debug("Listed {Count} {MediaType} categories from {Roots} roots", categories.Count, mediaType, roots.Count);
                ResponseHelper.SendJson(response, 200, categories);
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "Failed to list {MediaType} categories", mediaType);
                // Any failure, such as GetDirectories throwing on an unreadable root, becomes a
                // 500 with the exception passed to SendError.
                ResponseHelper.SendError(response, 500, ErrorCodes.LIST_ERROR, "Failed to list categories", ex);
            }
        }

        /// <summary>
        /// Lists files for a category across all roots (union of file relative paths)
        /// </summary>
        private void ListFilesMultiRoot(string category, HashSet<string> extensions, HttpListenerResponse response)
        {
            try
            {
                var roots = GetRoots();
                // The "images" prefix is chosen only when the set is the ImageExtensions instance
                // itself. For ListImages("Anime") the key is "images/Anime", the same key
                // NextImage builds, so listing and rotation share one cached scan.
                string cacheKey = ((object)extensions == (object)ImageExtensions ? "images" : "videos") + "/" + category;
                // Full paths from all roots, already sorted case-insensitively.
                var allFiles = GetCachedScan(cacheKey, roots, category, extensions);

                // Display filenames as paths relative to the category (e.g. "Anime/ep01.mp4").
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var files = new List<string>();
                // Each full path is turned into a path relative to the first root whose category
                // directory contains it. If no root matches, the bare file name is kept.
                foreach (var fullPath in allFiles)
                {
                    string name = Path.GetFileName(fullPath);
                    foreach (var root in roots)
                    {
                        string catDir = ResolveCategory(root, category);
                        if (catDir != null && fullPath.StartsWith(catDir, StringComparison.OrdinalIgnoreCase)
                            && PathSecurity.IsUnderRoot(fullPath, catDir, out _))
                        {
                            // With catDir "/media/Anime" and fullPath "/media/Anime/S1/ep01.mp4",
                            // rel becomes "S1/ep01.mp4" with the platform separator. For "_root",
                            // catDir is the root itself, so nested files keep their subfolder
                            // prefix.
                            string rel = fullPath.Substring(catDir.Length)
                                .TrimStart(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
                            // An empty remainder keeps the bare file name set above.
                            if (string.IsNullOrEmpty(rel)) break;
                            name = rel;
                            break;
                        }
                    }
                    // The same relative path under two roots is listed once. ServeFileMultiRoot
                    // later serves it from the first root in GetRoots order.
                    if (seen.Add(name)) files.Add(name);
                }
                files.Sort(StringComparer.OrdinalIgnoreCase);

                // The response JSON has the form { category, files, count }, where count equals
                // the number of de-duplicated names.
                ResponseHelper.SendJson(response, 200, new { category, files, count = files.Count });
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "Failed to list files in {Category}", category);
                ResponseHelper.SendError(response, 500, ErrorCodes.LIST_ERROR, "Failed to list files", ex);
            }
        }

        /// <summary>
        /// Serves the next file in rotation across all roots.
        /// </summary>
        private void ServeNextMultiRoot(string mediaType, string category, HashSet<string> extensions, bool rangeSupport, HttpListenerRequest request, HttpListenerResponse response)
        {
            var roots = GetRoots();
            // Built from mediaType, so it matches the key ListFilesMultiRoot builds for the same
            // category.
            string cacheKey = mediaType + "/" + category;
            var allFiles = GetCachedScan(cacheKey, roots, category, extensions);

            // Returning here, before any RotationState is created, guarantees a state's order
            // array is never empty.
            if (allFiles.Count == 0)
            {
                ResponseHelper.SendError(response, 404, ErrorCodes.NOT_FOUND, "No files in category");
                return;
            }

            try
            {
                var media = _settings.Media ?? new ZalreRio.Core.MediaSettings();
                var rotKey = cacheKey;
                // A new state is created when the key is missing or the file count changed, for
                // example 10 files becoming 12 after a rescan. The same count keeps the current
                // position. The Shuffle setting is read only when a state is created.
                var state = _rotation.AddOrUpdate(
                    rotKey,
                    _ => new RotationState(allFiles.Count, media.Shuffle),
                    (_, existing) => existing.TotalCount != allFiles.Count ? new RotationState(allFiles.Count, media.Shuffle) : existing);

                // C4: Evict oldest rotation entries when cache grows too large
                EvictOldest(_rotation, MaxCachedCategories, kv => kv.Value.LastAccess);

                // The returned state's TotalCount equals allFiles.Count, because AddOrUpdate keeps
                // an existing state only when the counts match. The index is therefore always in
                // range for this list.
                int fileIndex = state.Advance();
                string fileToServe = allFiles[fileIndex];

                _logger.Debug("Rotation {Key}: serving index {Index}/{Total} — {File}", rotKey, fileIndex, allFiles.Count, Path.GetFileName(fileToServe));

                // Videos go through range handling, and images are sent whole.
                if (rangeSupport)
                {
                    ServeWithRange(fileToServe, request, response);
                }
                else
                {
                    ServeDirectFile(fileToServe, response);
                }
            }
            catch (Exception ex)
            {
                // Errors while serving become a 500. The empty-category check above runs outside
                // this try.
                _logger.Warn(ex, "Failed to serve next {MediaType} in {Category}", mediaType, category);
                ResponseHelper.SendError(response, 500, ErrorCodes.SERVE_ERROR, "Failed to serve file", ex);
            }
        }

        /// <summary>
        /// Serves a specific file by relative path. Category "_root" maps to the
        /// configured root directly rather than a subdirectory.
        /// </summary>
        private void ServeFileMultiRoot(string category, string fileName, HashSet<string> extensions, bool rangeSupport, HttpListenerRequest request, HttpListenerResponse response)
        {
            // Any ".." substring is rejected, including names like "a..b.jpg", as well as empty
            // names.
            if (string.IsNullOrEmpty(fileName) || fileName.Contains(".."))
            {
                ResponseHelper.SendError(response, 400, ErrorCodes.INVALID_PATH, "Invalid filename");
                return;
            }

            // Listing returns relative paths with platform separators. Forward slashes in the
            // request are converted so a path like "S1/ep01.mp4" resolves on Windows too.
            fileName = fileName.Replace('/', Path.DirectorySeparatorChar);

            // The extension must belong to this media type's set, so a video name sent to
            // ServeImage gets 400.
            string ext = Path.GetExtension(fileName)?.ToLowerInvariant();
            if (string.IsNullOrEmpty(ext) || !extensions.Contains(ext))
            {
                ResponseHelper.SendError(response, 400, ErrorCodes.INVALID_TYPE, "Unsupported file type");
                return;
            }

            var roots = GetRoots();
            // Roots are tried in GetRoots order. The first one that resolves the category and
            // holds the file serves it.
            foreach (var root in roots)
            {
                string categoryDir = ResolveCategory(root, category);
                if (categoryDir == null) continue;

                string filePath = Path.Combine(categoryDir, fileName);
                // The containment check is made against the root, and the file must exist before
                // anything is written.
                if (PathSecurity.IsUnderRoot(filePath, root, out _) && File.Exists(filePath))
                {
                    try
                    {
                        if (rangeSupport) ServeWithRange(filePath, request, response);
                        else ServeDirectFile(filePath, response);
                    }
                    catch (Exception ex)
                    {
                        _logger.Warn(ex, "Failed to serve media file {File}", fileName);
                        ResponseHelper.SendError(response, 500, ErrorCodes.SERVE_ERROR, "Failed to serve file", ex);
                    }
                    // Returns after a successful send or a 500, so the 404 below applies only when
                    // no root had the file.
                    return;
                }
            }

            // Also reached when there are no roots or the category resolves under none of them.
            ResponseHelper.SendError(response, 404, ErrorCodes.NOT_FOUND, "File not found");
        }

        /// <summary>
        /// Resolves a category name to a directory one root down. "_root" maps to
        /// the root itself (files directly in the root). Any other name must be a
        /// bare subdirectory name — slashes and ".." are rejected.
        /// </summary>
        private string ResolveCategory(string root, string category)
        {
            // Null or empty gives null, so callers skip every root.
            if (string.IsNullOrEmpty(category)) return null;
            // Percent-escapes are decoded first: "My%20Pics" becomes "My Pics". Any exception from
            // decoding rejects the category.
            try { category = Uri.UnescapeDataString(category); }
            catch { return null; }

            // The match runs on the decoded value and is case-sensitive.
            if (category == "_root")
            {
                // Root files are directly in the root dir
                return Directory.Exists(root) ? root : null;
            }

            // Reject anything that could escape the root
            if (category.Contains("..") || category.Contains('/') || category.Contains('\\'))
                return null;

            // After the checks above, the name is a single path segment.
            string full = Path.Combine(root, category);
            // The root must END the segment-normalized path and an interior segment
            // must follow: "/media-hub" under "/media" is a sibling, not a descendant.
            if (!PathSecurity.IsUnderRoot(full + Path.DirectorySeparatorChar, root, out _))
                return null;
            // A category must exist as a directory under this root. Otherwise this root is skipped
            // for it.
            if (!Directory.Exists(full))
                return null;
            return full;
        }

        /// <summary>
        /// Collects full paths of files under the directory, at any depth, whose extension is in
        /// the set and whose length is at least MinFileSize, sorted case-insensitively.
        /// </summary>
        private List<string> ScanDirectory(string directory, HashSet<string> extensions)
        {
            var result = new List<string>();
            try
            {
                // GetFiles builds the whole list up front. If it throws an access or IO error, the
                // catches below leave the result empty for this directory.
                foreach (var file in Directory.GetFiles(directory, "*.*", SearchOption.AllDirectories))
                {
                    string ext = Path.GetExtension(file)?.ToLowerInvariant();
                    if (string.IsNullOrEmpty(ext)) continue;
                    if (!extensions.Contains(ext)) continue;

                    try
                    {
                        var info = new FileInfo(file);
                        // A file whose size cannot be read is skipped rather than failing the
                        // scan.
                        if (info.Length < MinFileSize) continue;
                    }
                    catch { continue; }

                    result.Add(file);
                }
            }
            catch (UnauthorizedAccessException ex) { _logger.Debug(ex, "Access denied scanning {Dir}", directory); }
            catch (IOException ex) { _logger.Debug(ex, "IO error scanning {Dir}", directory); }

            // Sorting here is superseded once GetCachedScan merges and re-sorts, but it keeps
            // single-directory results ordered.
            result.Sort(StringComparer.OrdinalIgnoreCase);
            return result;
        }

        /// <summary>
        /// Returns the cached list for the key while it is younger than ScanCacheTtl, and otherwise
        /// rescans every root and stores the result.
        /// </summary>
        private List<string> GetCachedScan(string cacheKey, List<string> roots, string category, HashSet<string> extensions)
        {
            // Check cache first
            if (_scanCache.TryGetValue(cacheKey, out var cached)
                && (DateTime.UtcNow - cached.ScannedAt) < ScanCacheTtl)
            {
                // The same List instance is handed to every caller within the TTL. The callers
                // here only read it.
                return cached.Files;
            }

            // Stale or missing — rescan
            var fresh = new List<string>();
            // A root where the category does not resolve contributes nothing, so a category
            // missing from every root yields an empty list.
            foreach (var root in roots)
            {
                string categoryDir = ResolveCategory(root, category);
                if (categoryDir != null)
                {
                    fresh.AddRange(ScanDirectory(categoryDir, extensions));
                }
            }
            // The merged list is sorted on full paths, so a file under root "/a" comes before one
            // under "/b". Rotation follows this order.
            fresh.Sort(StringComparer.OrdinalIgnoreCase);

            // Overwrites any stale entry. A concurrent rescan of the same key simply replaces it
            // with its own result.
            _scanCache[cacheKey] = (fresh, DateTime.UtcNow);

            // Evict oldest scan entries if cache is too large
            EvictOldest(_scanCache, MaxCachedCategories, kv => kv.Value.ScannedAt);

            return fresh;
        }

        /// <summary>
        /// Removes the oldest entries from a concurrent dictionary if it exceeds the maximum size.
        /// Uses the provided age selector to determine which entries are oldest.
        /// </summary>
        private static void EvictOldest<TKey, TValue>(ConcurrentDictionary<TKey, TValue> dict, int max,
            Func<KeyValuePair<TKey, TValue>, DateTime> ageSelector)
        {
            // With 130 entries and max 128, the two entries with the earliest age value are
            // removed. At or below the cap, nothing happens.
            if (dict.Count <= max) return;
            // Works on a snapshot, so entries added concurrently can leave the count briefly above
            // the cap.
            var oldest = dict.ToArray()
                .OrderBy(ageSelector)
                .Take(dict.Count - max)
                .Select(kv => kv.Key)
                .ToList();
            // TryRemove quietly skips keys another thread has already removed.
            foreach (var key in oldest)
                dict.TryRemove(key, out _);
        }

        /// <summary>
        /// Holds one rotation's order and position. Advance walks the order and, in shuffle mode,
        /// reshuffles after each full pass.
        /// </summary>
        private class RotationState
        {
            /// <summary>
            /// Guards _position, _order and LastAccess inside Advance, since several requests can
            /// share one state.
            /// </summary>
            private readonly object _lock = new object();
            private readonly bool _shuffle;
            /// <summary>
            /// Each state has its own generator, used only under _lock inside Advance or in the
            /// constructor.
            /// </summary>
            private readonly Random _rng = new Random();
            /// <summary>
            /// Compared by AddOrUpdate in ServeNextMultiRoot to decide whether to replace this
            /// state.
            /// </summary>
            public int TotalCount { get; }
            private int _position;
            /// <summary>
            /// A permutation of 0 to TotalCount - 1, mapping rotation steps to indexes in the scan
            /// list.
            /// </summary>
            private int[] _order;
            /// <summary>
            /// Used by EvictOldest to drop the least recently advanced rotations.
            /// </summary>
            public DateTime LastAccess { get; private set; }

            public RotationState(int totalCount, bool shuffle)
            {
                TotalCount = totalCount;
                _shuffle = shuffle;
                // Starts as the identity order 0, 1, 2, ... and is shuffled only in shuffle mode.
                _order = new int[totalCount];
                for (int i = 0; i < totalCount; i++) _order[i] = i;
                if (shuffle) Shuffle(_order);
                // Set to -1 so the first Advance lands on position 0.
                _position = -1;
                LastAccess = DateTime.UtcNow;
            }

            /// <summary>
            /// With 3 files and no shuffle, successive calls return 0, 1, 2, 0, 1, ... With
            /// shuffle, each index appears once per pass. Because the reshuffle is fresh, the last
            /// index of one pass can also be the first of the next.
            /// </summary>
            public int Advance()
            {
                lock (_lock)
                {
                    _position++;
                    if (_position >= _order.Length)
                    {
                        _position = 0;
                        if (_shuffle) Shuffle(_order);
                    }
                    LastAccess = DateTime.UtcNow;
                    return _order[_position];
                }
            }

            /// <summary>
            /// Fisher-Yates shuffle: each step swaps element i with a random j from 0 to i.
            /// </summary>
            private void Shuffle(int[] array)
            {
                for (int i = array.Length - 1; i > 0; i--)
                {
                    int j = _rng.Next(i + 1);
                    int tmp = array[i];
                    array[i] = array[j];
                    array[j] = tmp;
                }
            }
        }

        /// <summary>
        /// Returns true at the first file, at any depth, whose extension matches and whose length
        /// is at least MinFileSize. EnumerateFiles is lazy, so the search stops there.
        /// </summary>
        private bool HasMediaFiles(string directory, HashSet<string> extensions)
        {
            try
            {
                foreach (var file in Directory.EnumerateFiles(directory, "*.*", SearchOption.AllDirectories))
                {
                    string ext = Path.GetExtension(file)?.ToLowerInvariant();
                    if (string.IsNullOrEmpty(ext)) continue;
                    if (!extensions.Contains(ext)) continue;
                    try
                    {
                        var info = new FileInfo(file);
                        // A file whose size cannot be read is skipped, and the search goes on.
                        if (info.Length >= MinFileSize) return true;
                    }
                    catch { }
                }
            }
            catch (Exception ex) { _logger.Debug("Media probe of {Dir} failed ({Err}); reporting no media", directory, ex.Message); }
            // Enumeration errors are logged at debug level and reported as no media, which hides
            // unreadable directories from category lists.
            return false;
        }

        /// <summary>
        /// Serves a file directly (for images)
        /// </summary>
        private void ServeDirectFile(string filePath, HttpListenerResponse response)
        {
            // The try/finally makes sure the output stream is closed whatever happens while
            // sending.
            try
            {
                // FileShare.Read lets other readers open the file at the same time.
                using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 8192))
                {
                    string mimeType = GetMimeType(filePath);

                    response.StatusCode = 200;
                    response.ContentType = mimeType;
                    // Headers and length are set before the first body write, since they go out
                    // with the first byte.
                    response.ContentLength64 = fileStream.Length;
                    // Clients may cache the file for one hour.
                    response.Headers["Cache-Control"] = "public, max-age=3600";
                    response.Headers["Content-Disposition"] = BuildContentDisposition(Path.GetFileName(filePath));

                    // A client disconnect during the copy is swallowed. Other exceptions reach the
                    // caller's catch.
                    try { ClientRequestActivity.CopyTo(fileStream, response, 8192); }
                    catch (System.Net.HttpListenerException) { /* Client disconnected */ }
                }
            }
            finally
            {
                // Errors from closing are ignored, for example when the connection is already
                // gone.
                try { response.OutputStream.Close(); } catch { }
            }
        }

        /// <summary>
        /// Serves a file with HTTP Range request support (for videos)
        /// </summary>
        private void ServeWithRange(string filePath, HttpListenerRequest request, HttpListenerResponse response)
        {
            // The length is read before the file is opened, and all range math below uses this
            // value.
            var fileInfo = new FileInfo(filePath);
            long fileLength = fileInfo.Length;
            string mimeType = GetMimeType(filePath);

            // The request may be null, in which case no range applies and the whole file is sent
            // with 200.
            string rangeHeader = request?.Headers["Range"];
            long start = 0;
            // The default is the whole file. For an empty file, end is -1 and length comes out as
            // 0.
            long end = fileLength - 1;
            bool isPartialContent = false;

            // The "bytes=" prefix is matched case-sensitively. Any other header leaves the
            // defaults in place, giving a full 200 response.
            if (!string.IsNullOrEmpty(rangeHeader) && rangeHeader.StartsWith("bytes="))
            {
                // Strips "bytes=". A multi-range value like "0-1,5-6" ends up with endStr "1,5-6",
                // which fails to parse and gets 416.
                string range = rangeHeader.Substring(6).Trim();
                int dashIndex = range.IndexOf('-');

                // No dash means an unparseable range: the response is 416 with the full length and
                // no body.
                if (dashIndex < 0)
                {
                    response.StatusCode = 416;
                    response.Headers["Content-Range"] = $"bytes */{fileLength}";
                    response.Close();
                    return;
                }

                string startStr = range.Substring(0, dashIndex).Trim();
                string endStr = range.Substring(dashIndex + 1).Trim();

                // S4: Support suffix-byte-range "bytes=-N" (last N bytes)
                if (string.IsNullOrEmpty(startStr) && !string.IsNullOrEmpty(endStr))
                {
                    if (!long.TryParse(endStr, out long suffixLength) || suffixLength <= 0)
                    {
                        response.StatusCode = 416;
                        response.Headers["Content-Range"] = $"bytes */{fileLength}";
                        response.Close();
                        return;
                    }
                    // For a 1000-byte file, "bytes=-200" gives 800 to 999. A suffix of 5000 is
                    // clamped to start at 0.
                    start = Math.Max(0, fileLength - suffixLength);
                    end = fileLength - 1;
                }
                else
                {
                    // An open end such as "bytes=500-" gives 500 to 999 on a 1000-byte file.
                    // "bytes=-" leaves start at 0 and still answers 206.
                    if (!string.IsNullOrEmpty(startStr))
                    {
                        // A start at or past the end of the file cannot be satisfied, so the
                        // response is 416.
                        if (!long.TryParse(startStr, out start) || start < 0 || start >= fileLength)
                        {
                            response.StatusCode = 416;
                            response.Headers["Content-Range"] = $"bytes */{fileLength}";
                            response.Close();
                            return;
                        }
                    }
                    if (!string.IsNullOrEmpty(endStr))
                    {
                        // An end before the start, or an unparseable end, gives 416.
                        if (!long.TryParse(endStr, out end) || end < start)
                        {
                            response.StatusCode = 416;
                            response.Headers["Content-Range"] = $"bytes */{fileLength}";
                            response.Close();
                            return;
                        }
                        // An end past the file is clamped: "bytes=0-99999" on 1000 bytes serves 0
                        // to 999.
                        if (end >= fileLength)
                            end = fileLength - 1;
                    }
                    else
                    {
                        end = fileLength - 1;
                    }
                }

                // Any parsed range, even one covering the whole file, is answered with 206.
                isPartialContent = true;
            }

            // Inclusive range: start 800 and end 999 gives 200 bytes.
            long length = end - start + 1;

            // Set headers BEFORE any body I/O (must be sent with first response byte)
            response.ContentType = mimeType;
            response.ContentLength64 = length;
            response.Headers["Accept-Ranges"] = "bytes";
            response.Headers["Cache-Control"] = "public, max-age=3600";
            response.Headers["Content-Disposition"] = BuildContentDisposition(Path.GetFileName(filePath));

            if (isPartialContent)
            {
                // Content-Range reports the served bytes and the full length, for example "bytes
                // 800-999/1000".
                response.StatusCode = 206;
                response.Headers["Content-Range"] = $"bytes {start}-{end}/{fileLength}";
            }
            else
            {
                response.StatusCode = 200;
            }

            // Open only fileStream (single FileStream), seek to start
            try
            {
                using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // Seeking to start is what makes partial responses possible, since reading
                    // begins at the requested offset.
                    fileStream.Seek(start, SeekOrigin.Begin);

                    byte[] buffer = new byte[BufferSize];
                    long remaining = length;

                    while (remaining > 0)
                    {
                        // The cast is safe because the value never exceeds the buffer length.
                        int toRead = (int)Math.Min(buffer.Length, remaining);
                        int bytesRead = fileStream.Read(buffer, 0, toRead);
                        // A zero-byte read means the file ended early, for instance if it shrank
                        // after its length was read, so the loop stops.
                        if (bytesRead == 0) break;
                        try
                        {
                            ClientRequestActivity.Write(response, buffer, 0, bytesRead);
                        }
                        catch (System.Net.HttpListenerException)
                        {
                            // Client disconnected
                            break;
                        }
                        // Counts down only by bytes actually written, so a short read just means
                        // another pass.
                        remaining -= bytesRead;
                    }
                }
            }
            finally
            {
                // The output is closed even after a disconnect or a failed read, and errors from
                // closing are ignored.
                try { response.OutputStream.Close(); } catch { }
            }
        }

        /// <summary>
        /// Builds a Content-Disposition header with RFC 5987 filename* for non-ASCII filenames.
        /// </summary>
        private static string BuildContentDisposition(string fileName)
        {
            // Any character above 127 switches to the encoded form.
            bool isAscii = true;
            foreach (char c in fileName) { if (c > 127) { isAscii = false; break; } }

            // In the ASCII form, control characters, double quotes and backslashes each become
            // '_', so 'a"b.jpg' becomes 'a_b.jpg'.
            if (isAscii)
            {
                // Strip quotes and control chars from filename for safety
                string safe = new string(fileName.Select(c => c < 32 || c == '"' || c == '\\' ? '_' : c).ToArray());
                return $"inline; filename=\"{safe}\"";
            }

            // Non-ASCII: use RFC 5987 filename* with UTF-8 encoding
            string asciiFallback = new string(fileName.Select(c => c > 127 ? '_' : c).ToArray());
            // In the fallback, each character above 127 becomes '_'. EscapeDataString
            // percent-encodes the name as UTF-8, so "café.jpg" gives filename="caf_.jpg" and
            // filename*=UTF-8''caf%C3%A9.jpg.
            string encoded = Uri.EscapeDataString(fileName);
            return $"inline; filename=\"{asciiFallback}\"; filename*=UTF-8''{encoded}";
        }

        /// <summary>
        /// Gets MIME type from file extension
        /// </summary>
        private static string GetMimeType(string filePath)
        {
            // Only the extension, lowercased, is checked. The switch is separate from the
            // extension sets, so an allowed extension missing here is sent as
            // application/octet-stream.
            string ext = Path.GetExtension(filePath)?.ToLowerInvariant();
            switch (ext)
            {
                case ".jpg":
                case ".jpeg": return "image/jpeg";
                case ".png": return "image/png";
                case ".gif": return "image/gif";
                case ".bmp": return "image/bmp";
                case ".webp": return "image/webp";
                case ".mp4": return "video/mp4";
                case ".webm": return "video/webm";
                case ".mkv": return "video/x-matroska";
                case ".avi": return "video/x-msvideo";
                case ".mov": return "video/quicktime";
                case ".asf": return "video/x-ms-asf";
                case ".wmv": return "video/x-ms-wmv";
                default: return "application/octet-stream";
            }
        }
    }
}
