/*
 * Keeps an in-memory, case-insensitive map of stations that mirrors one JSON file and hands out
 * only deep copies, so callers never hold the live records. Every public read or write takes the
 * gate's monitor and first calls EnsureFresh, which reloads when the file's write time or the
 * gate's revision differs from what the last Load recorded. Each mutation changes the map, then
 * calls TrySave. If the save fails, the map is put back as it was. Every successful save bumps the
 * revision, so the next call reloads from disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ZalreRio.Core.Stations
{
    /// <summary>
    /// The persisted station catalogue. Stations are keyed by
    /// <see cref="Station.Id"/> (GUIDs) and written to a single
    /// JSON file (<c>autoq-stations.json</c>, schema-versioned).
    /// A write that cannot reach disk leaves the store unchanged and is
    /// reported as null (create) or false (update, delete).
    /// </summary>
    public class StationStore
    {
        public const int CurrentSchemaVersion = 1;
        public const string FileName = "autoq-stations.json";

        private readonly string _filePath;
        /// <summary>
        /// Serves two roles: it is the monitor for every lock in this class, and it holds the
        /// Revision counter that TrySave bumps and Load records.
        /// </summary>
        private readonly StoreFileGate _lock;
        private readonly Func<string, string> _readAllText;
        /// <summary>
        /// The file's last-write time when Load last ran. EnsureFresh compares it with the file's
        /// current time to detect outside edits.
        /// </summary>
        private DateTime _loadedWriteUtc;
        /// <summary>
        /// The gate's Revision when Load last ran. A mismatch means a save went through the gate
        /// after that load.
        /// </summary>
        private long _loadedRevision;
        /// <summary>
        /// Replaced as a whole by Load, never cleared in place. Ids differing only in case, such as
        /// "AB" and "ab", name the same station.
        /// </summary>
        private Dictionary<string, Station> _byId = new(StringComparer.OrdinalIgnoreCase);

        private static readonly Logger _logger = HubLogger.GetLogger("StationStore");

        /// <summary>
        /// Production path. The other constructor lets tests swap in their own file reader.
        /// </summary>
        public StationStore(string dataFolder) : this(dataFolder, File.ReadAllText) { }

        internal StationStore(string dataFolder, Func<string, string> readAllText)
        {
            if (string.IsNullOrEmpty(dataFolder))
                throw new ArgumentNullException(nameof(dataFolder));
            // The store's path comes from the gate, not straight from Path.Combine.
            _lock = StoreFileGate.ForPath(Path.Combine(dataFolder, FileName));
            _filePath = _lock.FilePath;
            _readAllText = readAllText ?? throw new ArgumentNullException(nameof(readAllText));
            // Loads at once, so a missing or unreadable file leaves an empty store from the start
            // rather than failing the constructor.
            Load();
        }

        public string FilePath => _filePath;

        /// <summary>Snapshot of all stations, sorted by name (case-insensitive).</summary>
        public IReadOnlyList<Station> List()
        {
            lock (_lock)
            {
                EnsureFresh();
                // Clones before sorting, so the returned list can be changed freely without
                // touching the store.
                return _byId.Values
                    .Select(Clone)
                    .OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
        }

        public Station? Get(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            lock (_lock)
            {
                EnsureFresh();
                return _byId.TryGetValue(id, out var s) ? Clone(s) : null;
            }
        }

        /// <summary>Creates a station from its parts; seeds are stored verbatim.</summary>
        public Station? Create(string name, string flow, List<string> seedUrls, bool genreQuotaExempt,
            string filter, int? minutes = null, string? mood = null)
        {
            // Null name, flow and filter become empty strings, and an empty mood becomes null. The
            // seed list is copied, so later changes to the caller's list do not reach the store.
            return Add(new Station
            {
                Name = name ?? string.Empty,
                Flow = flow ?? string.Empty,
                SeedUrls = seedUrls?.ToList() ?? new List<string>(),
                GenreQuotaExempt = genreQuotaExempt,
                Filter = filter ?? string.Empty,
                TargetMinutes = minutes,
                Mood = string.IsNullOrEmpty(mood) ? null : mood,
            });
        }

        /// <summary>Creates a station from a recipe (e.g. the one the engine made of a live run).</summary>
        public Station? Create(string name, StationRecipe recipe)
        {
            if (recipe == null) throw new ArgumentNullException(nameof(recipe));
            return Add(new Station
            {
                Name = name ?? string.Empty,
                Flow = recipe.Flow,
                SeedUrls = recipe.Seeds.ToList(),
                GenreQuotaExempt = recipe.GenreQuotaExempt,
                Tightness = recipe.Tightness,
                Freshness = recipe.Freshness,
                TargetMinutes = recipe.TargetMinutes,
                Mood = string.IsNullOrEmpty(recipe.Mood) ? null : recipe.Mood,
            });
        }

        /// <summary>
        /// Creates a journey station: the waypoints (route order) are its seed pool,
        /// and the journey shape is kept with it.
        /// </summary>
        public Station? CreateJourney(string name, List<string> waypoints, bool fresh, int? targetMinutes,
            string flow, bool genreQuotaExempt, string filter)
        {
            // route goes into Journey.Waypoints, while SeedUrls gets its own copy. Editing one
            // list therefore leaves the other unchanged.
            var route = waypoints?.ToList() ?? new List<string>();
            return Add(new Station
            {
                Name = name ?? string.Empty,
                Flow = flow ?? string.Empty,
                SeedUrls = route.ToList(),
                GenreQuotaExempt = genreQuotaExempt,
                Filter = filter ?? string.Empty,
                Journey = new JourneySpec { Waypoints = route, Fresh = fresh, TargetMinutes = targetMinutes },
            });
        }

        /// <summary>
        /// Updates any combination of name, genre-quota exemption, filter and target
        /// minutes (null = unchanged; targetMinutes 0 = unlimited).
        /// False for an unknown id or a failed write.
        /// </summary>
        public bool Update(string id, string? newName, bool? genreQuotaExempt, string? filter, int? targetMinutes)
        {
            if (string.IsNullOrEmpty(id)) return false;
            lock (_lock)
            {
                // Refreshes before editing, so the change applies to what is on disk now and not
                // to a stale map.
                EnsureFresh();
                if (!_byId.TryGetValue(id, out var s)) return false;
                // A deep copy taken before the in-place edits below. It is what gets restored if
                // the write fails.
                var previous = Clone(s);
                if (newName != null) s.Name = newName;
                if (genreQuotaExempt.HasValue) s.GenreQuotaExempt = genreQuotaExempt.Value;
                if (filter != null) s.Filter = filter;
                // Zero clears the limit. For example, targetMinutes 0 stores null, 45 stores 45,
                // and a null argument leaves the old value alone.
                if (targetMinutes.HasValue) s.TargetMinutes = targetMinutes.Value == 0 ? null : targetMinutes;
                s.UpdatedAt = DateTime.UtcNow;
                // Puts the pre-edit copy back in place of the edited record, so a failed write
                // leaves no change in memory.
                if (!TrySave()) { _byId[id] = previous; return false; }
            }
            // Logged after the lock is released, so logging never holds up other store calls.
            _logger.Info("Station updated: id={Id} name='{Name}'", id, newName);
            return true;
        }

        /// <summary>False for an unknown id or a failed write.</summary>
        public bool Delete(string id)
        {
            if (string.IsNullOrEmpty(id)) return false;
            lock (_lock)
            {
                EnsureFresh();
                if (!_byId.TryGetValue(id, out var station)) return false;
                _byId.Remove(id);
                // Re-inserts the removed record, so the station is still listed after a failed
                // write.
                if (!TrySave()) { _byId[id] = station; return false; }
            }
            _logger.Info("Station deleted: id={Id}", id);
            return true;
        }

        /// <summary>
        /// Rereads the file even when EnsureFresh would see nothing new.
        /// </summary>
        public void Reload() => Load();

        private Station? Add(Station station)
        {
            var now = DateTime.UtcNow;
            // The "N" format gives 32 hex digits with no hyphens. Id and timestamps are set before
            // the lock, since no other caller can see this object yet.
            station.Id = Guid.NewGuid().ToString("N");
            station.CreatedAt = now;
            station.UpdatedAt = now;
            lock (_lock)
            {
                EnsureFresh();
                _byId[station.Id] = station;
                // Removes the new entry again when the write fails. The caller gets null and no
                // id.
                if (!TrySave()) { _byId.Remove(station.Id); return null; }
            }
            _logger.Info("Station created: id={Id} name='{Name}' seeds={Count}",
                station.Id, station.Name, station.SeedUrls.Count);
            // Returns a clone, so the caller cannot change the record now held in the map.
            return Clone(station);
        }

        private void Load()
        {
            lock (_lock)
            {
                // Built apart from _byId and swapped in only in finally, so readers never see a
                // half-filled map.
                var fresh = new Dictionary<string, Station>(StringComparer.OrdinalIgnoreCase);
                // Stamped ahead of the read: if the file is rewritten mid-load, the stale stamp makes
                // the next EnsureFresh reload.
                var loadedWriteUtc = File.GetLastWriteTimeUtc(_filePath);
                try
                {
                    // A missing file, an empty file or a file with no stations list all end with
                    // an empty store. The finally block still stores the stamps.
                    if (!File.Exists(_filePath))
                    {
                        _logger.Debug("No station file at {Path} - empty store", _filePath);
                        return;
                    }
                    var json = _readAllText(_filePath);
                    if (string.IsNullOrWhiteSpace(json))
                    {
                        _logger.Debug("Station file empty - empty store");
                        return;
                    }
                    var file = System.Text.Json.JsonSerializer.Deserialize<StationFile>(json, JsonOptions.Read);
                    if (file?.Stations == null)
                    {
                        _logger.Warn("Station file parsed but 'stations' is missing - empty store");
                        return;
                    }
                    foreach (var s in file.Stations)
                    {
                        // Entries that are null or have an empty id are dropped. When two entries
                        // share an id, ignoring case, the later one wins.
                        if (s != null && !string.IsNullOrEmpty(s.Id))
                        {
                            // Normalised here, so the rest of the class can count and copy
                            // SeedUrls without null checks.
                            if (s.SeedUrls == null) s.SeedUrls = new List<string>();
                            fresh[s.Id] = s;
                        }
                    }
                    // Counts the entries in the file, including any dropped above, not the number
                    // kept.
                    _logger.Info("Loaded {Count} stations from {Path}", file.Stations.Count, _filePath);
                }
                catch (Exception ex)
                {
                    // Throws away any stations read before the failure, so a partly parsed file is
                    // never used.
                    fresh.Clear();
                    // Left stale so the next EnsureFresh retries the read before any write.
                    loadedWriteUtc = DateTime.MinValue;
                    _logger.Error(ex, "Failed to load station file at {Path}; existing file preserved", _filePath);
                    // Records the error beside the data file. The station file itself is not
                    // touched.
                    try { File.WriteAllText(_filePath + ".corrupt", $"{DateTime.Now}: {ex}"); }
                    catch { /* best-effort diagnosis only */ }
                }
                finally
                {
                    _byId = fresh;
                    _loadedWriteUtc = loadedWriteUtc;
                    _loadedRevision = _lock.Revision;
                }
            }
        }

        private void EnsureFresh()
        {
            // Either test alone triggers a reload. After this instance's own save, the revision
            // differs, so the next call rereads the file it just wrote.
            if (File.GetLastWriteTimeUtc(_filePath) != _loadedWriteUtc || _loadedRevision != _lock.Revision)
                Load();
        }

        /// <summary>Atomic write of the whole catalogue; false (logged) when it can't reach disk.</summary>
        private bool TrySave()
        {
            try
            {
                // Serialises clones, so the written data is a snapshot of the map at this moment.
                var snapshot = new StationFile
                {
                    SchemaVersion = CurrentSchemaVersion,
                    Stations = _byId.Values.Select(Clone).ToList(),
                };
                var dir = Path.GetDirectoryName(_filePath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                var json = System.Text.Json.JsonSerializer.Serialize(snapshot, JsonOptions.Default);
                var tmpFile = _filePath + ".tmp";
                // The full JSON goes to a temporary file first, so the real file is never left
                // half written.
                File.WriteAllText(tmpFile, json);
                if (File.Exists(_filePath))
                    File.Replace(tmpFile, _filePath, _filePath + ".bak");
                else
                    File.Move(tmpFile, _filePath);
                // Bumped only after the file is in place. A failed write leaves the revision
                // unchanged.
                _lock.Revision++;
                _logger.Debug("Station file written: {Count} records", snapshot.Stations.Count);
                return true;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to write station file at {Path}", _filePath);
                return false;
            }
        }

        /// <summary>
        /// Deep copy: the SeedUrls and Waypoints lists and the JourneySpec are new objects, so
        /// changes to a copy never reach the stored record. A null SeedUrls or Waypoints becomes an
        /// empty list.
        /// </summary>
        private static Station Clone(Station source)
        {
            if (source == null) return null!;
            return new Station
            {
                Id = source.Id,
                Name = source.Name,
                Flow = source.Flow,
                SeedUrls = source.SeedUrls?.ToList() ?? new List<string>(),
                GenreQuotaExempt = source.GenreQuotaExempt,
                Filter = source.Filter,
                Tightness = source.Tightness,
                CreatedAt = source.CreatedAt,
                UpdatedAt = source.UpdatedAt,
                Freshness = source.Freshness,
                TargetMinutes = source.TargetMinutes,
                Mood = source.Mood,
                Journey = source.Journey == null ? null : new JourneySpec
                {
                    Waypoints = source.Journey.Waypoints?.ToList() ?? new List<string>(),
                    Fresh = source.Journey.Fresh,
                    TargetMinutes = source.Journey.TargetMinutes,
                },
            };
        }

        /// <summary>
        /// Shape of the JSON on disk: a schema version plus the station list. It is used for both
        /// reading and writing.
        /// </summary>
        private class StationFile
        {
            public int SchemaVersion { get; set; } = CurrentSchemaVersion;
            public List<Station> Stations { get; set; } = new();
        }
    }
}
