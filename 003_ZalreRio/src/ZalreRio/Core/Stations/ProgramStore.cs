/*
 * Keeps a catalogue of Program records in memory, keyed case-insensitively by id, and mirrors the
 * whole catalogue to one JSON file in the data folder. Every public read or write locks the gate
 * object from StoreFileGate.ForPath and first calls EnsureFresh. EnsureFresh rebuilds the
 * dictionary from disk when the file's last-write time or the gate's Revision differs from what
 * the last Load recorded. A mutation edits the dictionary, then Save serializes clones of all
 * records and WriteFile swaps them in through a temporary file. If that throws, the edit is undone
 * in memory and an IOException propagates. Callers receive only clones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZalreRio.Core;

namespace ZalreRio.Core.Stations
{
    /// <summary>
    /// The persisted program catalogue. Programs are keyed by
    /// <see cref="Program.Id"/> (GUIDs) and written to a single
    /// JSON file (<c>autoq-programs.json</c>, schema-versioned).
    /// </summary>
    public class ProgramStore
    {
        public const int CurrentSchemaVersion = 1;
        public const string FileName = "autoq-programs.json";

        private readonly string _filePath;
        /// <summary>
        /// The gate serves as the monitor for every public method and owns the Revision counter
        /// that WriteFile increments. The file path is taken from the gate, not from the combined
        /// path directly.
        /// </summary>
        private readonly StoreFileGate _lock;
        private readonly Func<string, string> _readAllText;
        /// <summary>
        /// These hold the file's last-write time and the gate Revision as of the Load that built
        /// _byId. EnsureFresh reloads when either one differs from the live value.
        /// </summary>
        private DateTime _loadedWriteUtc;
        private long _loadedRevision;
        private Dictionary<string, Program> _byId = new(StringComparer.OrdinalIgnoreCase);

        private static readonly Logger _logger = HubLogger.GetLogger("ProgramStore");

        public ProgramStore(string dataFolder) : this(dataFolder, File.ReadAllText) { }

        /// <summary>
        /// Load runs in the constructor and catches read and parse errors itself, so a corrupt file
        /// yields an empty store rather than a failed construction. The readAllText delegate is the
        /// only way Load reads file content.
        /// </summary>
        internal ProgramStore(string dataFolder, Func<string, string> readAllText)
        {
            if (string.IsNullOrEmpty(dataFolder))
                throw new ArgumentNullException(nameof(dataFolder));
            _lock = StoreFileGate.ForPath(Path.Combine(dataFolder, FileName));
            _filePath = _lock.FilePath;
            _readAllText = readAllText ?? throw new ArgumentNullException(nameof(readAllText));
            Load();
        }

        public string FilePath => _filePath;

        /// <summary>Snapshot of all programs, sorted by name (case-insensitive).</summary>
        public IReadOnlyList<Program> List()
        {
            // EnsureFresh runs inside the lock, so the freshness check, any reload and the
            // snapshot all see the same state.
            lock (_lock)
            {
                EnsureFresh();
                return _byId.Values
                    .Select(Clone)
                    .OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
        }

        public Program? Get(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            lock (_lock)
            {
                EnsureFresh();
                return _byId.TryGetValue(id, out var p) ? Clone(p) : null;
            }
        }

        public Program Create(string name, List<ProgramEntry> entries)
        {
            // One timestamp feeds both CreatedAt and UpdatedAt, so a new program starts with them
            // equal. The N format gives a 32-digit hex id without hyphens. Entries are
            // deep-copied, so later edits to the caller's list don't reach the store.
            var now = DateTime.UtcNow;
            var program = new Program
            {
                Id = Guid.NewGuid().ToString("N"),
                Name = name ?? string.Empty,
                Entries = CloneEntries(entries),
                CreatedAt = now,
                UpdatedAt = now,
            };
            lock (_lock)
            {
                // Refreshing before inserting matters because Save writes the entire dictionary.
                // Inserting into a stale copy would write the file back without changes made on
                // disk since the last load.
                EnsureFresh();
                _byId[program.Id] = program;
                // If writing fails, the new id is removed again so memory matches the unchanged
                // file, and the IOException from WriteFile is rethrown.
                try { Save(); }
                catch { _byId.Remove(program.Id); throw; }
            }
            _logger.Info("Program created: id={Id} name='{Name}' entries={Count}",
                program.Id, program.Name, program.Entries.Count);
            return Clone(program);
        }

        /// <summary>
        /// A null newName or null entries leaves that field as it is, while an empty list replaces
        /// the entries with none. UpdatedAt is bumped and the file rewritten even when both are
        /// null.
        /// </summary>
        public bool Update(string id, string? newName, List<ProgramEntry>? entries)
        {
            if (string.IsNullOrEmpty(id)) return false;
            lock (_lock)
            {
                EnsureFresh();
                if (!_byId.TryGetValue(id, out var p)) return false;
                // The stored object is edited in place, so a clone is kept first; after a failed
                // save, that clone replaces the edited object.
                var previous = Clone(p);
                if (newName != null) p.Name = newName;
                if (entries != null) p.Entries = CloneEntries(entries);
                p.UpdatedAt = DateTime.UtcNow;
                try { Save(); }
                catch { _byId[id] = previous; throw; }
            }
            _logger.Info("Program updated: id={Id} name='{Name}'", id, newName);
            return true;
        }

        public bool Delete(string id)
        {
            if (string.IsNullOrEmpty(id)) return false;
            lock (_lock)
            {
                EnsureFresh();
                if (!_byId.TryGetValue(id, out var program)) return false;
                _byId.Remove(id);
                try { Save(); }
                catch { _byId[id] = program; throw; }
            }
            _logger.Info("Program deleted: id={Id}", id);
            return true;
        }

        public void Reload() => Load();

        private void Load()
        {
            lock (_lock)
            {
                var fresh = new Dictionary<string, Program>(StringComparer.OrdinalIgnoreCase);
                // Stamped ahead of the read: if the file is rewritten mid-load, the stale stamp makes
                // the next EnsureFresh reload.
                var loadedWriteUtc = File.GetLastWriteTimeUtc(_filePath);
                try
                {
                    // Early returns still pass through finally, which installs the empty
                    // dictionary and the stamps. With no file, the stamp read above stays the same
                    // until the file is created.
                    if (!File.Exists(_filePath))
                    {
                        _logger.Debug("No program file at {Path} - empty store", _filePath);
                        return;
                    }
                    var json = _readAllText(_filePath);
                    if (string.IsNullOrWhiteSpace(json))
                    {
                        _logger.Debug("Program file empty - empty store");
                        return;
                    }
                    var file = System.Text.Json.JsonSerializer.Deserialize<ProgramFile>(json, JsonOptions.Read);
                    if (file?.Programs == null)
                    {
                        _logger.Warn("Program file parsed but 'programs' is missing - empty store");
                        return;
                    }
                    foreach (var p in file.Programs)
                    {
                        // Null records and records without an id are skipped, and ids differing
                        // only in letter case collapse, with the later one winning. For example,
                        // three records, one with an empty id, leave two in the store, while the
                        // log line below still reports three.
                        if (p != null && !string.IsNullOrEmpty(p.Id))
                        {
                            if (p.Entries == null) p.Entries = new List<ProgramEntry>();
                            fresh[p.Id] = p;
                        }
                    }
                    _logger.Info("Loaded {Count} programs from {Path}", file.Programs.Count, _filePath);
                }
                catch (Exception ex)
                {
                    fresh.Clear();
                    // Left stale so the next EnsureFresh retries the read before any write.
                    loadedWriteUtc = DateTime.MinValue;
                    _logger.Error(ex, "Failed to load program file at {Path}; existing file preserved", _filePath);
                    // Writes the local time and exception text to a sibling .corrupt file,
                    // overwriting any earlier one. The failing file itself is left as it is, and a
                    // failure to write this note is ignored.
                    try { File.WriteAllText(_filePath + ".corrupt", $"{DateTime.Now}: {ex}"); }
                    catch { /* best-effort diagnosis only */ }
                }
                finally
                {
                    // This runs on every path, including early returns and failure, so the
                    // dictionary and both freshness stamps always change together.
                    _byId = fresh;
                    _loadedWriteUtc = loadedWriteUtc;
                    _loadedRevision = _lock.Revision;
                }
            }
        }

        private void EnsureFresh()
        {
            // WriteFile increments the gate's Revision without updating _loadedRevision, so the
            // first EnsureFresh after any save rereads the file just written. After a failed load,
            // the MinValue stamp never matches, so the read is retried.
            if (File.GetLastWriteTimeUtc(_filePath) != _loadedWriteUtc || _loadedRevision != _lock.Revision)
                Load();
        }

        private void Save()
        {
            var file = new ProgramFile
            {
                SchemaVersion = CurrentSchemaVersion,
                Programs = _byId.Values.Select(Clone).ToList(),
            };
            WriteFile(file);
        }

        /// <summary>
        /// The JSON goes to a .tmp file first. File.Replace then swaps it in and keeps the old live
        /// file as .bak, while File.Move handles the first write because Replace needs an existing
        /// destination. Revision increments only after success, and any failure is rethrown as an
        /// IOException wrapping the cause.
        /// </summary>
        private void WriteFile(ProgramFile snapshot)
        {
            try
            {
                var dir = Path.GetDirectoryName(_filePath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                var json = System.Text.Json.JsonSerializer.Serialize(snapshot, JsonOptions.Default);
                // Atomic: a failure mid-write can't leave a truncated live file.
                var tmpFile = _filePath + ".tmp";
                var backupPath = _filePath + ".bak";
                File.WriteAllText(tmpFile, json);
                if (File.Exists(_filePath))
                    File.Replace(tmpFile, _filePath, backupPath);
                else
                    File.Move(tmpFile, _filePath);
                _lock.Revision++;
                _logger.Debug("Program file written: {Count} records", snapshot.Programs.Count);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to write program file at {Path}", _filePath);
                throw new IOException("The program could not be saved. Its stored state is unchanged.", ex);
            }
        }

        /// <summary>
        /// A null sequence yields an empty list, and a null StationId becomes an empty string; the
        /// result shares no objects with the input.
        /// </summary>
        private static List<ProgramEntry> CloneEntries(IEnumerable<ProgramEntry>? entries)
        {
            return entries?.Select(e => new ProgramEntry
            {
                StationId = e.StationId ?? string.Empty,
                DwellTracks = e.DwellTracks,
                DwellMinutes = e.DwellMinutes,
                EaseBoundary = e.EaseBoundary,
            }).ToList() ?? new List<ProgramEntry>();
        }

        private static Program Clone(Program source)
        {
            if (source == null) return null!;
            return new Program
            {
                Id = source.Id,
                Name = source.Name,
                Entries = CloneEntries(source.Entries),
                CreatedAt = source.CreatedAt,
                UpdatedAt = source.UpdatedAt,
                Loop = source.Loop,
            };
        }

        private class ProgramFile
        {
            public int SchemaVersion { get; set; } = CurrentSchemaVersion;
            public List<Program> Programs { get; set; } = new();
        }
    }
}
