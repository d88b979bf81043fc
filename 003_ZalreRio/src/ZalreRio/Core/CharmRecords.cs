using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalreRio.Core
{
    /// <summary>
    /// Charm registrations kept beside the charms (docs/design/charm_registry.md).
    /// Every verdict about a charm is a file in a folder the hub owns, so moving
    /// the charm file cannot move what has been approved and deleting it cannot
    /// erase what has been revoked.
    /// </summary>
    public static class CharmRecords
    {
        /// <summary>The sub-folder of the charms folder that holds the records.</summary>
        public const string FolderName = "registrations";
        /// <summary>The installation-wide revoked list inside that folder.</summary>
        public const string RevokedListName = "revoked.json";
        /// <summary>The installation-wide ban list inside that folder.</summary>
        public const string BannedListName = "banned.json";
        /// <summary>The marker the one-time move of registrations records.</summary>
        public const string MigrationMarkerName = ".migrated";

        private const int ListSchemaVersion = 1;
        private const int MaxIdLength = 128;

        public static string FolderFor(string charmsFolder) => Path.Combine(charmsFolder, FolderName);

        public static string RecordPath(string charmsFolder, string id)
        {
            RequireStorable(id);
            return Path.Combine(FolderFor(charmsFolder), id + ".json");
        }

        /// <summary>Throws for an id that cannot name a record file. The id is a
        /// path segment; anything that could name a different file, or more than
        /// one, is refused rather than cleaned.</summary>
        private static void RequireStorable(string id)
        {
            if (!IsStorableId(id))
                throw new ArgumentException("\"" + id + "\" cannot name a charm record file", nameof(id));
        }

        public static string ListPath(string charmsFolder, string listName) =>
            Path.Combine(FolderFor(charmsFolder), listName);

        /// <summary>A charm id can name a record file: it is not empty, short
        /// enough for the file system, has no path or name separator, and is not
        /// one of the list names this build uses.</summary>
        public static bool IsStorableId(string id)
        {
            if (string.IsNullOrWhiteSpace(id) || id.Length > MaxIdLength) return false;
            if (id.Contains("..")) return false;
            if (id.IndexOfAny(new[] { '/', '\\', ':' }) >= 0) return false;
            if (id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return false;
            var file = id + ".json";
            return !string.Equals(file, RevokedListName, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(file, BannedListName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>sha256 hex of the manifest text, prefixed so a bare digest can
        /// never stand in for it. A leading byte-order mark is not character
        /// content and is not counted.</summary>
        public static string HashOf(string manifestText)
        {
            var text = (manifestText ?? "").TrimStart('\uFEFF');
            using (var sha = SHA256.Create())
            {
                var digest = sha.ComputeHash(Encoding.UTF8.GetBytes(text));
                var sb = new StringBuilder("sha256:", 7 + digest.Length * 2);
                foreach (var b in digest) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        public static string Serialize(CharmRecord record) =>
            JsonSerializer.Serialize(record, JsonOptions.Default);

        public static CharmRecord Parse(string json)
        {
            if (IsNewerThan(json, ListSchemaVersion))
                throw new CharmFileRefusedException("a charm record was written by a newer build (schemaVersion above " + ListSchemaVersion + "); it is not read and not rewritten");
            var record = JsonSerializer.Deserialize<CharmRecord>(json, JsonOptions.Read);
            if (record == null || string.IsNullOrEmpty(record.Id) || record.Registration == null) return null;
            return record;
        }

        /// <summary>Reads a record and says what the file is, so the caller can
        /// leave a damaged record where it is instead of writing over it.</summary>
        public static CharmRecordRead TryParse(string json, out CharmRecord record)
        {
            record = null;
            if (string.IsNullOrWhiteSpace(json)) return CharmRecordRead.Absent;
            try { record = Parse(json); }
            catch (JsonException) { return CharmRecordRead.Unreadable; }
            catch (CharmFileRefusedException) { return CharmRecordRead.Newer; }
            if (record == null) return CharmRecordRead.Unreadable;
            return CharmRecordRead.Record;
        }

        /// <summary>True when the file declares a schemaVersion above what this
        /// build knows, or one it cannot read as a whole number. Tested on its own
        /// because a newer version is allowed to rename or restructure what follows
        /// it: reading the rest and discarding it would treat a charm as
        /// unregistered, then write a fresh registration over a file this build
        /// cannot read.</summary>
        private static bool IsNewerThan(string json, int known)
        {
            if (string.IsNullOrWhiteSpace(json)) return false;
            try
            {
                using (var doc = JsonDocument.Parse(json, new JsonDocumentOptions
                {
                    AllowTrailingCommas = true,
                    CommentHandling = JsonCommentHandling.Skip
                }))
                {
                    if (doc.RootElement.ValueKind != JsonValueKind.Object) return false;
                    foreach (var p in doc.RootElement.EnumerateObject())
                        if (string.Equals(p.Name, "schemaVersion", StringComparison.OrdinalIgnoreCase)
                            && p.Value.ValueKind == JsonValueKind.Number)
                            return !p.Value.TryGetInt64(out var version) || version > known;
                }
            }
            catch (JsonException) { }
            return false;
        }

        /// <summary>Reads a file and says what it is.</summary>
        public static CharmRecordRead TryRead(string charmsFolder, string id, out CharmRecord record)
        {
            record = null;
            if (!IsStorableId(id)) return CharmRecordRead.Unreadable;
            var path = RecordPath(charmsFolder, id);
            string text;
            try
            {
                if (!File.Exists(path)) return CharmRecordRead.Absent;
                text = File.ReadAllText(path);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return CharmRecordRead.Busy;
            }
            var read = TryParse(text, out record);
            // A file that is there but empty is not a record.
            if (read == CharmRecordRead.Absent) return CharmRecordRead.Unreadable;
            if (read == CharmRecordRead.Record && !string.Equals(record.Id, id, StringComparison.OrdinalIgnoreCase))
            {
                record = null;
                return CharmRecordRead.Unreadable;
            }
            return read;
        }

        public static CharmListRead TryParseList(string json, out CharmListFile list)
        {
            list = new CharmListFile { SchemaVersion = ListSchemaVersion, Entries = new List<CharmListEntry>() };
            if (string.IsNullOrWhiteSpace(json)) return CharmListRead.Absent;
            if (IsNewerThan(json, ListSchemaVersion)) return CharmListRead.Newer;
            CharmListFile parsed;
            try { parsed = JsonSerializer.Deserialize<CharmListFile>(json, JsonOptions.Read); }
            catch (JsonException) { return CharmListRead.Unreadable; }
            if (parsed == null) return CharmListRead.Unreadable;
            parsed.Entries = (parsed.Entries ?? new List<CharmListEntry>()).Where(e => e != null && !string.IsNullOrEmpty(e.Id)).ToList();
            list = parsed;
            return CharmListRead.List;
        }

        public static CharmListFile ParseList(string json)
        {
            CharmListFile list;
            var read = TryParseList(json, out list);
            if (read == CharmListRead.Unreadable)
                throw new CharmFileRefusedException("a revoked or ban list could not be read; it is not used as empty and not overwritten");
            if (read == CharmListRead.Newer)
                throw new CharmFileRefusedException("a revoked or ban list was written by a newer build; it is not read and not rewritten");
            return list;
        }

        /// <summary>
        /// Writes a list file, refusing when the file on disk is one that cannot
        /// be carried: damaged, empty, or a newer build's. Overwriting either would
        /// lose entries this build never saw, and an absent file is a list that is
        /// empty, not a file to guess at. Returns whether it was rewritten.
        /// </summary>
        internal static bool WriteList(string charmsFolder, string listName, CharmListFile list)
        {
            var path = ListPath(charmsFolder, listName);
            RefuseOverwrite(path, text =>
            {
                CharmListFile ignored;
                var read = TryParseList(text, out ignored);
                switch (read)
                {
                    case CharmListRead.Unreadable:
                    case CharmListRead.Newer:
                        return true;
                }
                // A file that is there but empty is not a list either.
                return read == CharmListRead.Absent;
            });
            return WriteIfChanged(path, SerializeList(list));
        }

        /// <summary>
        /// Writes a record, refusing when the file on disk is one that cannot be
        /// carried: damaged, or a newer build's, for a different id, or held too
        /// briefly open for it to be read at all. Returning false for any of those
        /// would be walked around by deleting the file; a moment open waits for the
        /// next write instead of losing a registration.
        /// </summary>
        internal static bool WriteRecord(string charmsFolder, CharmRecord record)
        {
            RequireStorable(record.Id);
            CharmRecord existing;
            var read = TryRead(charmsFolder, record.Id, out existing);
            var path = RecordPath(charmsFolder, record.Id);
            if (read == CharmRecordRead.Busy)
                throw new CharmFileBusyException("rewriting " + path + " waits: the record on disk could not be read just now", null);
            if (read == CharmRecordRead.Unreadable || read == CharmRecordRead.Newer)
            {
                _logger.Warn("charm: rewriting {Path} refused, the file on disk is {State} and is left as it is",
                    path, read == CharmRecordRead.Newer ? "a newer build's record" : "not a readable record");
                throw new CharmFileRefusedException("rewriting " + path + " refused: the record on disk is " + (read == CharmRecordRead.Newer ? "a newer build's" : "not readable"));
            }
            return WriteIfChanged(path, Serialize(record));
        }

        /// <summary>
        /// Creates a record only when none exists, by moving the finished file into
        /// place: Move refuses while a record is there, and a record already there
        /// is the authority. Returns false when one already exists, which is not an
        /// error. Two activations writing at the same moment cannot both succeed,
        /// and what one wrote is whole where an in-place write can be seen half
        /// done.
        /// </summary>
        internal static bool CreateRecord(string charmsFolder, CharmRecord record)
        {
            RequireStorable(record.Id);
            var path = RecordPath(charmsFolder, record.Id);
            Directory.CreateDirectory(FolderFor(charmsFolder));
            var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            bool created = false;
            try
            {
                File.WriteAllText(tmp, Serialize(record));
                try { File.Move(tmp, path); created = true; }
                catch (IOException) when (File.Exists(path)) { }
                return created;
            }
            finally
            {
                // Not the success path: once the finished file has been moved
                // there is nothing here to remove.
                try { if (!created && File.Exists(tmp)) File.Delete(tmp); } catch (Exception) { }
            }
        }

        /// <summary>Throws when the file at the path exists and cannot be carried.
        /// The writer serializes what it holds, so letting it overwrite a damaged
        /// file would lose its content.</summary>
        private static void RefuseOverwrite(string path, Func<string, bool> refused)
        {
            string text;
            try
            {
                if (!File.Exists(path)) return;
                text = File.ReadAllText(path);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                throw new CharmFileBusyException("rewriting " + path + " waits: it could not be read just now: " + ex.Message, ex);
            }
            if (refused(text))
            {
                _logger.Warn("charm: rewriting {Path} refused, the file on disk is damaged or a newer build's and is left as it is", path);
                throw new CharmFileRefusedException("rewriting " + path + " refused: the file on disk is damaged or a newer build's");
            }
        }

        public static string SerializeList(CharmListFile list)
        {
            list.SchemaVersion = ListSchemaVersion;
            list.Entries = list.Entries ?? new List<CharmListEntry>();
            return JsonSerializer.Serialize(list, JsonOptions.Default);
        }

        /// <summary>An entry matches a publisher (case-sensitive, exact) and a
        /// charm id (case-insensitive); the hash is compared by the caller, since
        /// it decides what is visible rather than whether a row exists. A null
        /// publisher matches nothing: an unpublished charm is on no list.</summary>
        public static bool Matches(CharmListEntry entry, string publisher, string id) =>
            entry != null
            && string.Equals(entry.Publisher ?? "", publisher ?? "", StringComparison.Ordinal)
            && publisher != null
            && string.Equals(entry.Id, id, StringComparison.OrdinalIgnoreCase);

        /// <summary>Writes the file only when it differs and only after it has
        /// been closed: an editor holding the file open gets the change on the
        /// next save, never a half-finished one.</summary>
        internal static bool WriteIfChanged(string path, string text)
        {
            try
            {
                if (File.Exists(path) && string.Equals(File.ReadAllText(path), text, StringComparison.Ordinal))
                    return false;
            }
            catch (Exception) { }
            var folder = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(tmp, text);
                if (File.Exists(path))
                    File.Replace(tmp, path, path + ".bak");
                else
                    File.Move(tmp, path);
                return true;
            }
            finally
            {
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch (Exception) { }
            }
        }

        /// <summary>First time for this charm in this kind of notice, so the
        /// user is told once rather than every launch or every scan.</summary>
        internal static bool FirstSkip(string state, string publisher, string id) =>
            _spoken.TryAdd(state + "|" + publisher + "|" + (id ?? "").ToLowerInvariant(), 0);

        private static readonly Logger _logger = HubLogger.GetLogger("CharmRegistry");

        private static readonly ConcurrentDictionary<string, byte> _spoken =
            new ConcurrentDictionary<string, byte>(StringComparer.Ordinal);
    }
}
