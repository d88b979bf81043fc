/*
 * Keeps, per station id, two case-insensitive sets of track URLs, upvoted and downvoted, in
 * memory, and mirrors them all to one JSON file in the data folder. Each public read or write
 * locks the gate from StoreFileGate.ForPath and calls EnsureFresh, which rebuilds the dictionary
 * when the file's last-write time or the gate's Revision has moved since the last Load. Mutations
 * edit the dictionary, then Save converts every entry into list-based DTOs and WriteFile swaps the
 * JSON in through a temporary file. A copy of the affected entry is taken first, and Restore
 * reinstates it when saving throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ZalreRio.Core.Stations
{
    /// <summary>
    /// The persisted influence ledger: per station, exact track URLs that were
    /// downvoted / upvoted. Keyed by station id. JSON, atomic write, corrupt ->
    /// .corrupt + empty, internal locking.
    /// </summary>
    public class StationInfluenceStore
    {
        public const int CurrentSchemaVersion = 1;
        public const string FileName = "zalrerio-station-influences.json";

        private static readonly Logger _logger = HubLogger.GetLogger("StationInfluenceStore");

        private readonly string _filePath;
        /// <summary>
        /// The gate is the monitor for every public method and owns the Revision counter that
        /// WriteFile increments; _filePath is read back from it.
        /// </summary>
        private readonly StoreFileGate _lock;
        private readonly Func<string, string> _readAllText;
        /// <summary>
        /// These hold the file timestamp and gate Revision recorded by the Load that built
        /// _byStationId; a mismatch in either makes EnsureFresh reload.
        /// </summary>
        private DateTime _loadedWriteUtc;
        private long _loadedRevision;
        private Dictionary<string, Entry> _byStationId = new(StringComparer.OrdinalIgnoreCase);

        public StationInfluenceStore(string dataFolder) : this(dataFolder, File.ReadAllText) { }

        /// <summary>
        /// Loads immediately, and read and parse errors are handled inside Load, so a bad file
        /// gives an empty ledger rather than a failed constructor.
        /// </summary>
        internal StationInfluenceStore(string dataFolder, Func<string, string> readAllText)
        {
            if (string.IsNullOrEmpty(dataFolder))
                throw new ArgumentNullException(nameof(dataFolder));
            _lock = StoreFileGate.ForPath(Path.Combine(dataFolder, FileName));
            _filePath = _lock.FilePath;
            _readAllText = readAllText ?? throw new ArgumentNullException(nameof(readAllText));
            Load();
        }

        public string FilePath => _filePath;

        /// <summary>
        /// Records a vote. Positive: add to Upvoted and
        /// remove the URL from Downvoted so that the latest state wins.
        /// Otherwise: add to Downvoted, remove from Upvoted.
        /// No-op on an empty stationId/trackUrl.
        /// </summary>
        public void RecordReaction(string stationId, string trackUrl, bool positive)
        {
            if (string.IsNullOrEmpty(stationId) || string.IsNullOrEmpty(trackUrl)) return;
            lock (_lock)
            {
                EnsureFresh();
                // previousState is a copy, or null when the station had no entry yet. On failure,
                // Restore either puts the copy back or removes the entry this call created.
                _byStationId.TryGetValue(stationId, out var previous);
                var previousState = Clone(previous);
                if (previous == null)
                {
                    previous = new Entry();
                    _byStationId[stationId] = previous;
                }
                // Removing from the opposite set before adding keeps the two sets disjoint for
                // URLs voted through here. For example, with Downvoted {u}, a positive vote on u
                // leaves Downvoted {} and Upvoted {u}. Repeating that vote changes neither set but
                // still bumps UpdatedAt and rewrites the file.
                if (positive)
                {
                    previous.Downvoted.Remove(trackUrl);
                    previous.Upvoted.Add(trackUrl);
                }
                else
                {
                    previous.Upvoted.Remove(trackUrl);
                    previous.Downvoted.Add(trackUrl);
                }
                previous.UpdatedAt = DateTime.UtcNow;
                try
                {
                    Save();
                }
                catch
                {
                    // Memory is brought back in line with the unchanged file before the
                    // IOException from WriteFile is rethrown.
                    Restore(stationId, previousState);
                    throw;
                }
            }
            _logger.Info("Station influence recorded: station={StationId} positive={Positive} url={Url}", stationId, positive, trackUrl);
        }

        /// <summary>
        /// The station's influences (empty sets when there is no entry), matched
        /// case-insensitively. The caller receives defensive copies.
        /// </summary>
        public (ISet<string> Downvoted, ISet<string> Upvoted) GetInfluences(string stationId)
        {
            // Empty ids and unknown stations both get two new empty sets, so callers never need a
            // null check.
            if (string.IsNullOrEmpty(stationId)) return EmptyInfluences();
            lock (_lock)
            {
                EnsureFresh();
                if (!_byStationId.TryGetValue(stationId, out var entry)) return EmptyInfluences();
                // New sets are built from the stored ones, so changes the caller makes never reach
                // the ledger.
                return (new HashSet<string>(entry.Downvoted, StringComparer.OrdinalIgnoreCase),
                        new HashSet<string>(entry.Upvoted, StringComparer.OrdinalIgnoreCase));
            }
        }

        private static (ISet<string> Downvoted, ISet<string> Upvoted) EmptyInfluences() =>
            (new HashSet<string>(StringComparer.OrdinalIgnoreCase),
             new HashSet<string>(StringComparer.OrdinalIgnoreCase));

        /// <summary>Removes a station's entire influence record. False when absent.</summary>
        public bool RemoveStation(string stationId)
        {
            if (string.IsNullOrEmpty(stationId)) return false;
            lock (_lock)
            {
                EnsureFresh();
                // The removed entry is not modified, so Restore reinserts the original object
                // rather than a copy if the save fails.
                if (!_byStationId.TryGetValue(stationId, out var previous)) return false;
                _byStationId.Remove(stationId);
                try
                {
                    Save();
                }
                catch
                {
                    Restore(stationId, previous);
                    throw;
                }
            }
            _logger.Info("Station influence entry removed: station={StationId}", stationId);
            return true;
        }

        /// <summary>
        /// Removes a single track (URL, case-insensitive) from both the station's
        /// Downvoted and Upvoted sets, returning the track to neutrality. An entry that
        /// ends fully empty is removed. False when nothing was there.
        /// </summary>
        public bool RemoveTrack(string stationId, string trackUrl)
        {
            if (string.IsNullOrEmpty(stationId) || string.IsNullOrEmpty(trackUrl)) return false;
            lock (_lock)
            {
                EnsureFresh();
                if (!_byStationId.TryGetValue(stationId, out var entry)) return false;
                var previousState = Clone(entry);
                // The non-short-circuit | makes both removals always run. With ||, a URL present
                // in both sets, which a loaded file can contain, would stay in Downvoted after
                // leaving Upvoted.
                var removed = entry.Upvoted.Remove(trackUrl) | entry.Downvoted.Remove(trackUrl);
                if (!removed) return false;
                // An emptied entry is dropped instead of being saved with two empty sets;
                // otherwise only UpdatedAt changes.
                if (entry.Upvoted.Count == 0 && entry.Downvoted.Count == 0)
                {
                    _byStationId.Remove(stationId);
                }
                else
                {
                    entry.UpdatedAt = DateTime.UtcNow;
                }
                try
                {
                    Save();
                }
                catch
                {
                    Restore(stationId, previousState);
                    throw;
                }
            }
            _logger.Info("Station influence track removed: station={StationId} url={Url}", stationId, trackUrl);
            return true;
        }

        /// <summary>External change (another ZalreRio instance) -> reload.</summary>
        public void Reload() => Load();

        private void Load()
        {
            lock (_lock)
            {
                var fresh = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
                // Stamped ahead of the read: if the file is rewritten mid-load, the stale stamp makes
                // the next EnsureFresh reload rather than serving a snapshot nobody checked.
                var loadedWriteUtc = File.GetLastWriteTimeUtc(_filePath);
                try
                {
                    // Early returns still pass through finally, which installs the empty
                    // dictionary together with the stamps.
                    if (!File.Exists(_filePath))
                    {
                        _logger.Debug("No station influence file at {Path} - empty store", _filePath);
                        return;
                    }
                    var json = _readAllText(_filePath);
                    if (string.IsNullOrWhiteSpace(json))
                    {
                        _logger.Debug("Station influence file empty - empty store");
                        return;
                    }
                    var file = System.Text.Json.JsonSerializer.Deserialize<InfluenceFile>(json, JsonOptions.Read);
                    if (file?.Stations == null)
                    {
                        _logger.Warn("Station influence file parsed but 'stations' is missing - empty store");
                        return;
                    }
                    foreach (var kv in file.Stations)
                    {
                        // Entries with an empty key or null value are skipped, and null vote lists
                        // count as empty. Duplicates within a list collapse because the sets
                        // ignore case. Keys differing only in case overwrite one another, the
                        // later one winning. The stored UpdatedAt replaces the Entry default.
                        if (string.IsNullOrEmpty(kv.Key) || kv.Value == null) continue;
                        var entry = new Entry { UpdatedAt = kv.Value.UpdatedAt };
                        if (kv.Value.Downvoted != null)
                            foreach (var u in kv.Value.Downvoted) entry.Downvoted.Add(u);
                        if (kv.Value.Upvoted != null)
                            foreach (var u in kv.Value.Upvoted) entry.Upvoted.Add(u);
                        fresh[kv.Key] = entry;
                    }
                    _logger.Info("Loaded {Count} station influence entries from {Path}", file.Stations.Count, _filePath);
                }
                catch (Exception ex)
                {
                    // Anything read before the failure is discarded, so the ledger is empty rather
                    // than partial.
                    fresh.Clear();
                    // Left stale so the next EnsureFresh retries the read before any write.
                    loadedWriteUtc = DateTime.MinValue;
                    _logger.Error(ex, "Failed to load station influence file at {Path}; existing file preserved", _filePath);
                    // Records the local time and exception text in a sibling .corrupt file,
                    // overwriting any previous one. The failing file is not altered, and errors
                    // here are ignored.
                    try { File.WriteAllText(_filePath + ".corrupt", $"{DateTime.Now}: {ex}"); }
                    catch { /* diagnostics only */ }
                }
                finally
                {
                    _byStationId = fresh;
                    _loadedWriteUtc = loadedWriteUtc;
                    _loadedRevision = _lock.Revision;
                }
            }
        }

        private void EnsureFresh()
        {
            // WriteFile increments Revision without updating _loadedRevision, so the first call
            // after any save rereads the file just written. After a failed load, the MinValue
            // stamp forces a retry.
            if (File.GetLastWriteTimeUtc(_filePath) != _loadedWriteUtc || _loadedRevision != _lock.Revision)
                Load();
        }

        private void Save()
        {
            var file = new InfluenceFile
            {
                SchemaVersion = CurrentSchemaVersion,
                Stations = _byStationId.ToDictionary(kv => kv.Key, kv => new StationEntryDto
                {
                    Downvoted = kv.Value.Downvoted.ToList(),
                    Upvoted = kv.Value.Upvoted.ToList(),
                    UpdatedAt = kv.Value.UpdatedAt,
                }, StringComparer.OrdinalIgnoreCase),
            };
            WriteFile(file);
        }

        /// <summary>
        /// The JSON goes to a .tmp file, then File.Replace swaps it in and keeps the old live file
        /// as .bak. File.Move is used when no live file exists yet, because Replace needs a
        /// destination. Revision increments only after success, and any failure is logged and
        /// rethrown as an IOException wrapping the cause.
        /// </summary>
        private void WriteFile(InfluenceFile snapshot)
        {
            try
            {
                var dir = Path.GetDirectoryName(_filePath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                var json = System.Text.Json.JsonSerializer.Serialize(snapshot, JsonOptions.Default);
                // Atomic: a failure mid-write leaves the old file valid.
                var tmpFile = _filePath + ".tmp";
                var backupPath = _filePath + ".bak";
                File.WriteAllText(tmpFile, json);
                if (File.Exists(_filePath))
                    File.Replace(tmpFile, _filePath, backupPath);
                else
                    File.Move(tmpFile, _filePath);
                _lock.Revision++;
                _logger.Debug("Station influence file written: {Count} entries", snapshot.Stations.Count);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to write station influence file at {Path}", _filePath);
                throw new IOException("Station influences could not be saved. Their stored state is unchanged.", ex);
            }
        }

        /// <summary>
        /// Copies both sets into new case-insensitive sets and keeps UpdatedAt. A null input gives
        /// a null result, which Restore reads as meaning no entry existed.
        /// </summary>
        private static Entry? Clone(Entry? entry)
        {
            if (entry == null) return null;
            var clone = new Entry { UpdatedAt = entry.UpdatedAt };
            clone.Downvoted.UnionWith(entry.Downvoted);
            clone.Upvoted.UnionWith(entry.Upvoted);
            return clone;
        }

        /// <summary>
        /// A null previous means the station had no entry before the change, so any entry created
        /// since is removed; otherwise the saved object replaces whatever is stored.
        /// </summary>
        private void Restore(string stationId, Entry? previous)
        {
            if (previous == null)
            {
                _byStationId.Remove(stationId);
                return;
            }
            _byStationId[stationId] = previous;
        }

        // --- Record types (JSON-serializable) ---

        private class Entry
        {
            public HashSet<string> Downvoted { get; } = new(StringComparer.OrdinalIgnoreCase);
            public HashSet<string> Upvoted { get; } = new(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// This default is overwritten with the recorded value whenever Load or Clone builds an
            /// entry.
            /// </summary>
            public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
        }

        private class InfluenceFile
        {
            public int SchemaVersion { get; set; } = CurrentSchemaVersion;
            public Dictionary<string, StationEntryDto> Stations { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        }

        private class StationEntryDto
        {
            public List<string> Downvoted { get; set; } = new();
            public List<string> Upvoted { get; set; } = new();
            public DateTime UpdatedAt { get; set; }
        }
    }
}
