/*
 * Seeds the charm JSON files embedded in an assembly into a charms folder and loads charm
 * manifests from that folder. Seeding keeps a ".charms-manifest" file of SHA-256 hashes, which
 * lets it tell a default that was never edited, and can be refreshed, from a file the user
 * changed, which it leaves alone. RetrackSeedHash rewrites the same manifest after an edit, so the
 * seed and the edit path share that file. LoadAll and LoadAllUnfiltered both call
 * CharmRegistry.EnsureMigrated, read the registry lists once, then parse and join each "*.json"
 * file inside its own try block, so one bad file never stops the rest. LoadAll then filters,
 * orders and hides charms with CharmBarSettings, while LoadAllUnfiltered reports each failing file
 * through a callback instead.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZalreRio.Core;

namespace ZalreRio.Core
{
    public static class CharmLoader
    {
        private static readonly Logger _logger = HubLogger.GetLogger("Charms");
        /// <summary>
        /// The name has no ".json" ending, so the "*.json" scans in LoadAll and LoadAllUnfiltered
        /// never read it as a charm.
        /// </summary>
        private const string ManifestFileName = ".charms-manifest";

        /// <summary>
        /// Seed bundled default charm JSONs into the target folder after the registration move has run.
        /// Uses a manifest storing expected SHA256; refreshes unchanged/stale unmodified defaults.
        /// </summary>
        public static SeedResult SeedDefaults(
            string charmsFolder,
            Assembly resourceAssembly,
            bool forceOverwrite = false)
        {
            // The result goes back even when seeding fails partway, with the counts gathered up to
            // that point.
            var result = new SeedResult();
            try
            {
                // A failure in EnsureMigrated is only logged here, so seeding still runs; the
                // loaders make the same call unguarded and let it throw.
                try
                {
                    CharmRegistry.EnsureMigrated(charmsFolder);
                }
                catch (Exception e)
                {
                    _logger.Warn("charm: the registration move failed before seeding, the seed goes on: " + e.Message);
                }
                if (!Directory.Exists(charmsFolder))
                    Directory.CreateDirectory(charmsFolder);

                // Maps each seeded file name to the hash of the last bundled content written or
                // found on disk. A missing or unreadable manifest gives an empty map.
                var manifest = LoadManifest(charmsFolder);
                bool manifestChanged = false;
                // The resource name after this prefix becomes the file name, e.g.
                // "ZalreRio.Resources.charms.aria.json" gives "aria.json". The prefix is matched
                // ignoring case and cut by length, so the rest keeps its own case.
                string prefix = "ZalreRio.Resources.charms.";

                foreach (var resourceName in resourceAssembly.GetManifestResourceNames())
                {
                    if (!resourceName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                        continue;

                    string fileName = resourceName.Substring(prefix.Length);
                    string destPath = Path.Combine(charmsFolder, fileName);

                    byte[] bundled;
                    using (var stream = resourceAssembly.GetManifestResourceStream(resourceName))
                    {
                        if (stream == null) continue;
                        using var ms = new MemoryStream();
                        stream.CopyTo(ms);
                        bundled = ms.ToArray();
                    }
                    string bundledHash = ComputeHash(bundled);

                    // A file that is not on disk yet is always written and counted, even if a
                    // manifest entry for it already exists.
                    if (!File.Exists(destPath))
                    {
                        File.WriteAllBytes(destPath, bundled);
                        manifest[fileName] = bundledHash;
                        manifestChanged = true;
                        _logger.Info($"Seeded charm: {fileName}");
                        result.Updated++;
                        continue;
                    }

                    string currentHash = ComputeHash(File.ReadAllBytes(destPath));

                    // The disk content already equals the bundled content. Only the manifest entry
                    // is brought in line, and this is not counted in Updated.
                    if (currentHash == bundledHash)
                    {
                        if (!manifest.TryGetValue(fileName, out var manifestHash) || manifestHash != bundledHash)
                        {
                            manifest[fileName] = bundledHash;
                            manifestChanged = true;
                        }
                        continue;
                    }

                    // Files are changed only as whole files; the registration inside a
                    // charm that a move still needs does not let another version of the
                    // file replace it and lose the part that has not moved yet.
                    if (CharmRegistry.MoveMayHoldTheFile(
                            charmsFolder, Path.GetFileNameWithoutExtension(fileName)))
                    {
                        // The check gets the name without its extension ("aria.json" gives
                        // "aria"). It runs before forceOverwrite, so even a forced seed leaves
                        // such a file alone, and the file counts neither as updated nor as
                        // pending.
                        _logger.Debug("charm: " + fileName +
                            " was not updated, its registration has not been moved out of it yet");
                        continue;
                    }

                    // File differs from bundled: check if it matches the manifest (unmodified old default).
                    if (forceOverwrite)
                    {
                        // A forced seed replaces any differing file, including one the user
                        // edited.
                        File.WriteAllBytes(destPath, bundled);
                        manifest[fileName] = bundledHash;
                        manifestChanged = true;
                        _logger.Info($"Updated charm (force): {fileName}");
                        result.Updated++;
                    }
                    else if (manifest.TryGetValue(fileName, out var expectedHash) && currentHash == expectedHash)
                    {
                        // Unmodified previous default — safe to refresh to the new bundled version.
                        File.WriteAllBytes(destPath, bundled);
                        // The manifest now holds the new bundled hash, so the next release can
                        // refresh this file again as long as nobody edits it.
                        manifest[fileName] = bundledHash;
                        manifestChanged = true;
                        _logger.Info($"Updated charm (stale default): {fileName}");
                        result.Updated++;
                    }
                    else
                    {
                        // Real user modification — don't overwrite.
                        result.PendingUserModified.Add(fileName);
                        // The manifest entry is left unchanged, so this file is reported as
                        // pending on every run until its content matches either the bundled hash
                        // or the recorded one.
                        _logger.Debug($"Skipping user-modified charm: {fileName}");
                    }
                }

                // The manifest is written once, after the loop. If an exception stops the loop
                // first, files already written stay without a saved entry; the next run finds them
                // equal to the bundled bytes and records them then.
                if (manifestChanged)
                    SaveManifest(charmsFolder, manifest);
            }
            catch (Exception ex)
            {
                // Any I/O or manifest-save failure ends the whole seed here instead of reaching
                // the caller.
                _logger.Warn($"Failed to seed charm defaults: {ex.Message}");
            }
            return result;
        }

        /// <summary>
        /// Gives 64 lowercase hex characters. Hashes are compared with ordinal ==, so every stored
        /// value must come from this method.
        /// </summary>
        private static string ComputeHash(byte[] data)
        {
            using var sha256 = SHA256.Create();
            var hash = sha256.ComputeHash(data);
            var sb = new StringBuilder(hash.Length * 2);
            foreach (var b in hash) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        /// <summary>
        /// The deserializer builds a dictionary with ordinal keys, so a file name with different
        /// case does not match its entry. A JSON null, invalid JSON or a read error all give an
        /// empty map, and with an empty map every differing file counts as user-modified unless
        /// forced.
        /// </summary>
        private static Dictionary<string, string> LoadManifest(string charmsFolder)
        {
            var path = Path.Combine(charmsFolder, ManifestFileName);
            try
            {
                if (File.Exists(path))
                {
                    var json = File.ReadAllText(path);
                    return JsonSerializer.Deserialize<Dictionary<string, string>>(json)
                           ?? new Dictionary<string, string>();
                }
            }
            catch (Exception ex)
            {
                _logger.Warn("Failed to read charms manifest, will recreate: {Error}", ex.Message);
            }
            return new Dictionary<string, string>();
        }

        /// <summary>
        /// Writes a ".tmp" file first, then swaps it in: File.Replace keeps the previous manifest
        /// as ".bak", and File.Move is used when there was none. Exceptions reach the caller;
        /// SeedDefaults catches them, RetrackSeedHash does not.
        /// </summary>
        private static void SaveManifest(string charmsFolder, Dictionary<string, string> manifest)
        {
            var path = Path.Combine(charmsFolder, ManifestFileName);
            var options = new JsonSerializerOptions { WriteIndented = true };
            string json = JsonSerializer.Serialize(manifest, options);
            string tempPath = path + ".tmp";
            string backupPath = path + ".bak";

            File.WriteAllText(tempPath, json);
            if (File.Exists(path))
                File.Replace(tempPath, path, backupPath);
            else
                File.Move(tempPath, path);
        }

        /// <summary>
        /// A local edit petition rewrote a file the seed supplied: its hash no longer matches
        /// the bundled default, so the next run could no longer recognize the file as a stale
        /// default to refresh. Recording the new content keeps it recognizable, and the seed
        /// still only supplies charms that are not on disk.
        /// </summary>
        internal static void RetrackSeedHash(string charmsFolder, string fileName, string text)
        {
            // Only files that already have a manifest entry, i.e. ones the seed supplied or
            // matched, are retracked.
            var manifest = LoadManifest(charmsFolder);
            if (!manifest.ContainsKey(fileName))
                return;
            // Hashes the UTF-8 bytes of text, with no BOM. The entry matches a later disk read
            // only when the file's bytes are exactly that encoding.
            manifest[fileName] = ComputeHash(System.Text.Encoding.UTF8.GetBytes(text));
            SaveManifest(charmsFolder, manifest);
        }

        /// <summary>
        /// Null or excluded gives false. No registration gives true unless requireRegistration is
        /// set. Otherwise only the status "active" counts, in any case, so "Active" gives true and
        /// "pending" gives false.
        /// </summary>
        public static bool IsRenderable(CharmManifest? charm, bool requireRegistration = false)
        {
            if (charm == null || charm.Exclusion != null)
                return false;
            if (charm.Registration == null)
                return !requireRegistration;
            return string.Equals(
                charm.Registration.Status,
                "active",
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Keeps the input order. A null sequence gives an empty list.
        /// </summary>
        public static List<CharmManifest> Renderable(
            IEnumerable<CharmManifest>? charms,
            bool requireRegistration = false)
        {
            var result = new List<CharmManifest>();
            if (charms == null)
                return result;
            foreach (var charm in charms)
                if (IsRenderable(charm, requireRegistration))
                    result.Add(charm);
            return result;
        }

        public static List<CharmManifest> LoadAll(string charmsFolder, CharmBarSettings? barSettings)
        {
            // Keyed by id ignoring case. A later file with the same id, in the order
            // Directory.GetFiles returns files, replaces the earlier one.
            var discovered = new Dictionary<string, CharmManifest>(StringComparer.OrdinalIgnoreCase);

            CharmRegistry.EnsureMigrated(charmsFolder);
            if (Directory.Exists(charmsFolder))
            {
                // The lists and their refusal are read once per load and shared by every file in
                // the scan.
                var lists = CharmRegistry.ReadLists(charmsFolder);
                string? refusal = lists.Refusal;

                foreach (var f in Directory.GetFiles(charmsFolder, "*.json"))
                {
                    try
                    {
                        string json = File.ReadAllText(f);
                        // Parse and Join failures below are caught per file and logged, and the
                        // scan moves on to the next file.
                        var m = ParseSalvaging(json, f);
                        if (m == null || string.IsNullOrEmpty(m.Id))
                        {
                            _logger.Warn("Skipping charm file (no id): " + Path.GetFileName(f));
                            continue;
                        }

                        CharmRegistry.Join(charmsFolder, f, json, m, lists);

                        // While the lists are refused, every charm that names a publisher is
                        // skipped; charms without a publisher still load.
                        if (refusal != null && !string.IsNullOrEmpty(m.Publisher))
                        {
                            _logger.Debug(
                                "Charm not loaded, " + refusal + ": " + m.Id);
                            continue;
                        }
                        if (m.Exclusion != null)
                        {
                            SayNotLoaded(m);
                            continue;
                        }
                        // Exclusion has already been ruled out, and requireRegistration is false
                        // here, so a false result means Registration is present with a status
                        // other than "active". That is why the ! below holds.
                        if (!IsRenderable(m))
                        {
                            _logger.Debug(
                                "Charm not rendered — registration is '" +
                                m.Registration!.Status + "', not approved: " + m.Id);
                            continue;
                        }

                        discovered[m.Id] = m;
                        _logger.Debug("Loaded charm: " + m.Id + " (" + m.Label + ")");
                    }
                    catch (CharmFileRefusedException e)
                    {
                        _logger.Warn("charm: " + Path.GetFileName(f) + " not loaded: " + e.Message);
                    }
                    catch (CharmRegistrationUnmovedException e)
                    {
                        _logger.Warn("charm: " + Path.GetFileName(f) + " not loaded yet: " + e.Message);
                    }
                    catch (Exception e)
                    {
                        _logger.Warn("Skipping bad charm file " + Path.GetFileName(f) + ": " + e.Message);
                    }
                }
            }

            // No charms found returns an empty list without the summary log.
            if (discovered.Count == 0)
                return new List<CharmManifest>();

            // Apply charmbar.json for Dashboard / charmbar placement only.
            var settings = barSettings ?? new CharmBarSettings();
            var hidden = new HashSet<string>(settings.Hidden ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
            var visible = new List<CharmManifest>();
            var assigned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // 1) Ordered ids first (order array wins)
            if (settings.Order != null)
            {
                // Each id is placed once, at its first position in Order. A hidden id is still
                // marked as assigned, so the second pass does not add it either. Example: Order
                // ["b","a","b"] with a, b, c found gives b then a.
                foreach (var id in settings.Order)
                {
                    if (discovered.TryGetValue(id, out var m) && assigned.Add(id) && !hidden.Contains(id))
                        visible.Add(m);
                }
            }

            // 2) Any charm not listed in order falls back to end-of-bar rule
            foreach (var kvp in discovered)
            {
                // Charms missing from Order follow in the dictionary's enumeration order, unless
                // they are hidden.
                if (assigned.Add(kvp.Key) && !hidden.Contains(kvp.Key))
                    visible.Add(kvp.Value);
            }

            // A per-surface display override renames one surface only; it never changes
            // another surface, a HUD service tile, or the charm's own machine id.
            if (settings.DisplayOverrides != null)
            {
                // Display is set on the shared manifest object, so every holder of that instance
                // sees the new name.
                foreach (var charm in visible)
                {
                    if (settings.DisplayOverrides.TryGetValue(charm.Id, out var display))
                        charm.Display = display;
                }
            }

            // The hidden count is the number of entries in the settings, which can include ids
            // that were not found.
            _logger.Info($"Loaded {visible.Count} charms ({discovered.Count} total, {hidden.Count} hidden)");
            return visible;
        }

        /// <summary>
        /// Unlike LoadAll, this applies no registration-status check and no bar settings, and keeps
        /// every charm with the same id as a separate entry. Excluded charms are kept only when
        /// includeExcluded is set.
        /// </summary>
        public static List<CharmManifest> LoadAllUnfiltered(
            string charmsFolder,
            Action<string, string>? reportError = null,
            bool includeExcluded = false)
        {
            var loaded = new List<CharmManifest>();
            CharmRegistry.EnsureMigrated(charmsFolder);
            if (!Directory.Exists(charmsFolder))
                return loaded;

            var lists = CharmRegistry.ReadLists(charmsFolder);
            string? refusal = lists.Refusal;

            foreach (var f in Directory.GetFiles(charmsFolder, "*.json"))
            {
                try
                {
                    string json = File.ReadAllText(f);
                    var m = ParseSalvaging(json, f);
                    if (m == null || string.IsNullOrEmpty(m.Id))
                    {
                        ReportManifestError(f,
                            "Add a non-empty \"id\" property to this charm's JSON object.", reportError);
                        continue;
                    }

                    CharmRegistry.Join(charmsFolder, f, json, m, lists);

                    // The message tells a transient refusal (lists.Busy, retried on the next load)
                    // apart from one that lasts until the list is fixed.
                    if (refusal != null && !string.IsNullOrEmpty(m.Publisher))
                    {
                        _logger.Debug(
                            "Charm not loaded, " + refusal + ": " + m.Id);
                        reportError?.Invoke(f,
                            "Not loaded: " + refusal +
                            (lists.Busy
                                ? ". No charm that names a publisher is loaded until it can be read; it is read again on the next load."
                                : ". No charm that names a publisher is loaded until the list is repaired or removed."));
                        continue;
                    }
                    if (m.Exclusion != null && !includeExcluded)
                    {
                        SayNotLoaded(m);
                        continue;
                    }
                    loaded.Add(m);
                }
                catch (CharmFileRefusedException e)
                {
                    ReportManifestError(f, "Not loaded: " + e.Message +
                        ". Repair or remove registrations/" + Path.GetFileName(f) +
                        " and the charm loads again.", reportError);
                }
                catch (CharmRegistrationUnmovedException e)
                {
                    ReportManifestError(f, "Not loaded yet: " + e.Message + ".", reportError);
                }
                catch (Exception e)
                {
                    // A JsonException message gets a hint about backslashes in Windows paths; any
                    // other error gets a hint to check that the file can be read.
                    string error = e.Message;
                    if (e is JsonException)
                    {
                        error +=
                            " Fix the JSON and save the file. In Windows paths, use forward slashes " +
                            "(C:/Apps/MyApp.exe) or double each backslash (C:\\\\Apps\\\\MyApp.exe).";
                    }
                    else
                    {
                        error += " Check that the file can be read, then save it again.";
                    }
                    ReportManifestError(f, error, reportError);
                }
            }
            return loaded;
        }

        /// <summary>
        /// Logs why an excluded charm is not loaded: a warning naming the publisher the first
        /// time a revoked or banned charm is skipped, a detail line otherwise.
        /// </summary>
        private static void SayNotLoaded(CharmManifest manifest)
        {
            // The unreadable-lists exclusion is logged at debug level only, with no publisher
            // lookup.
            if (manifest.Exclusion == "lists-unreadable")
            {
                _logger.Debug(
                    "Charm not loaded, the revoked or ban list could not be read: " + manifest.Id);
                return;
            }
            // The publisher named in the registration takes precedence over the one in the
            // manifest.
            string? publisher = manifest.Registration?.Publisher ?? manifest.Publisher;
            // FirstSkip decides whether this skip earns the one-time warning. Any exclusion other
            // than "banned" is worded as revoked.
            if (CharmRecords.FirstSkip(manifest.Exclusion, publisher, manifest.Id))
            {
                _logger.Warn(
                    "charm: {Id} from {Publisher} is {State} on this hub and is not loaded",
                    manifest.Id,
                    string.IsNullOrEmpty(publisher) ? "(no publisher)" : publisher,
                    manifest.Exclusion == "banned" ? "banned" : "revoked");
            }
            else
            {
                _logger.Debug(
                    "Charm not loaded, it is " + manifest.Exclusion + ": " + manifest.Id);
            }
        }

        // Salvage load: a line that cannot be parsed is ignored and logged, and the rest
        // of the manifest loads; otherwise the strict deserialize is used.
        private static CharmManifest? ParseSalvaging(string json, string file)
        {
            // When salvage succeeds, a warning is logged if it dropped anything, and the partial
            // manifest is returned. Otherwise the strict deserialize runs: its JsonException
            // reaches the caller's catch, and a JSON null gives null, which callers treat as a
            // missing id.
            if (JsonSalvage.TryDeserialize<CharmManifest>(
                    json, JsonOptions.Read, out var m, out int dropped, out var offender, out _))
            {
                if (dropped > 0)
                    _logger.Warn(
                        "Charm manifest {File}: line {Line} ({Key}) could not be parsed and was ignored; " +
                        "the charm loads without it. Fix the JSON on that line. " +
                        "In Windows paths, use forward slashes (C:/Apps/MyApp.exe) or double each backslash (C:\\\\Apps\\\\MyApp.exe).",
                        Path.GetFileName(file), dropped, offender ?? "?");
                return m;
            }
            return JsonSerializer.Deserialize<CharmManifest>(json, JsonOptions.Read);
        }

        /// <summary>
        /// Always logs. The callback, when given, also gets the file path and the same message.
        /// </summary>
        private static void ReportManifestError(string file, string error, Action<string, string>? reportError)
        {
            _logger.Warn("Charm manifest {File} could not load; charm will not appear: {Error}",
                file, error);
            reportError?.Invoke(file, error);
        }
    }
}
