/*
 * Keeps named tuning presets in a JSON file in the data folder, with an in-memory,
 * case-insensitive map as the working copy. Every public read or write takes the file gate and
 * first calls EnsureFresh, which reloads when the file's write time or the gate's revision differs
 * from what the last Load recorded. Writes change the map, serialize the whole map through a temp
 * file swapped over the real one, and restore the map entry if that write fails, so memory and
 * disk stay matched. Records handed to callers are clones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalreRio.Core
{
    public class TuningStore
    {
        public const int CurrentSchemaVersion = 1;
        public const string FileName = "zalrerio-tunings.json";
        private static readonly Logger _logger = HubLogger.GetLogger("TuningStore");
        private readonly string _filePath;
        private readonly StoreFileGate _lock;
        private readonly Func<string, string> _readAllText;
        /// <summary>
        /// Write time and gate revision recorded by the last Load; EnsureFresh compares both
        /// against current values to detect writes made since.
        /// </summary>
        private DateTime _loadedWriteUtc;
        private long _loadedRevision;
        /// <summary>
        /// Keyed by trimmed name, ignoring case, so 'Night' and ' night ' share one entry; Load
        /// swaps in a whole new dictionary rather than editing this one.
        /// </summary>
        private Dictionary<string, SavedTuning> _byName = new Dictionary<string, SavedTuning>(StringComparer.OrdinalIgnoreCase);

        public TuningStore(string dataFolder) : this(dataFolder, File.ReadAllText)
        {
        }

        /// <summary>
        /// The file path comes from the gate so both refer to the same file, the read function is a
        /// parameter so file reading can be replaced, and the store loads once here.
        /// </summary>
        internal TuningStore(string dataFolder, Func<string, string> readAllText)
        {
            if (string.IsNullOrEmpty(dataFolder))
                throw new ArgumentNullException("dataFolder");
            _lock = StoreFileGate.ForPath(Path.Combine(dataFolder, FileName));
            _filePath = _lock.FilePath;
            _readAllText = readAllText ?? throw new ArgumentNullException("readAllText");
            Load();
        }

        public string FilePath
        {
            get { return _filePath; }
        }

        public IReadOnlyList<SavedTuning> List()
        {
            lock (_lock)
            {
                EnsureFresh();
                return _byName.Values.Select(Clone).OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase).ToList();
            }
        }

        public SavedTuning Get(string name)
        {
            string key = Normalize(name);
            if (key == null) return null;
            lock (_lock)
            {
                EnsureFresh();
                return _byName.TryGetValue(key, out var tuning) ? Clone(tuning) : null;
            }
        }

        public bool Exists(string name)
        {
            string key = Normalize(name);
            if (key == null) return false;
            lock (_lock)
            {
                EnsureFresh();
                return _byName.ContainsKey(key);
            }
        }

        public SavedTuning Save(string name, AutoQSettings live)
        {
            var key = Normalize(name);
            if (key == null) return null;
            var now = DateTime.UtcNow;
            SavedTuning saved;
            lock (_lock)
            {
                EnsureFresh();
                _byName.TryGetValue(key, out var existing);
                saved = new SavedTuning
                {
                    Name = key,
                    Values = AutoQTuningFields.Capture(live),
                    CreatedAt = existing?.CreatedAt ?? now,
                    UpdatedAt = now
                };
                var previous = existing;
                // The new record goes into the map before writing because Save serializes the
                // whole map; an existing record keeps its CreatedAt. On a failed write the
                // previous record is put back, or the new key removed, and null is returned.
                _byName[key] = saved;
                if (!Save())
                {
                    if (previous != null) _byName[key] = previous; else _byName.Remove(key);
                    _logger.Warn("Tuning save abandoned (write failed): name='{Name}'", key);
                    return null;
                }
            }
            _logger.Info("Tuning saved: name='{Name}'", key);
            return Clone(saved);
        }

        public bool ApplyTo(string name, AutoQSettings live)
        {
            if (live == null) return false;
            var key = Normalize(name);
            if (key == null) return false;
            AutoQSettings values;
            lock (_lock)
            {
                EnsureFresh();
                if (!_byName.TryGetValue(key, out var tuning)) return false;
                // Values are captured while the gate is held; copying them into live happens after
                // it is released.
                values = AutoQTuningFields.Capture(tuning.Values);
            }
            AutoQTuningFields.Copy(values, live);
            _logger.Info("Tuning applied: name='{Name}'", key);
            return true;
        }

        public bool Delete(string name)
        {
            var key = Normalize(name);
            if (key == null) return false;
            lock (_lock)
            {
                EnsureFresh();
                // Same pattern as Save: remove, write, and reinsert the removed record if the
                // write fails.
                if (!_byName.TryGetValue(key, out var removed)) return false;
                _byName.Remove(key);
                if (!Save())
                {
                    _byName[key] = removed;
                    _logger.Warn("Tuning delete abandoned (write failed): name='{Name}'", key);
                    return false;
                }
            }
            _logger.Info("Tuning deleted: name='{Name}'", key);
            return true;
        }

        public void Reload() { Load(); }

        private void Load()
        {
            lock (_lock)
            {
                var byName = new Dictionary<string, SavedTuning>(StringComparer.OrdinalIgnoreCase);
                // Write time is read before the file, so a change made during reading leaves an
                // older stamp and the next EnsureFresh reloads.
                var writeUtc = File.GetLastWriteTimeUtc(_filePath);
                try
                {
                    if (!File.Exists(_filePath))
                    {
                        _logger.Debug("No tunings file at {Path} - empty store", _filePath);
                        // Early returns still pass through finally, so a missing or blank file
                        // yields an empty map with the current stamps recorded, and EnsureFresh
                        // does not reload on every call.
                        return;
                    }
                    var json = _readAllText(_filePath);
                    if (string.IsNullOrWhiteSpace(json))
                    {
                        _logger.Debug("Tunings file empty - empty store");
                        return;
                    }
                    var file = JsonSerializer.Deserialize<TuningFile>(json, JsonOptions.Read);
                    if (file?.Tunings == null)
                    {
                        _logger.Warn("Tunings file parsed but 'tunings' is missing - empty store");
                        return;
                    }
                    foreach (var tuning in file.Tunings)
                    {
                        // Records with a null or blank name are skipped; duplicates after trimming
                        // and case-folding keep the last one, so the logged count can exceed the
                        // entries kept.
                        var key = Normalize(tuning?.Name);
                        if (key == null) continue;
                        tuning.Name = key;
                        tuning.Values = AutoQTuningFields.Capture(tuning.Values);
                        byName[key] = tuning;
                    }
                    _logger.Info("Loaded {Count} tunings from {Path}", file.Tunings.Count, _filePath);
                }
                catch (Exception ex)
                {
                    byName.Clear();
                    _logger.Error(ex, "Failed to load tunings file at {Path}; existing file preserved", _filePath);
                    try { File.WriteAllText(_filePath + ".corrupt", $"{DateTime.Now}: {ex}"); } catch { }
                }
                finally
                {
                    // Runs on success, failure and early return alike, so the map and both
                    // freshness stamps are replaced together.
                    _byName = byName;
                    _loadedWriteUtc = writeUtc;
                    _loadedRevision = _lock.Revision;
                }
            }
        }

        private void EnsureFresh()
        {
            // A successful WriteFile bumps the revision, so the first call after this store's own
            // write also reloads from disk.
            if (File.GetLastWriteTimeUtc(_filePath) != _loadedWriteUtc || _loadedRevision != _lock.Revision)
                Load();
        }

        private bool Save()
        {
            var file = new TuningFile
            {
                SchemaVersion = CurrentSchemaVersion,
                Tunings = _byName.Values.Select(Clone).ToList()
            };
            return WriteFile(file);
        }

        private bool WriteFile(TuningFile snapshot)
        {
            try
            {
                var dir = Path.GetDirectoryName(_filePath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                var json = JsonSerializer.Serialize(snapshot, JsonOptions.Default);
                // Writes to a .tmp file first, then File.Replace swaps it over the real file and
                // keeps the old one as .bak; when no file exists yet, the temp file is moved into
                // place instead.
                var tmp = _filePath + ".tmp";
                var backupPath = _filePath + ".bak";
                File.WriteAllText(tmp, json);
                if (File.Exists(_filePath))
                    File.Replace(tmp, _filePath, backupPath);
                else
                    File.Move(tmp, _filePath);
                // Revision moves only after the new file is in place, so a failed write leaves
                // freshness checks unchanged.
                _lock.Revision++;
                _logger.Debug("Tunings file written: {Count} records", snapshot.Tunings.Count);
                return true;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to write tunings file at {Path}", _filePath);
                return false;
            }
        }

        /// <summary>
        /// Returns null for null, empty or whitespace names, which every public method treats as
        /// not found or refused; otherwise trims, so ' Night ' becomes 'Night'.
        /// </summary>
        private static string Normalize(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            return name.Trim();
        }

        /// <summary>
        /// Builds a new record with Values passed through Capture, so callers don't hold the map's
        /// own record objects.
        /// </summary>
        private static SavedTuning Clone(SavedTuning source)
        {
            if (source == null) return null;
            return new SavedTuning
            {
                Name = source.Name,
                Values = AutoQTuningFields.Capture(source.Values),
                CreatedAt = source.CreatedAt,
                UpdatedAt = source.UpdatedAt
            };
        }

        /// <summary>
        /// Shape of the JSON file: a schema version and the list of records.
        /// </summary>
        private class TuningFile
        {
            public int SchemaVersion { get; set; } = CurrentSchemaVersion;
            public List<SavedTuning> Tunings { get; set; } = new List<SavedTuning>();
        }
    }
}
