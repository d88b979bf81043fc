/*
 * Keeps a user's positive and negative genre and artist influences, persisted as one
 * pipe-separated line each in influences.txt under the data path. Each entry is keyed by target
 * and value without regard to case, so a value holds a single type at a time. Every change
 * rebuilds four lookup sets under _lock and arms a timer that saves about two seconds later.
 * Saving snapshots the lines under _lock and writes them outside it. Flush and Dispose force any
 * pending save, and Reload throws away unsaved changes in favour of the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace ZalreRio.Core
{
    public class EndpointSource
    {
        public string SourceId { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public bool Active { get; set; }
    }

    public class InfluenceEntry
    {
        public InfluenceType Type { get; set; }
        public InfluenceTargetType Target { get; set; }
        public string Value { get; set; }
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// A null value becomes an empty string, so Key and the index sets never hold null.
        /// </summary>
        public InfluenceEntry(InfluenceType type, InfluenceTargetType target, string value, DateTime timestamp)
        {
            Type = type;
            Target = target;
            Value = value ?? "";
            Timestamp = timestamp;
        }

        /// <summary>
        /// Type is not part of the key. "Genre:Rock" and "genre:rock" both give "genre:rock", so
        /// adding a positive Rock genre replaces a negative one.
        /// </summary>
        public string Key => $"{Target}:{Value}".ToLowerInvariant();
    }

    public class InfluenceList : IDisposable
    {
        private static readonly Logger _logger = HubLogger.GetLogger("Influences");

        private readonly string _filePath;
        /// <summary>
        /// OrdinalIgnoreCase as well as the lowered key, so lookups match whatever case the key
        /// arrives in.
        /// </summary>
        private readonly Dictionary<string, InfluenceEntry> _influences;
        private readonly object _lock = new object();
        /// <summary>
        /// Serialises file writes without holding _lock during disk I/O, so readers are not blocked
        /// by a slow save.
        /// </summary>
        private readonly object _writeLock = new object();

        /// <summary>
        /// Derived from _influences by RebuildIndex; they are never edited directly, so they cannot
        /// drift from the dictionary.
        /// </summary>
        private readonly HashSet<string> _negativeGenres = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _negativeArtists = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _positiveGenres = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _positiveArtists = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Saves are debounced through a single Timer, created once with dueTime = -1
        // and re-armed on each change. _dirty is checked under _lock in FlushIfDirty,
        // so a stale timer callback is a no-op rather than a stray write.
        private bool _dirty;
        private readonly Timer _saveTimer;

        public InfluenceList(string dataPath)
        {
            _filePath = Path.Combine(dataPath, "influences.txt");
            _influences = new Dictionary<string, InfluenceEntry>(StringComparer.OrdinalIgnoreCase);
            // Created disarmed; only MarkDirty starts it.
            _saveTimer = new Timer(_ => FlushIfDirty(), null, Timeout.Infinite, Timeout.Infinite);
            Load();
        }

        /// <summary>
        /// The genre is checked before the artist, and null or empty arguments are skipped, so two
        /// empty arguments give false.
        /// </summary>
        public bool HasNegativeInfluence(string genre, string artist)
        {
            lock (_lock)
            {
                if (!string.IsNullOrEmpty(genre) && _negativeGenres.Contains(genre))
                    return true;
                if (!string.IsNullOrEmpty(artist) && _negativeArtists.Contains(artist))
                    return true;
                return false;
            }
        }

        public bool HasPositiveInfluence(string genre, string artist)
        {
            lock (_lock)
            {
                if (!string.IsNullOrEmpty(genre) && _positiveGenres.Contains(genre))
                    return true;
                if (!string.IsNullOrEmpty(artist) && _positiveArtists.Contains(artist))
                    return true;
                return false;
            }
        }

        public InfluenceEntry GetInfluence(InfluenceTargetType target, string value)
        {
            if (string.IsNullOrEmpty(value))
                return null;
            // Builds the same "Target:value" lowered form as InfluenceEntry.Key, but value is used
            // untrimmed, while AddInfluence trims it.
            var key = $"{target}:{value}".ToLowerInvariant();
            lock (_lock)
            {
                return _influences.TryGetValue(key, out var entry) ? entry : null;
            }
        }

        public bool AddInfluence(InfluenceType type, InfluenceTargetType target, string value)
        {
            if (string.IsNullOrEmpty(value))
                return false;

            lock (_lock)
            {
                // The value is trimmed before the key is formed, so " Jazz " and "jazz" share the
                // key "genre:jazz". The timestamp is local time.
                var entry = new InfluenceEntry(type, target, value.Trim(), DateTime.Now);
                // The indexer overwrites any entry with the same key, so re-adding with the other
                // type flips it instead of adding a second entry.
                _influences[entry.Key] = entry;
                // Rebuilds all four sets from scratch while _lock is held, so a reader never sees
                // the dictionary and the sets disagree.
                RebuildIndex();
                MarkDirty();
                return true;
            }
        }

        public bool RemoveInfluence(InfluenceTargetType target, string value)
        {
            if (string.IsNullOrEmpty(value))
                return false;

            var key = $"{target}:{value}".ToLowerInvariant();
            lock (_lock)
            {
                if (_influences.ContainsKey(key))
                {
                    _influences.Remove(key);
                    RebuildIndex();
                    MarkDirty();
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Marks dirty even when the list was already empty, so a save of the header-only file
        /// follows.
        /// </summary>
        public void Clear()
        {
            lock (_lock)
            {
                _influences.Clear();
                RebuildIndex();
                MarkDirty();
            }
        }

        public InfluenceEntry[] GetAll()
        {
            lock (_lock)
            {
                return _influences.Values.ToArray();
            }
        }

        /// <summary>
        /// Counts dictionary entries, while NegativeCount and PositiveCount count distinct values
        /// in the sets.
        /// </summary>
        public int Count
        {
            get
            {
                lock (_lock)
                {
                    return _influences.Count;
                }
            }
        }

        public int NegativeCount
        {
            get
            {
                lock (_lock)
                {
                    return _negativeGenres.Count + _negativeArtists.Count;
                }
            }
        }

        public int PositiveCount
        {
            get
            {
                lock (_lock)
                {
                    return _positiveGenres.Count + _positiveArtists.Count;
                }
            }
        }

        private void Load()
        {
            // A missing influences.txt is a normal first-run state and not worth saying.
            if (!File.Exists(_filePath)) return;
            // The file is read before _lock is taken and before anything is cleared, so a read
            // failure is logged and leaves the current entries as they were.
            try
            {
                var lines = File.ReadAllLines(_filePath);
                lock (_lock)
                {
                    // Unsaved changes are dropped and the pending save is cancelled, so the file's
                    // contents win on Reload.
                    _dirty = false;
                    _saveTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    _influences.Clear();
                    foreach (var line in lines)
                    {
                        var trimmed = line.Trim();
                        // Blank lines and lines starting with '#' are skipped, which covers the
                        // header SerializeEntries writes.
                        if (string.IsNullOrEmpty(trimmed) || trimmed.StartsWith("#"))
                            continue;

                        var entry = ParseEntry(trimmed);
                        // On duplicate keys the first line in the file wins and later lines are
                        // ignored.
                        if (entry != null && !_influences.ContainsKey(entry.Key))
                        {
                            _influences[entry.Key] = entry;
                        }
                    }
                    RebuildIndex();
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to load influence list");
            }
        }

        private InfluenceEntry ParseEntry(string line)
        {
            var firstPipe = line.IndexOf('|');
            // Less than 1 rejects both a line with no pipe and one whose type field is empty.
            if (firstPipe < 1)
                return null;
            var secondPipe = line.IndexOf('|', firstPipe + 1);
            if (secondPipe < 0)
                return null;
            // The value runs from the second pipe to the last one, so it may itself contain pipes.
            // For example "++|Genre|Rock|Pop|Unknown" gives value "Rock|Pop" and timestamp text
            // "Unknown".
            var lastPipe = line.LastIndexOf('|');
            if (lastPipe <= secondPipe)
                return null;

            var typeStr = line.Substring(0, firstPipe).Trim();
            var targetStr = line.Substring(firstPipe + 1, secondPipe - firstPipe - 1).Trim();
            var value = line.Substring(secondPipe + 1, lastPipe - secondPipe - 1).Trim();
            var timestampStr = line.Substring(lastPipe + 1).Trim();

            InfluenceType type;
            // Accepts the "++" and "--" forms that FormatEntry writes as well as the words
            // Positive and Negative in any case.
            if (typeStr == "++" || typeStr.Equals("Positive", StringComparison.OrdinalIgnoreCase))
                type = InfluenceType.Positive;
            else if (typeStr == "--" || typeStr.Equals("Negative", StringComparison.OrdinalIgnoreCase))
                type = InfluenceType.Negative;
            else
                return null;

            InfluenceTargetType target;
            if (targetStr.Equals("Genre", StringComparison.OrdinalIgnoreCase))
                target = InfluenceTargetType.Genre;
            else if (targetStr.Equals("Artist", StringComparison.OrdinalIgnoreCase))
                target = InfluenceTargetType.Artist;
            else
                return null;

            // Parsed with the current culture; text that does not parse, such as "Unknown",
            // becomes MinValue, which FormatEntry writes back as "Unknown".
            if (!DateTime.TryParse(timestampStr, out var timestamp))
                timestamp = DateTime.MinValue;

            return new InfluenceEntry(type, target, value, timestamp);
        }

        /// <summary>
        /// Callers hold _lock here. Each call pushes the timer back to 2000 ms, so a burst of
        /// changes produces one save two seconds after the last one.
        /// </summary>
        private void MarkDirty()
        {
            _dirty = true;
            _saveTimer.Change(2000, Timeout.Infinite);
        }

        private void FlushIfDirty()
        {
            lock (_writeLock)
            {
                List<string> snapshot;
                lock (_lock)
                {
                    // A callback that finds nothing dirty returns at once. Clearing the flag
                    // before writing means a failed write is only logged, and the next save waits
                    // for the next change.
                    if (!_dirty) return;
                    _dirty = false;
                    snapshot = SerializeEntries();
                }
                WriteLines(snapshot);
            }
        }

        public void Flush()
        {
            // Cancels the pending timer first so the write happens now and a later callback finds
            // nothing dirty.
            _saveTimer.Change(Timeout.Infinite, Timeout.Infinite);
            FlushIfDirty();
        }

        private List<string> SerializeEntries()
        {
            var lines = new List<string>
            {
                "# ZalreRio Influence List",
                "# Format: TYPE|TARGET|VALUE|TIMESTAMP",
                "# TYPE: ++ (more like this) or -- (less like this/exclude)",
                "# TARGET: Genre or Artist",
                "# To remove an influence, delete the line. Lines starting with # are comments.",
                ""
            };

            // Sorted by target enum and then by value, so the file order does not depend on
            // insertion order.
            foreach (var entry in _influences.Values.OrderBy(e => e.Target).ThenBy(e => e.Value))
            {
                lines.Add(FormatEntry(entry));
            }

            return lines;
        }

        private void WriteLines(List<string> lines)
        {
            try
            {
                var dir = Path.GetDirectoryName(_filePath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                // The new content goes to a temporary file first. File.Replace then swaps it in
                // and keeps the previous file as .bak; a plain move is used when no file exists
                // yet.
                var tmp = _filePath + ".tmp";
                var backup = _filePath + ".bak";
                File.WriteAllLines(tmp, lines);

                if (File.Exists(_filePath))
                    File.Replace(tmp, _filePath, backup);
                else
                    File.Move(tmp, _filePath);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to save influence list");
            }
        }

        private string FormatEntry(InfluenceEntry entry)
        {
            var typeStr = entry.Type == InfluenceType.Positive ? "++" : "--";
            var timestampStr = entry.Timestamp == DateTime.MinValue ? "Unknown" : entry.Timestamp.ToString("yyyy-MM-dd HH:mm:ss");
            return $"{typeStr}|{entry.Target}|{entry.Value}|{timestampStr}";
        }

        /// <summary>
        /// Callers hold _lock. Entries of any target other than Genre go into the artist sets.
        /// </summary>
        private void RebuildIndex()
        {
            _negativeGenres.Clear();
            _negativeArtists.Clear();
            _positiveGenres.Clear();
            _positiveArtists.Clear();

            foreach (var entry in _influences.Values)
            {
                if (entry.Type == InfluenceType.Negative)
                {
                    if (entry.Target == InfluenceTargetType.Genre)
                        _negativeGenres.Add(entry.Value);
                    else
                        _negativeArtists.Add(entry.Value);
                }
                else
                {
                    if (entry.Target == InfluenceTargetType.Genre)
                        _positiveGenres.Add(entry.Value);
                    else
                        _positiveArtists.Add(entry.Value);
                }
            }
        }

        public void Reload()
        {
            Load();
        }

        public void Dispose()
        {
            // Timer.Dispose signals the handle once running callbacks have finished; the wait is
            // capped at five seconds before the final flush.
            using (var waitHandle = new ManualResetEvent(false))
                if (_saveTimer.Dispose(waitHandle))
                    waitHandle.WaitOne(TimeSpan.FromSeconds(5));
            FlushIfDirty();
        }
    }
}
