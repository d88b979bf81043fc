using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace ZalreRio.Core.SavedSearch
{
    /// <summary>
    /// Canonical saved-search persistence. Loads <c>zalrerio-search.json</c> from the
    /// per-install data folder at host start and owns in-memory mutation + atomic flush.
    ///
    /// Locking model: a private lock object guards the in-memory dictionary; the
    /// trailing-edge save timer fires 2s after the last mutation;
    /// <see cref="Flush"/> is the synchronous force-flush. Disk format is wrapped with a top-level
    /// <c>schemaVersion</c> so future migrations have a hook.
    /// </summary>
    public class SavedSearchStore : IDisposable
    {
        /// <summary>File format version this build understands. Bump and add a migration on incompatible changes.</summary>
        public const int CurrentSchemaVersion = 1;

        public const string FileName = "zalrerio-search.json";
        private static readonly Logger _logger = HubLogger.GetLogger("SavedSearchStore");

        private readonly string _filePath;
        /// <summary>
        /// Ids match case-insensitively, so ids differing only in case are one entry.
        /// </summary>
        private readonly Dictionary<string, SavedSearch> _byId = new(StringComparer.OrdinalIgnoreCase);
        private readonly object _lock = new();
        /// <summary>
        /// Serializes disk writes from the timer, Flush and Dispose; _lock is held only for the
        /// snapshot, so mutations never wait on IO. Order is always _writeLock then _lock.
        /// </summary>
        private readonly object _writeLock = new();
        /// <summary>
        /// One-shot and created disarmed; only MarkDirty arms it.
        /// </summary>
        private readonly Timer _saveTimer;
        /// <summary>
        /// Read and written only under _lock.
        /// </summary>
        private bool _dirty;

        // Sticky flag: when set, the in-memory store is permanently degraded because
        // the on-disk file is in a state we refuse to overwrite (unparseable, or written
        // by a newer schema). Saves are skipped while this is set so the user's
        // file survives until they fix it and call Reload. Cleared only by the next Load().
        private bool _loadFailed;
        /// <summary>
        /// 0 disables truncation in RecordEvaluation.
        /// </summary>
        private int _maxLastMatchUrls = 5000;

        public SavedSearchStore(string dataFolder)
        {
            if (string.IsNullOrEmpty(dataFolder)) throw new ArgumentNullException(nameof(dataFolder));
            _filePath = Path.Combine(dataFolder, FileName);
            // The timer must exist before Load, which calls Change on it.
            _saveTimer = new Timer(_ => FlushIfDirty(), null, Timeout.Infinite, Timeout.Infinite);
            // A failed load does not throw here; the store starts empty with saves disabled.
            Load();
        }

        public string FilePath => _filePath;

        /// <summary>
        /// Max retained match URLs per saved search. Controls the persisted snapshot
        /// only. Uses volatile read/write to prevent
        /// torn reads across threads without taking the main lock.
        /// </summary>
        public int MaxLastMatchUrls
        {
            get => Volatile.Read(ref _maxLastMatchUrls);
            set => Volatile.Write(ref _maxLastMatchUrls, value < 0 ? 0 : value);
        }

        // ── Public surface ─────────────────────────────────────────────────────

        /// <summary>Snapshot of saved searches under the lock. Safe to iterate.</summary>
        public IReadOnlyList<SavedSearch> List()
        {
            lock (_lock) return _byId.Values.Select(Clone).ToList();
        }

        /// <summary>Returns a copy of the saved search by id, or null if unknown.</summary>
        public SavedSearch Get(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            lock (_lock) return _byId.TryGetValue(id, out var s) ? Clone(s) : null;
        }

        /// <summary>Case-insensitive name lookup, optionally ignoring the saved search with <paramref name="excludeId"/>.</summary>
        public bool NameExists(string name, string excludeId = null)
        {
            if (string.IsNullOrEmpty(name)) return false;
            lock (_lock)
            {
                foreach (var s in _byId.Values)
                {
                    if (excludeId != null && string.Equals(s.Id, excludeId, StringComparison.OrdinalIgnoreCase)) continue;
                    if (string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)) return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Add a new saved search. Stamps id (ULID-ish), createdAt/updatedAt, and any
        /// nullable defaults. Triggers a debounced save.
        /// </summary>
        public SavedSearch Add(SavedSearch incoming)
        {
            if (incoming == null) throw new ArgumentNullException(nameof(incoming));
            var now = DateTime.UtcNow;
            // Working on a clone means the caller's object is never stored; any id or timestamps
            // it carries are overwritten.
            var saved = Clone(incoming);
            saved.Id            = NewId();
            saved.CreatedAt     = now;
            saved.UpdatedAt     = now;
            saved.LastEvaluatedAt = null;
            saved.LastMatchUrls = new();

            lock (_lock)
            {
                // MarkDirty is a no-op after a failed load, so the new record then lives only in
                // memory.
                _byId[saved.Id] = saved;
                MarkDirty();
            }
            _logger.Info("Saved search created: id={Id} name='{Name}' query='{Query}'", saved.Id, saved.Name, saved.Query);
            return Clone(saved);
        }

        /// <summary>
        /// Replace an existing saved search by <see cref="SavedSearch.Id"/>. Preserves
        /// <c>CreatedAt</c>, bumps <c>UpdatedAt</c>, leaves evaluator outputs alone (the
        /// evaluator pass writes those separately). Returns null if the id is unknown.
        /// </summary>
        public SavedSearch Update(SavedSearch incoming)
        {
            if (incoming == null) throw new ArgumentNullException(nameof(incoming));
            if (string.IsNullOrEmpty(incoming.Id)) return null;
            var now = DateTime.UtcNow;
            lock (_lock)
            {
                if (!_byId.TryGetValue(incoming.Id, out var existing)) return null;
                var saved = Clone(incoming);
                saved.CreatedAt       = existing.CreatedAt;
                saved.UpdatedAt       = now;
                // Evaluator outputs come from the stored record; whatever incoming carries for
                // them is ignored.
                saved.LastEvaluatedAt = existing.LastEvaluatedAt;
                saved.LastMatchUrls   = existing.LastMatchUrls ?? new();
                _byId[saved.Id] = saved;
                MarkDirty();
                _logger.Info("Saved search updated: id={Id} name='{Name}'", saved.Id, saved.Name);
                return Clone(saved);
            }
        }

        /// <summary>Remove a saved search by id. Returns true if it existed.</summary>
        public bool Remove(string id)
        {
            if (string.IsNullOrEmpty(id)) return false;
            lock (_lock)
            {
                if (!_byId.Remove(id)) return false;
                MarkDirty();
            }
            _logger.Info("Saved search deleted: id={Id}", id);
            return true;
        }

        /// <summary>
        /// Records an evaluation outcome — caller is the search/scheduler subsystem.
        /// Stamps <c>LastEvaluatedAt</c>, replaces <c>LastMatchUrls</c>, returns the previous
        /// match list so the caller can compute added/removed deltas. No-op if id is unknown.
        /// </summary>
        public IReadOnlyList<string> RecordEvaluation(string id, IReadOnlyList<string> matchedUrls)
        {
            if (string.IsNullOrEmpty(id)) return Array.Empty<string>();
            var now = DateTime.UtcNow;
            // Read once outside the lock so one call uses a single cap value.
            int cap = MaxLastMatchUrls;
            lock (_lock)
            {
                if (!_byId.TryGetValue(id, out var s)) return Array.Empty<string>();
                // Copied before replacement so the caller gets the full previous list, not the
                // truncated one.
                var prev = s.LastMatchUrls != null ? new List<string>(s.LastMatchUrls) : new();
                // Truncate only the snapshot stored on the search record; callers receive the full previous list. Operational cap = MaxLastMatchUrls (default 5000).
                var snapshot = matchedUrls != null ? new List<string>(matchedUrls) : new List<string>();
                // Keeps the tail: 6,000 URLs with cap 5,000 keeps items 1,000 to 5,999.
                if (cap > 0 && snapshot.Count > cap)
                    snapshot = snapshot.GetRange(snapshot.Count - cap, cap);
                s.LastEvaluatedAt = now;
                s.LastMatchUrls   = snapshot;
                // UpdatedAt also moves on every evaluation, not just user edits.
                s.UpdatedAt       = now;
                MarkDirty();
                return prev;
            }
        }

        public void Reload()
        {
            // Load clears the dictionary, the dirty flag and the timer, so changes not yet flushed
            // are dropped.
            Load();
        }

        /// <summary>Synchronous flush. Cancels any pending timer callback and writes the file (atomically) if dirty.</summary>
        public void Flush()
        {
            // Disarming stops a pending timer save; a callback already running is serialized by
            // _writeLock.
            _saveTimer.Change(Timeout.Infinite, Timeout.Infinite);
            FlushIfDirty();
        }

        public void Dispose()
        {
            using (var waiter = new ManualResetEvent(false))
            {
                // Dispose(WaitHandle) signals once running callbacks finish; wait up to 5 seconds,
                // then do the final flush below.
                if (_saveTimer.Dispose(waiter)) waiter.WaitOne(TimeSpan.FromSeconds(5));
            }
            FlushIfDirty();
        }

        // ── Load ───────────────────────────────────────────────────────────────

        private void Load()
        {
            lock (_lock)
            {
                _byId.Clear();
                _dirty = false;
                // Clearing here is the only way saves are re-enabled after a failed load.
                _loadFailed = false;
                _saveTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }

            if (!File.Exists(_filePath))
            {
                _logger.Debug("No saved-search file at {Path} — empty store", _filePath);
                return;
            }

            try
            {
                var json = File.ReadAllText(_filePath);
                // A blank file loads as an empty store without the failed flag, so the next save
                // overwrites it.
                if (string.IsNullOrWhiteSpace(json))
                {
                    _logger.Debug("Saved-search file empty — empty store");
                    return;
                }

                // System.Text.Json rejects raw `\` followed by an unrecognized escape (e.g. `\a`, `\x`, `\q`).
                // Pre-escape any lone backslash inside a JSON string so the entire file doesn't bounce on a single bad char.
                var fixedJson = FixUnescapedBackslashes(json);
                var file = JsonSerializer.Deserialize<SavedSearchFile>(fixedJson, JsonOptions.Read);
                if (file?.Searches == null)
                {
                    // The failed flag stays clear on this path, so the next save replaces the
                    // file.
                    _logger.Warn("Saved-search file parsed but 'searches' is missing — empty store");
                    return;
                }

                // Forward-compat: if a newer build wrote this file with a higher schemaVersion,
                // the field layout may have changed under us. Do NOT attempt to read it. Refuse
                // the load and set the sticky failed-flag so subsequent MarkDirty calls do not
                // clobber the user's file, which an older build cannot safely re-serialize.
                if (file.SchemaVersion > CurrentSchemaVersion)
                {
                    var msg = $"Saved-search file schemaVersion={file.SchemaVersion} is newer than supported {CurrentSchemaVersion} — refusing to clobber, returning empty in-memory store";
                    _logger.Error(msg);
                    // If writing this marker throws, the catch below still sets the failed flag.
                    File.WriteAllText(_filePath + ".load-error", $"{DateTime.Now}: {msg}");
                    lock (_lock) _loadFailed = true;
                    return;
                }

                lock (_lock)
                {
                    foreach (var s in file.Searches)
                    {
                        // Entries without an id are skipped and so vanish on the next save; a
                        // repeated id keeps the last one.
                        if (s is null || string.IsNullOrEmpty(s.Id)) continue;
                        // Defensive default-fill so callers never see nulls.
                        s.Delivery    ??= new SavedSearchDelivery();
                        s.Schedule    ??= new SavedSearchSchedule();
                        s.MbPlaylist  ??= new SavedSearchMbPlaylist();
                        s.LastMatchUrls ??= new();
                        _byId[s.Id] = s;
                    }
                }
                // The count includes entries skipped above.
                _logger.Info("Loaded {Count} saved searches from {Path}", file.Searches.Count, _filePath);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to load saved-search file at {Path}; existing file preserved", _filePath);
                // Diagnostic marker beats silent corruption-overwrite. Set the sticky failed-flag
                // shared with the schemaVersion-mismatch branch so saves are skipped until the user
                // fixes the broken file and calls Reload.
                try { File.WriteAllText(_filePath + ".load-error", $"{DateTime.Now}: {ex}"); } catch { /* best-effort */ }
                lock (_lock) _loadFailed = true;
            }
        }

        // ── Save ───────────────────────────────────────────────────────────────

        private void MarkDirty()
        {
            if (_loadFailed)
            {
                _logger.Warn("Skipping MarkDirty — last load failed; existing file preserved");
                return;
            }
            _dirty = true;
            // Each mutation pushes the save back: changes at 0 s and 1.5 s produce one write at
            // 3.5 s.
            _saveTimer.Change(2000, Timeout.Infinite);
        }

        private void FlushIfDirty()
        {
            lock (_writeLock)
            {
                SavedSearchFile snapshot;
                lock (_lock)
                {
                    if (!_dirty) return;
                    // Belt-and-suspenders: load failures set _loadFailed under the same lock,
                    // so a failed load always no-ops the write.
                    if (_loadFailed)
                    {
                        _logger.Warn("Skipping flush — last load failed; existing file preserved");
                        return;
                    }
                    // Cleared before the write and set again below if it fails.
                    _dirty = false;
                    snapshot = new SavedSearchFile
                    {
                        SchemaVersion = CurrentSchemaVersion,
                        Searches      = _byId.Values.Select(Clone).ToList(),
                    };
                }
                // If the disk write failed (file locked, disk full, permission lost, etc.) we MUST
                // restore _dirty so a later MarkDirty / FlushIfDirty retries the snapshot — otherwise
                // a transient I/O blip silently drops the pending changes.
                if (!WriteFile(snapshot))
                {
                    lock (_lock) _dirty = true;
                }
            }
        }

        private bool WriteFile(SavedSearchFile snapshot)
        {
            try
            {
                var dir = Path.GetDirectoryName(_filePath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                var json = JsonSerializer.Serialize(snapshot, JsonOptions.Default);
                var tempPath = _filePath + ".tmp";
                var backupPath = _filePath + ".bak";
                // Full content goes to .tmp first so an interrupted write leaves the live file
                // intact.
                File.WriteAllText(tempPath, json);
                if (File.Exists(_filePath))
                    File.Replace(tempPath, _filePath, backupPath);
                else
                    File.Move(tempPath, _filePath);
                _logger.Debug("Saved-search file written: {Count} records", snapshot.Searches.Count);
                return true;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to write saved-search file at {Path}", _filePath);
                return false;
            }
        }

        // ── Helpers ────────────────────────────────────────────────────────────

        /// <summary>
        /// ULID-like 26-char Crockford-base32 identifier with an <c>ss_</c> prefix. The random
        /// part comes from System.Security.Cryptography.RandomNumberGenerator, so these IDs are
        /// unguessable and do not need a Guid wrapper.
        /// </summary>
        public static string NewId()
        {
            // 48-bit timestamp (ms) + 80 bits randomness = 128 bits total → 26 base32 chars.
            const string CrockfordAlphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
            long ms = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var rnd = new byte[10];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(rnd);
            var bytes = new byte[16];
            // Big-endian timestamp bytes, and the alphabet is in ascending ordinal order, so ids
            // from a later millisecond sort after earlier ones as strings.
            bytes[0] = (byte)((ms >> 40) & 0xff);
            bytes[1] = (byte)((ms >> 32) & 0xff);
            bytes[2] = (byte)((ms >> 24) & 0xff);
            bytes[3] = (byte)((ms >> 16) & 0xff);
            bytes[4] = (byte)((ms >>  8) & 0xff);
            bytes[5] = (byte)( ms        & 0xff);
            Buffer.BlockCopy(rnd, 0, bytes, 6, 10);

            var sb = new StringBuilder(26);
            // 128 bits = 3 + 25 × 5: the first char takes byte 0's top 3 bits, the loop emits the
            // other 25.
            sb.Append(CrockfordAlphabet[(bytes[0] >> 5) & 0x07]);
            int acc = bytes[0] & 0x1f;
            int bits = 5;
            // acc is never masked; overflow only drops high bits already emitted, and (acc >>
            // bits) & 0x1f reads only low bits. bits ends at 0.
            for (int i = 1; i < 16; i++)
            {
                acc = (acc << 8) | bytes[i];
                bits += 8;
                while (bits >= 5)
                {
                    bits -= 5;
                    sb.Append(CrockfordAlphabet[(acc >> bits) & 0x1f]);
                }
            }
            // 26 chars plus the prefix gives 29.
            return "ss_" + sb.ToString();
        }

        /// <summary>
        /// Every SavedSearch field must be copied here: List, Get, Add, Update and the save
        /// snapshot all go through Clone, so a missing field is lost.
        /// </summary>
        private static SavedSearch Clone(SavedSearch source)
        {
            if (source is null) return null;
            return new SavedSearch
            {
                Id              = source.Id,
                Name            = source.Name,
                Query           = source.Query,
                CreatedAt       = source.CreatedAt,
                UpdatedAt       = source.UpdatedAt,
                LastEvaluatedAt = source.LastEvaluatedAt,
                LastMatchUrls   = source.LastMatchUrls != null ? new List<string>(source.LastMatchUrls) : new(),
                Delivery        = source.Delivery == null
                    ? new SavedSearchDelivery()
                    : new SavedSearchDelivery
                    {
                        WsSubscribe         = source.Delivery.WsSubscribe,
                        ThrottleMaxPerHour  = source.Delivery.ThrottleMaxPerHour,
                        Muted               = source.Delivery.Muted,
                    },
                Schedule        = source.Schedule == null
                    ? new SavedSearchSchedule()
                    : new SavedSearchSchedule
                    {
                        IntervalMinutes        = source.Schedule.IntervalMinutes,
                        EvaluateOnLibraryChange= source.Schedule.EvaluateOnLibraryChange,
                    },
                MbPlaylist      = source.MbPlaylist == null
                    ? new SavedSearchMbPlaylist()
                    : new SavedSearchMbPlaylist
                    {
                        Enabled  = source.MbPlaylist.Enabled,
                        Path     = source.MbPlaylist.Path,
                        SyncMode = source.MbPlaylist.SyncMode,
                    },
            };
        }

        private class SavedSearchFile
        {
            /// <summary>
            /// A file without schemaVersion keeps this initializer and is read as version 1.
            /// </summary>
            public int SchemaVersion { get; set; } = CurrentSchemaVersion;
            public List<SavedSearch> Searches { get; set; } = new();
        }

        /// <summary>
        /// System.Text.Json enforces RFC 8259 escape sequences and rejects raw `\` followed by
        /// any character outside the legal escape set (`\"`, `\\`, `\/`, `\n`, `\r`, `\t`, `\b`, `\f`, `\uXXXX`).
        /// A stray `\` would otherwise kill the whole file load. Walk the chars inside string literals; pre-escape
        /// any unrecognized `\x` as `\\x` so the literal characters survive the round-trip intact. A control
        /// escape (`\n`, `\r`, `\t`, `\b`, `\f`) directly followed by a letter, digit, `_` or `-` is treated as a
        /// literal backslash too. Outside of strings, this is a no-op.
        /// </summary>
        private static string FixUnescapedBackslashes(string json)
        {
            var sb = new StringBuilder(json.Length + 64);
            // Only string contents are rewritten; everything outside them passes through
            // unchanged.
            bool inString = false;
            for (int i = 0; i < json.Length; i++)
            {
                char c = json[i];
                if (!inString)
                {
                    if (c == '"') inString = true;
                    sb.Append(c);
                    continue;
                }

                // A backslash as the very last char falls through and is copied as is.
                if (c == '\\' && i + 1 < json.Length)
                {
                    char next = json[i + 1];
                    // The pair is copied and next skipped, so the second backslash of \\ is never
                    // read as a new escape.
                    bool legal = next == '"' || next == '\\' || next == '/';
                    if (legal)
                    {
                        sb.Append(c);
                        sb.Append(next);
                        i++;
                        continue;
                    }

                    bool control =
                        next == 'n' || next == 'r' || next == 't' || next == 'b' || next == 'f';
                    if (control)
                    {
                        char after = i + 2 < json.Length ? json[i + 2] : '\0';
                        // E.g. C:\new: \n followed by e is doubled to \\ and the n is copied next
                        // iteration, keeping a literal backslash; \n before a space stays a
                        // newline.
                        if (char.IsLetterOrDigit(after) || after == '_' || after == '-')
                        {
                            sb.Append('\\');
                            sb.Append('\\');
                            continue;
                        }
                        sb.Append(c);
                        sb.Append(next);
                        i++;
                        continue;
                    }

                    // A well-formed \uXXXX escape is legal; keep it as is.
                    bool surrogate = next == 'u' && i + 5 < json.Length &&
                        IsHexDigit(json[i + 2]) && IsHexDigit(json[i + 3]) && IsHexDigit(json[i + 4]) && IsHexDigit(json[i + 5]);
                    if (surrogate)
                    {
                        // Only the backslash is appended; the u and four hex digits are copied on
                        // the following iterations.
                        sb.Append(c);
                        continue;
                    }

                    sb.Append('\\');
                    sb.Append('\\');
                    continue;
                }

                // Escaped quotes were consumed above, so a quote reaching here always closes the
                // string.
                if (c == '"')
                {
                    inString = false;
                    sb.Append(c);
                    continue;
                }

                sb.Append(c);
            }
            return sb.ToString();
        }

        private static bool IsHexDigit(char c) =>
            (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
    }
}
