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
    /// Moves a charm's registration out of its file and into a record beside it, once, at upgrade
    /// (docs/design/charm_registry.md, "Where a registration is kept").
    ///
    /// A charm saved before the change carries its approval and the hash the approval was given
    /// inside its own <c>registration</c> block. Left there, a charm folder would still be the thing
    /// that decides what runs, and the record folder would be a second copy that could disagree with it.
    ///
    /// A registration that cannot be read, or belongs to another charm, is not moved; the file is
    /// left with the whole of its old content, as it is.
    /// </summary>
    internal static class CharmRecordMigration
    {
        private static readonly Logger _logger = HubLogger.GetLogger("CharmRegistry");

        /// <summary>Names this move in the marker, so a later migration can supersede it and the
        /// log says which one ran.</summary>
        internal const string Id = "2026-10-07-registrations-out-of-charm-files";

        /// <summary>Tests replace the folder listing through this.</summary>
        internal static Func<string, string[]> ListFilesHook;

        /// <summary>Tests run code through this before one file is moved.</summary>
        internal static Action<string> MoveOneHook;

        internal static int Run(string charmsFolder) => Run(charmsFolder, null);

        /// <summary>How many times each charm's approval could not be stamped.</summary>
        private static readonly Dictionary<string, int> _unstampableFound =
            new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>How many times the notice about an approval that could not be stamped has
        /// been logged for each charm.</summary>
        private static readonly Dictionary<string, int> _unstampableSaid =
            new Dictionary<string, int>(StringComparer.Ordinal);

        private static string SaidKey(string charmsFolder, string id)
        {
            string full;
            try { full = Path.GetFullPath(charmsFolder); } catch (Exception) { full = charmsFolder ?? ""; }
            return full.TrimEnd('\\', '/').ToLowerInvariant() + "|" + (id ?? "").ToLowerInvariant();
        }

        /// <summary>Counts an approval that could not be stamped; true the first time for this
        /// charm.</summary>
        private static bool FirstUnstampable(string charmsFolder, string id)
        {
            var key = SaidKey(charmsFolder, id);
            lock (_unstampableSaid)
            {
                int seen;
                _unstampableFound.TryGetValue(key, out seen);
                _unstampableFound[key] = seen + 1;
                return seen == 0;
            }
        }

        private static void SayUnstampable(string charmsFolder, string id, string hubId, string fileName)
        {
            var key = SaidKey(charmsFolder, id);
            lock (_unstampableSaid)
            {
                int said;
                _unstampableSaid.TryGetValue(key, out said);
                _unstampableSaid[key] = said + 1;
            }
            _logger.Warn("charm: the approval of {Id} could not be stamped (no approval stamp key could be had for hub {HubId}), so its registration stays in {File} until a retry can stamp it",
                id, string.IsNullOrEmpty(hubId) ? "(none named)" : hubId, fileName);
        }

        private enum Outcome { Untouched, Moved, Quarantined, Unfinished }

        /// <summary>How many times the approval of the charm could not be stamped.</summary>
        internal static int UnstampableAttempts(string charmsFolder, string id)
        {
            lock (_unstampableSaid)
            {
                int n;
                return _unstampableFound.TryGetValue(SaidKey(charmsFolder, id), out n) ? n : 0;
            }
        }

        /// <summary>How many times the notice about it has been logged.</summary>
        internal static int UnstampableWarnings(string charmsFolder, string id)
        {
            lock (_unstampableSaid)
            {
                int n;
                return _unstampableSaid.TryGetValue(SaidKey(charmsFolder, id), out n) ? n : 0;
            }
        }

        /// <summary>
        /// Moves every charm that still carries its registration out of the file, once.
        ///
        /// Returns how many were moved. A file that could not be moved this time is left as it was
        /// and added to <paramref name="unfinished"/>, and the marker is not written, so a later
        /// run finds what is left and moves it then.
        /// </summary>
        internal static int Run(string charmsFolder, ICollection<string> unfinished)
            => Run(charmsFolder, unfinished, out _);

        /// <summary>As <see cref="Run(string, ICollection{string})"/>, and says whether the folder could
        /// be listed. A listing that failed is not "no charms".</summary>
        internal static int Run(string charmsFolder, ICollection<string> unfinished, out bool listed)
            => Run(charmsFolder, unfinished, out listed, null);

        /// <summary>
        /// Runs the move, or, when <paramref name="only"/> is given, only for the charms whose ids
        /// it names.
        /// </summary>
        internal static int Run(string charmsFolder, ICollection<string> unfinished, out bool listed, ICollection<string> only)
        {
            listed = true;
            if (string.IsNullOrEmpty(charmsFolder) || !Directory.Exists(charmsFolder)) return 0;

            var marker = Path.Combine(CharmRecords.FolderFor(charmsFolder), CharmRecords.MigrationMarkerName);
            if (File.Exists(marker)) return 0;

            string[] files;
            try
            {
                var hook = ListFilesHook;
                files = hook != null
                    ? hook(charmsFolder)
                    : Directory.GetFiles(charmsFolder, "*.json");
            }
            catch (Exception ex)
            {
                // The marker is not written, so the move runs again at a launch that can see the
                // folder.
                listed = false;
                _logger.Warn("charm: listing the charms folder for the registration move failed, registrations are not read until it can be listed: {Error}", ex.Message);
                return 0;
            }

            if (only != null)
            {
                var wanted = new HashSet<string>(only, StringComparer.OrdinalIgnoreCase);
                files = files
                    .Where(f => wanted.Contains(Path.GetFileNameWithoutExtension(f)))
                    .ToArray();
            }

            int moved = 0;
            bool complete = true;
            foreach (var file in files)
            {
                Outcome outcome;
                try { outcome = MoveOne(charmsFolder, file); }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    outcome = Outcome.Unfinished;
                    _logger.Warn("charm: moving the registration out of {File} failed, it stays in the file until the move is tried again: {Error}",
                        Path.GetFileName(file), ex.Message);
                }
                catch (Exception ex)
                {
                    outcome = Outcome.Quarantined;
                    string copy = null;
                    try { copy = Quarantine(file, true); }
                    catch (Exception) { outcome = Outcome.Unfinished; }
                    _logger.Warn("charm: moving the registration out of {File} failed unexpectedly, the file is left as it is{Copy}: {Error}",
                        Path.GetFileName(file), copy != null ? " and copied to " + Path.GetFileName(copy) : "", ex.Message);
                }

                if (outcome == Outcome.Moved) moved++;
                if (outcome == Outcome.Unfinished)
                {
                    complete = false;
                    if (unfinished != null)
                        unfinished.Add(Path.GetFileNameWithoutExtension(file));
                }
            }

            if (!complete || only != null) return moved;

            try
            {
                Directory.CreateDirectory(CharmRecords.FolderFor(charmsFolder));
                File.WriteAllText(marker, Id);
            }
            catch (Exception ex)
            {
                // The moves have happened; only the note that they have is missing, so the move
                // runs again at the next start and finds nothing left to move.
                _logger.Warn("charm: writing the registration move's marker failed, the move runs again at the next start: {Error}", ex.Message);
                return moved;
            }

            _logger.Info("charm: registrations kept beside the charms now; moved {Count} out of charm files (migration {Id})", moved, Id);
            return moved;
        }

        /// <summary>
        /// Moves one file's registration out, or copies the file aside and leaves it as it was when
        /// it cannot.
        ///
        /// The record is written only when none exists for the id: a record already there is the
        /// authority, so a stale block left in the file is never applied over it. The file is
        /// rewritten without its block only after the record is in place.
        /// </summary>
        private static Outcome MoveOne(string charmsFolder, string file)
        {
            var seam = MoveOneHook;
            if (seam != null) seam(file);

            JsonDocument document;
            try
            {
                document = JsonDocument.Parse(File.ReadAllText(file), new JsonDocumentOptions
                {
                    AllowTrailingCommas = true,
                    CommentHandling = JsonCommentHandling.Skip
                });
            }
            catch (JsonException ex)
            {
                var copy = Quarantine(file, true);
                _logger.Warn("charm: {File} could not be read as JSON, so any registration in it was not moved; the file was copied to {Copy} and left as it is: {Error}",
                    Path.GetFileName(file), Path.GetFileName(copy), ex.Message);
                return Outcome.Quarantined;
            }

            using (document)
            {
                var root = document.RootElement;
                if (root.ValueKind != JsonValueKind.Object) return Outcome.Untouched;

                // Property names are matched regardless of case.
                JsonElement registration = default;
                bool has = false;
                string id = null;
                string publisher = null;
                foreach (var property in root.EnumerateObject())
                {
                    if (string.Equals(property.Name, "registration", StringComparison.OrdinalIgnoreCase)
                        && property.Value.ValueKind == JsonValueKind.Object)
                    {
                        registration = property.Value;
                        has = true;
                    }
                    else if (string.Equals(property.Name, "id", StringComparison.OrdinalIgnoreCase)
                        && property.Value.ValueKind == JsonValueKind.String)
                    {
                        id = property.Value.GetString();
                    }
                    else if (string.Equals(property.Name, "publisher", StringComparison.OrdinalIgnoreCase)
                        && property.Value.ValueKind == JsonValueKind.String)
                    {
                        publisher = property.Value.GetString();
                    }
                }

                if (!has) return Outcome.Untouched;

                var fileName = Path.GetFileName(file);
                if (!CharmRecords.IsStorableId(id) || !string.Equals(fileName, id + ".json", StringComparison.OrdinalIgnoreCase))
                {
                    _logger.Warn("charm: {File} carries a registration block for an id it is not named for; it is left as is and not read as a registration", fileName);
                    return Outcome.Untouched;
                }

                var definition = CanonicalDefinition(root) ?? WithoutRegistration(root);
                var hash = CharmRecords.HashOf(definition);

                // A record already there is the authority: a stale block left in the file is never
                // applied over it, and is removed below so nothing else reads it.
                var registration_ = ReadExistingRecord(charmsFolder, id);
                if (registration_ == null)
                {
                    // An unreadable block is not moved: the file is copied aside and left as it is.
                    try
                    {
                        registration_ = JsonSerializer.Deserialize<CharmRegistration>(registration.GetRawText(), JsonOptions.Read)
                            ?? new CharmRegistration();
                    }
                    catch (JsonException ex)
                    {
                        var copy = Quarantine(file, true);
                        _logger.Warn("charm: the registration block in {File} for {Id} could not be read, so it was not moved; the file was copied to {Copy} and its block is no longer read as a registration: {Error}",
                            fileName, id, Path.GetFileName(copy), ex.Message);
                        return Outcome.Quarantined;
                    }

                    // The record is tied to the definition as the file holds it now.
                    registration_.Shipped = null;
                    registration_.Stamp = null;
                    registration_.ManifestHash = hash;
                    registration_.Publisher = !string.IsNullOrWhiteSpace(publisher)
                        ? publisher
                        : (!string.IsNullOrWhiteSpace(registration_.Publisher) ? registration_.Publisher : "");

                    // An approval that names no hub is moved without a stamp; one whose stamp
                    // cannot be minted is left in its file until a retry can stamp it.
                    if (string.Equals(registration_.Status, "active", StringComparison.OrdinalIgnoreCase)
                        && string.IsNullOrEmpty(registration_.HubId))
                    {
                        _logger.Warn("charm: the approval of {Id} names no hub, so no stamp can be minted for it; it is moved without one", id);
                    }
                    else if (string.Equals(registration_.Status, "active", StringComparison.OrdinalIgnoreCase))
                    {
                        registration_.Stamp = CharmStamp.Mint(id, registration_.HubId, hash);
                        if (registration_.Stamp == null)
                        {
                            // Left unfinished so a later run tries again.
                            if (FirstUnstampable(charmsFolder, id)) SayUnstampable(charmsFolder, id, registration_.HubId, fileName);
                            return Outcome.Unfinished;
                        }
                    }

                    registration_ = CreateOrReadRecord(charmsFolder, id, registration_);
                    if (registration_ == null) return Outcome.Unfinished;
                }

                // A revocation is carried into the revoked list as well as the record
                // (docs/design/charm_registry.md, revoked beats everything).
                if (string.Equals(registration_.Status, "revoked", StringComparison.OrdinalIgnoreCase))
                    AddRevoked(charmsFolder, registration_.Publisher ?? publisher, id, registration_.ManifestHash ?? hash);

                CharmLoader.RetrackSeedHash(charmsFolder, fileName, definition);
                CharmRecords.WriteIfChanged(file, definition);
                return Outcome.Moved;
            }
        }

        private static CharmRegistration ReadExistingRecord(string charmsFolder, string id)
        {
            var path = CharmRecords.RecordPath(charmsFolder, id);
            if (!File.Exists(path)) return null;

            CharmRecord record;
            var read = CharmRecords.TryParse(File.ReadAllText(path), out record);
            if (read == CharmRecordRead.Record && string.Equals(record.Id, id, StringComparison.OrdinalIgnoreCase))
                return record.Registration;

            // A record this build cannot carry is moved aside, and the block in the charm file is
            // moved in its place.
            var why = read == CharmRecordRead.Newer ? "was written by a newer build" : read == CharmRecordRead.Record ? "holds the record of another id" : "could not be read";
            var kept = Quarantine(path, false);
            _logger.Warn("charm: the registration record of {Id} {Why}, so it was moved to {Moved} and the block in its charm file is moved in its place",
                id, why, Path.GetFileName(kept));
            return null;
        }

        private static CharmRegistration CreateOrReadRecord(string charmsFolder, string id, CharmRegistration registration)
        {
            for (int attempt = 0; attempt < 2; attempt++)
            {
                if (CharmRecords.CreateRecord(charmsFolder, new CharmRecord { SchemaVersion = 1, Id = id, Registration = registration }))
                    return registration;

                // Another hub got there first, or the record was already in place: what it holds is
                // the authority.
                var other = ReadExistingRecord(charmsFolder, id);
                if (other != null) return other;
            }

            _logger.Warn("charm: the registration record of {Id} could not be created, its block stays in its charm file until the next retry", id);
            return null;
        }

        private static void AddRevoked(string charmsFolder, string publisher, string id, string hash)
        {
            var path = CharmRecords.ListPath(charmsFolder, "revoked.json");
            var list = ReadRevokedForMove(path, id);
            if (list.Entries.Any(e => CharmRecords.Matches(e, publisher, id) && e.ManifestHash == hash)) return;

            list.Entries.Add(new CharmListEntry
            {
                Publisher = publisher,
                Id = id,
                ManifestHash = hash,
                AtUtc = DateTime.UtcNow.ToString("o"),
                Reason = "revoked before this build kept a revoked list"
            });

            try { CharmRecords.WriteList(charmsFolder, "revoked.json", list); }
            catch (CharmFileRefusedException)
            {
                // The list changed on disk since it was read: it is moved aside and written again.
                var kept = Quarantine(path, false);
                _logger.Warn("charm: the revoked list became unreadable while {Id} was moved, so it was moved to {Moved} and written again", id, Path.GetFileName(kept));
                CharmRecords.WriteList(charmsFolder, "revoked.json", list);
            }
        }

        private static CharmListFile ReadRevokedForMove(string path, string id)
        {
            CharmListFile existing;
            var read = CharmRecords.TryParseList(File.Exists(path) ? File.ReadAllText(path) : null, out existing);
            if (read == CharmListRead.Unreadable || read == CharmListRead.Newer)
            {
                var kept = Quarantine(path, false);
                _logger.Warn("charm: the revoked list {Why}, so it was moved to {Moved}; the revoked line of {Id} starts a new one",
                    read == CharmListRead.Newer ? "was written by a newer build" : "could not be read", Path.GetFileName(kept), id);
                CharmRecords.TryParseList(null, out existing);
            }
            return existing;
        }

        /// <summary>Keeps the content this move could not carry next to its file, under a name that
        /// says which file it was and that it is kept rather than read. With <paramref name="copy"/>
        /// the original stays where it is and a copy is made; otherwise the file itself is moved
        /// aside. A copy already holding exactly this content is used again rather than a second
        /// one kept beside it.</summary>
        private static string Quarantine(string path, bool copy)
        {
            if (copy)
            {
                var bytes = File.ReadAllBytes(path);
                var folder = Path.GetDirectoryName(path);
                foreach (var candidate in Directory.GetFiles(string.IsNullOrEmpty(folder) ? "." : folder, Path.GetFileName(path) + ".*.bad"))
                {
                    try
                    {
                        if (new FileInfo(candidate).Length == bytes.Length && File.ReadAllBytes(candidate).SequenceEqual(bytes))
                            return candidate;
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }
                }
            }

            var stamp = path + "." + DateTime.UtcNow.ToString("yyyyMMddHHmmss");
            var kept = stamp + ".bad";
            for (int n = 2; File.Exists(kept); n++) kept = stamp + "-" + n + ".bad";
            if (copy) File.Copy(path, kept);
            else File.Move(path, kept);
            return kept;
        }

        /// <summary>
        /// The charm's definition as it is registered, built from the manifest the file reads as.
        /// Null when the file cannot be read as a manifest, or when it holds a key the registered
        /// definition does not carry; the caller then hashes the file without its block.
        /// </summary>
        private static string CanonicalDefinition(JsonElement root)
        {
            CharmManifest manifest;
            try { manifest = JsonSerializer.Deserialize<CharmManifest>(root.GetRawText(), JsonOptions.Read); }
            catch (Exception ex) when (ex is JsonException || ex is NotSupportedException) { return null; }
            if (manifest == null) return null;
            var canon = CharmRegistry.DefinitionTextAsRegistered(manifest);

            // Every key in the file, other than the registration and the grants, has to be one the
            // registered definition carries; otherwise the rewrite would drop it.
            using (var kept = JsonDocument.Parse(canon))
            {
                var kinds = new HashSet<string>(
                    kept.RootElement.EnumerateObject().Select(m => m.Name),
                    StringComparer.OrdinalIgnoreCase);
                foreach (var property in root.EnumerateObject())
                {
                    if (string.Equals(property.Name, "registration", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(property.Name, "grants", StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (property.Value.ValueKind != JsonValueKind.Null && !kinds.Contains(property.Name)) return null;
                }
            }

            return canon;
        }

        /// <summary>The file as it is, without its registration block, every other property kept
        /// in the order the file had it.</summary>
        private static string WithoutRegistration(JsonElement root)
        {
            using (var stream = new MemoryStream())
            {
                using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
                {
                    writer.WriteStartObject();
                    foreach (var property in root.EnumerateObject())
                        if (!string.Equals(property.Name, "registration", StringComparison.OrdinalIgnoreCase))
                            property.WriteTo(writer);
                    writer.WriteEndObject();
                }
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }
    }
}
