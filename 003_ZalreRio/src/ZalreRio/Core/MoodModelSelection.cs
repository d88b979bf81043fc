using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ZalreRio.Core
{
    // Which mood model AutoQ classifies with. The value settings.autoq.model stores: one of our built-ins, mood-model.json
    // (the user's choice, live while it's new), or an older or newer mood-model-<sha8>.json recognised by its
    // name, so no choice ever needs rewriting when a new model ships.
    internal static class MoodModelSelection
    {
        private static readonly Logger _logger = HubLogger.GetLogger("MoodModel");

        public const string Model180 = "Model 180";
        public const string Model296 = "Model 296";
        public const string Default = Model296;            // what the hub ships

        public const string OverrideFileName = "mood-model.json";
        public const string SeenFileName = "mood-model.seen";  // holds the identity of the last seen mood-model.json
        private const string FilePrefix = "mood-model-";
        private const string FileSuffix = ".json";

        // The hub's data folder. Null falls back to the built-ins only.
        public static string DataFolder { get; set; }

        // Every choice that should appear: the built-ins, then custom model files in name order (stable across processes).
        public static IReadOnlyList<string> ListChoices(string dataFolder)
        {
            // The built-ins are always offered, even with no data folder or one that can't be
            // read.
            var list = new List<string> { Model180, Model296 };
            if (string.IsNullOrEmpty(dataFolder) || !Directory.Exists(dataFolder)) return list;

            // mood-model.json before the versioned files.
            if (MoodModelLoader.IsValidModelFile(Path.Combine(dataFolder, OverrideFileName))) list.Add(OverrideFileName);

            // The glob needs the hyphen after "mood-model", so mood-model.json itself never
            // matches it and is not listed twice.
            IEnumerable<string> names;
            try
            {
                // ToList runs the scan inside the try. A lazy query would throw its IO errors in
                // the loop below instead. When the scan fails, the list built so far is returned.
                names = Directory.GetFiles(dataFolder, FilePrefix + "*" + FileSuffix)
                    .Select(Path.GetFileName)
                    .Where(IsAcceptable)
                    .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { return list; }

            foreach (var name in names)
            {
                // Only files the loader accepts as valid models are offered; a malformed one is
                // left off the list.
                if (MoodModelLoader.IsValidModelFile(Path.Combine(dataFolder, name))) list.Add(name);
            }
            return list;
        }

        // size:last-write-ticks in UTC, the mood-model.json's comparable identity. Null = the file isn't there.
        public static string IdentityOf(string path)
        {
            try
            {
                var fi = new FileInfo(path);
                // Example: a 2048-byte file gives "2048:" followed by its UTC write ticks. A
                // rewrite with the same size and write time keeps the same identity and is not
                // seen as new.
                return fi.Exists ? fi.Length + ":" + fi.LastWriteTimeUtc.Ticks : null;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { return null; }
        }

        // The identity of the mood-model.json last seen and taken over; null = never.
        public static string ReadSeen(string dataFolder)
        {
            try
            {
                var p = Path.Combine(dataFolder, SeenFileName);
                // Trimmed so a trailing newline or spaces in the file still compare equal.
                return File.Exists(p) ? File.ReadAllText(p).Trim() : null;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { return null; }
        }

        /// <summary>
        /// Throws on IO failure; the callers catch and log it.
        /// </summary>
        public static void WriteSeen(string dataFolder, string identity)
            => File.WriteAllText(Path.Combine(dataFolder, SeenFileName), identity ?? "");

        // True when a mood-model.json is there and different to the last one seen.
        // identity receives what would be recorded.
        public static bool CheckTakeover(string dataFolder, out string identity)
        {
            // With no data folder there is never a takeover, and identity stays null.
            identity = string.IsNullOrEmpty(dataFolder) ? null : IdentityOf(Path.Combine(dataFolder, OverrideFileName));
            // A missing or unreadable seen file counts as never seen, so any mood-model.json that
            // is present takes over.
            return identity != null && identity != ReadSeen(dataFolder);
        }

        // A running mood-model.json that hasn't been recorded yet is recorded, so a restart doesn't take it over again.
        public static void NoteRunning(string dataFolder, string activeName)
        {
            if (string.IsNullOrEmpty(dataFolder)
                || !string.Equals(activeName, OverrideFileName, StringComparison.OrdinalIgnoreCase)) return;
            var identity = IdentityOf(Path.Combine(dataFolder, OverrideFileName));
            // Already recorded, or the file is gone: nothing to write.
            if (identity == null || identity == ReadSeen(dataFolder)) return;
            // A failed write is only logged. The next load then treats the file as new and takes
            // it over again.
            try { WriteSeen(dataFolder, identity); }
            catch (Exception ex) { _logger.Warn(ex, "Could not record the mood-model.json now running"); }
        }

        // A new mood-model.json takes over: the setting is switched to it and its identity recorded.
        // True when one was applied.
        public static bool ApplyTakeover(HubSettings settings, string storagePath, string dataFolder)
        {
            if (settings == null || !CheckTakeover(dataFolder, out var identity)) return false;
            // The setting is saved before the identity is recorded. If saving fails, nothing is
            // recorded, so the takeover is retried at the next load instead of being lost.
            if (!settings.Mutate(storagePath, s => s.AutoQ.Model = OverrideFileName))
            {
                _logger.Warn("A new mood-model.json was found but the settings could not be saved; it will be tried again at the next load");
                return false;
            }
            try { WriteSeen(dataFolder, identity); }
            catch (Exception ex) { _logger.Warn(ex, "Could not record the mood-model.json just selected; it will take over again at the next load"); }
            _logger.Info("mood-model.json is new; it takes over as the mood model");
            return true;
        }

        // Not loaded yet is its own outcome. Otherwise a switch is only due when the wanted model differs from the
        // requested one (case-insensitively, as the names are).
        public static MoodModelSwitch DecideSwitch(string wanted, bool loaded, string requested)
        {
            // Checked first, so even matching names report NotLoadedYet.
            if (!loaded) return MoodModelSwitch.NotLoadedYet;
            return string.Equals(wanted, requested, StringComparison.OrdinalIgnoreCase)
                ? MoodModelSwitch.None : MoodModelSwitch.Switch;
        }

        // The one message for a model picked or switched. rescored < 0 marks the library cache as not loaded yet, so
        // the sentence says it gets scored under the model when it loads.
        public static string SwitchMessage(string wanted, string previousActive, string newActive, int rescored)
        {
            // Also true when both are null. In this branch rescored is not used.
            if (string.Equals(previousActive, newActive, StringComparison.OrdinalIgnoreCase))
                return "Mood model set to " + wanted + "; still running " + newActive;
            // Example: from "Model 180" to "mood-model.json" with rescored 0, the message ends in
            // "(0 cached tracks rescored)".
            var sentence = "Mood model switched from " + (previousActive ?? "none") + " to " + (newActive ?? "none");
            return rescored < 0
                ? sentence + "; the mood cache is not loaded yet and is scored with it when it loads"
                : sentence + " (" + rescored + " cached tracks rescored)";
        }

        public static bool IsBuiltIn(string value)
            => string.Equals(value, Model180, StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, Model296, StringComparison.OrdinalIgnoreCase);

        // A bare file name, never a path: nothing else may come out of a folder scan and a saved string.
        public static bool IsAcceptable(string value)
        {
            // Built-ins pass here even though they match no file-name pattern.
            if (string.IsNullOrWhiteSpace(value)) return false;
            if (IsBuiltIn(value)) return true;
            // Separators and colons are rejected explicitly, because the invalid-character set
            // differs between platforms. The ".." test rejects any two dots in a row, e.g.
            // "mood-model-a..b.json".
            if (value.IndexOfAny(new[] { '/', '\\', ':' }) >= 0 || value.Contains("..")) return false;
            if (value.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return false;
            if (string.Equals(value, OverrideFileName, StringComparison.OrdinalIgnoreCase)) return true;
            // Something must sit between prefix and suffix. "mood-model-.json" is 16 characters,
            // exactly 11 + 5, so it is rejected.
            return value.Length > FilePrefix.Length + FileSuffix.Length
                && value.StartsWith(FilePrefix, StringComparison.OrdinalIgnoreCase)
                && value.EndsWith(FileSuffix, StringComparison.OrdinalIgnoreCase);
        }
    }
}
