/*
 * Keeps converted copies of source audio files in one folder under hash-derived names, producing
 * each copy on demand through the injected produce delegate. TryGetOrProduce checks the source and
 * derives the cache path from the source's path, write time, length and target extension. It
 * returns an existing copy when that copy is at least as new as the source. Otherwise it runs the
 * conversion under a single lock: output goes to a temporary file that is moved into place,
 * recorded in a JSON manifest, and followed by an eviction sweep that trims the folder to the size
 * limit. Purge empties the folder, manifest included.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalreRio.Core
{
    public sealed class TranscodeCache
    {
        /// <summary>
        /// Receives the source path, the temporary destination path and the codec name. When it
        /// returns false, TryGetOrProduce hands its reason to the caller unchanged.
        /// </summary>
        public delegate bool ProduceDelegate(string src, string dst, string codec,
            out string reason);

        /// <summary>
        /// The manifest lives inside the cache folder. Both the purge loop and eviction skip it by
        /// this name, so it is never counted towards the size limit.
        /// </summary>
        public const string ManifestName = "transcode-manifest.json";

        private static readonly Logger _log = HubLogger.GetLogger("Transcode");

        /// <summary>
        /// Held for the whole production step, so at most one conversion runs at a time for this
        /// instance.
        /// </summary>
        private readonly object _produceLock = new object();
        private readonly string _cacheDir;
        private readonly long _limitBytes;
        private readonly ProduceDelegate _produce;


        /// <summary>
        /// Case-insensitive table of configured format to codec name and file extension. The single
        /// flac entry is also the fallback for any unknown format.
        /// </summary>
        private static readonly Dictionary<string, (string Codec, string Ext)> _formats =
            new Dictionary<string, (string, string)>(StringComparer.OrdinalIgnoreCase)
        {
            { "flac", ("flac", ".flac") },
        };

        public TranscodeCache(string cacheDir, int limitMb, ProduceDelegate produce)
        {
            if (string.IsNullOrWhiteSpace(cacheDir))
                throw new ArgumentException("cacheDir required");
            _cacheDir = cacheDir;
            // Limits below 1 MB are raised to 1 MB, and the 1024L factors make the product a long.
            // For example, 0 gives 1,048,576 bytes and 500 gives 524,288,000.
            _limitBytes = Math.Max(1, limitMb) * 1024L * 1024L;
            _produce = produce ?? throw new ArgumentNullException(nameof(produce));
        }

        public static (string Codec, string Ext) MapFormat(string format)
        {
            // The format is trimmed before lookup, so " FLAC " matches. Null, blank or unknown
            // formats log a warning and get flac.
            if (!string.IsNullOrWhiteSpace(format) &&
                _formats.TryGetValue(format.Trim(), out var m))
                return m;
            _log.Warn("Unknown transcode.format '" + format + "' — falling back to flac");
            return _formats["flac"];
        }

        public string CachePathFor(string srcPath, string format)
        {
            var fi = new FileInfo(srcPath);
            var (_, ext) = MapFormat(format);
            // Editing or replacing the source changes its write time or length, which gives a new
            // cache name; the old copy stays until eviction removes it. Lower-casing makes paths
            // that differ only in case share one entry.
            var key = srcPath.ToLowerInvariant() + "|" +
                      fi.LastWriteTimeUtc.Ticks + "|" + fi.Length + "|" + ext;
            // The name is 16 hex digits plus the extension, for example "<16 hex digits>.flac".
            return Path.Combine(_cacheDir, Fnv64Hex(key) + ext);
        }

        public bool TryGetOrProduce(string srcPath, string format,
            out string cachedPath, out string reason)
        {
            cachedPath = null;
            reason = null;
            // An empty path is reported the same way as a missing file.
            if (string.IsNullOrEmpty(srcPath))
            {
                reason = "source file not found";
                return false;
            }
            // Paths containing a double quote are refused before the file system is touched.
            if (srcPath.IndexOf('"') >= 0)
            {
                reason = "source path contains a quote";
                return false;
            }
            if (!File.Exists(srcPath))
            {
                reason = "source file not found";
                return false;
            }

            var dst = CachePathFor(srcPath, format);
            // This fast path runs without the lock. Freshness compares write times only.
            if (IsFresh(dst, srcPath))
            {
                cachedPath = dst;
                return true;
            }

            // Trying without blocking first lets a busy wait be logged before blocking. The
            // finally block releases the lock on either route.
            if (!System.Threading.Monitor.TryEnter(_produceLock))
            {
                _log.Info("Transcode busy — waiting for the current run before " +
                          Path.GetFileName(srcPath));
                System.Threading.Monitor.Enter(_produceLock);
            }
            try
            {
                // Checked again under the lock, because another thread may have produced this same
                // file while this one waited; the check avoids a second conversion.
                if (IsFresh(dst, srcPath))
                {
                    cachedPath = dst;
                    return true;
                }

                // The folder is created here rather than in the constructor, so a deleted folder
                // is recreated on the next production.
                Directory.CreateDirectory(_cacheDir);
                var (codec, ext) = MapFormat(format);
                // The temporary name still ends in the target extension, for example
                // "<hash>.flac.tmp.flac". A leftover from an earlier run is removed first.
                var tmp = dst + ".tmp" + ext;
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }

                // On failure, the delegate's reason goes back as is and any partial output is
                // deleted.
                if (!_produce(srcPath, tmp, codec, out reason))
                {
                    try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                    return false;
                }
                // A reported success with no output, or with empty output, counts as a failure, so
                // an empty file never becomes a cache hit.
                if (!File.Exists(tmp) || new FileInfo(tmp).Length == 0L)
                {
                    try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                    reason = "converter reported success but wrote no output";
                    return false;
                }

                // File.Move without an overwrite flag throws when the target exists, so an older
                // copy is deleted first.
                try { if (File.Exists(dst)) File.Delete(dst); } catch { }
                File.Move(tmp, dst);

                cachedPath = dst;
                // The manifest update and the eviction both run while the lock is still held.
                // Evict spares the file just produced, even if that file alone exceeds the limit.
                RecordInManifest(dst, srcPath, codec);
                Evict(dst);
                return true;
            }
            catch (Exception ex)
            {
                // Any exception, including one from the move, becomes a false result with this
                // reason.
                reason = "transcode cache error: " + ex.Message;
                _log.Warn(reason);
                return false;
            }
            finally
            {
                System.Threading.Monitor.Exit(_produceLock);
            }
        }

        private static bool IsFresh(string dst, string src)
        {
            try
            {
                // Any I/O error counts as stale, which sends the caller into production.
                return File.Exists(dst) &&
                       File.GetLastWriteTimeUtc(dst) >= File.GetLastWriteTimeUtc(src);
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns the number of cache files deleted; the manifest is not counted. A file that
        /// cannot be deleted is logged at debug and skipped. If the folder itself cannot be read, a
        /// warning is logged and the count so far is returned.
        /// </summary>
        public int Purge()
        {
            int n = 0;
            try
            {
                if (!Directory.Exists(_cacheDir)) return 0;
                var dirInfo2 = new DirectoryInfo(_cacheDir);
                foreach (var f in dirInfo2.GetFiles())
                {
                    if (string.Equals(f.Name, ManifestName,
                            StringComparison.OrdinalIgnoreCase))
                        continue;
                    try { f.Delete(); n++; }
                    catch (Exception ex)
                        { _log.Debug("Purge skipped " + f.Name + ": " + ex.Message); }
                }

                try { if (File.Exists(ManifestPath)) File.Delete(ManifestPath); }
                catch (Exception ex)
                { _log.Debug("Purge could not clear the manifest: " + ex.Message); }

                _log.Info("Transcode cache purged: {Count} file(s) removed", n);
            }
            catch (Exception ex)
            {
                _log.Warn("Transcode cache purge failed: {Message}", ex.Message);
            }
            return n;
        }

        /// <summary>
        /// spare is the full path of the file that must survive the sweep.
        /// </summary>
        private void Evict(string spare)
        {
            try
            {
                var dirInfo = new DirectoryInfo(_cacheDir);
                // The snapshot is sorted oldest write first, so the least recently written files
                // are evicted first.
                var files = dirInfo.GetFiles()
                    .Where(f => !string.Equals(f.Name, ManifestName,
                        StringComparison.OrdinalIgnoreCase))
                    .OrderBy(f => f.LastWriteTimeUtc)
                    .ToList();
                // Leftover files whose name contains ".tmp" are deleted once they are more than an
                // hour old; newer ones are left alone.
                foreach (var f in files
                    .Where(f => f.Name.Contains(".tmp") &&
                                f.LastWriteTimeUtc < DateTime.UtcNow.AddHours(-1)))
                {
                    try { f.Delete(); } catch { }
                }
                // Worked example with a 100 MB limit and files of 40, 50 and 30 MB, oldest first,
                // totalling 120 MB: deleting the 40 MB file brings the total to 80 MB and the loop
                // stops. If the 40 MB file is the spare, the 50 MB file goes instead, leaving 70
                // MB.
                long total = files.Where(f => f.Exists).Sum(f => f.Length);
                foreach (var f in files)
                {
                    if (total <= _limitBytes) break;
                    if (string.Equals(f.FullName, spare, StringComparison.OrdinalIgnoreCase))
                        continue;
                    // The total is reduced before the delete. Each eviction also removes the
                    // file's manifest entry, and a failure on one file is ignored.
                    try { total -= f.Length; f.Delete(); RemoveFromManifest(f.Name); _log.Info("Evicted " + f.Name + " from transcode cache"); }
                    catch { }
                }
            }
            catch (Exception ex) { _log.Debug("Eviction sweep failed: " + ex.Message); }
        }

        // ---- rebuild manifest (the cache's discoverable metadata) --------------

        private string ManifestPath
        { get { return Path.Combine(_cacheDir, ManifestName); } }


        /// <summary>
        /// One manifest record per cache file; ReadManifest keys these records by the cache file
        /// name.
        /// </summary>
        public sealed class ManifestEntry
        {
            /// <summary>The original source path.</summary>
            [JsonPropertyName("source")]
            public string Source { get; set; }

            /// <summary>Source mtime (UTC) at render.</summary>
            [JsonPropertyName("sourceMtimeUtc")]
            public DateTime SourceMtimeUtc { get; set; }

            /// <summary>Source byte length at render.</summary>
            [JsonPropertyName("sourceLength")]
            public long SourceLength { get; set; }

            /// <summary>
            /// Holds the codec name passed to the converter, not the requested format string.
            /// </summary>
            [JsonPropertyName("format")]
            public string Format { get; set; }

            /// <summary>
            /// UTC time the entry was recorded, which is after the file was moved into place.
            /// </summary>
            [JsonPropertyName("producedUtc")]
            public DateTime ProducedUtc { get; set; }
        }

        /// <summary>Read the manifest ({cacheFileName → entry}); empty when
        /// missing or unreadable — the cache is a cache, the manifest is a
        /// convenience index.</summary>
        public Dictionary<string, ManifestEntry> ReadManifest()
        {
            try
            {
                if (!File.Exists(ManifestPath))
                    return new Dictionary<string, ManifestEntry>(
                        StringComparer.OrdinalIgnoreCase);
                var doc = JsonSerializer.Deserialize<ManifestDoc>(
                    File.ReadAllText(ManifestPath));
                // A manifest that parses to null, or that has no entries, yields an empty map.
                return doc?.Entries ?? new Dictionary<string, ManifestEntry>(
                    StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                _log.Warn("Transcode manifest unreadable - starting fresh: " + ex.Message);
                return new Dictionary<string, ManifestEntry>(
                    StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Read-modify-write of the whole manifest. Producing the same cache file again overwrites
        /// its entry. The source time and length are read at record time. A failure is only logged,
        /// and the cached file is still returned as valid.
        /// </summary>
        private void RecordInManifest(string dst, string srcPath, string codec)
        {
            try
            {
                var f = new FileInfo(srcPath);
                var entries = ReadManifest();
                entries[Path.GetFileName(dst)] =
                    new ManifestEntry
                    {
                        Source = srcPath,
                        SourceMtimeUtc = f.LastWriteTimeUtc,
                        SourceLength = f.Length,
                        Format = codec,
                        ProducedUtc = DateTime.UtcNow,
                    };
                WriteManifest(entries);
            }
            catch (Exception e)
            { _log.Warn("Transcode manifest update failed: " + e.Message); }
        }

        private void RemoveFromManifest(string cacheFileName)
        {
            try
            {
                var entries = ReadManifest();
                // The manifest is rewritten only when an entry was actually removed.
                if (entries.Remove(cacheFileName)) WriteManifest(entries);
            }
            catch (Exception e)
            { _log.Debug("Transcode manifest prune failed: " + e.Message); }
        }

        /// <summary>
        /// The manifest is written to a sibling .tmp file first and then moved into place, so the
        /// manifest file itself is never written partially. Exceptions propagate to the calling
        /// methods, which catch them.
        /// </summary>
        private void WriteManifest(Dictionary<string, ManifestEntry> entries)
        {
            var doc = new ManifestDoc { Entries = entries };
            var json = JsonSerializer.Serialize(doc,
                new JsonSerializerOptions { WriteIndented = true });
            var tmp = ManifestPath + ".tmp";
            File.WriteAllText(tmp, json);
            try { if (File.Exists(ManifestPath)) File.Delete(ManifestPath); } catch { }
            File.Move(tmp, ManifestPath);
        }

        /// <summary>
        /// Every manifest written carries the version and note beside the entries.
        /// </summary>
        private sealed class ManifestDoc
        {
            [JsonPropertyName("version")]
            public int Version { get; set; } = 1;

            [JsonPropertyName("note")]
            public string Note { get; set; } =
                "Maps each hash-named cache file to its source - the data needed to "
                + "rebuild the cache into the original folders/files.";

            [JsonPropertyName("entries")]
            public Dictionary<string, ManifestEntry> Entries { get; set; } =
                new Dictionary<string, ManifestEntry>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// FNV-1a 64-bit over the string's UTF-16 chars. unchecked lets the multiply wrap, and
        /// "x16" zero-pads to 16 lowercase hex digits.
        /// </summary>
        private static string Fnv64Hex(string s)
        {
            unchecked
            {
                ulong h = 14695981039346656037UL;
                foreach (char c in s)
                {
                    h ^= c;
                    h *= 1099511628211UL;
                }
                return h.ToString("x16");
            }
        }
    }
}
