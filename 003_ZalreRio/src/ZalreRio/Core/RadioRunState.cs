/*
 * Holds the persisted settings of a Radio run as a JSON-serialisable object and reads, writes and
 * deletes it as one file in a data folder. Save stamps SavedUtc, writes indented JSON to a sibling
 * .tmp file, then replaces the target. Load reads it back case-insensitively and returns null for
 * a missing folder, a missing file or any read or parse failure, and Delete ignores failures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using PRIVIVIK;

namespace ZalreRio.Core
{
    public class RadioRunState
    {
        /// <summary>
        /// These defaults survive when a property is absent from the JSON, since deserialisation
        /// keeps initialised values it has nothing to replace.
        /// </summary>
        public string Source { get; set; } = "mood";
        public string? Mood { get; set; }
        public List<string> SeedUrls { get; set; } = new List<string>();
        /// <summary>
        /// Null when no generations were saved; SeedUrls still holds the flat list.
        /// </summary>
        public List<List<string>>? SeedGenerations { get; set; }
        public string Flow { get; set; } = "smooth";
        public double Tightness { get; set; } = 0.38;
        public double? CenterValence { get; set; }
        public double? CenterArousal { get; set; }
        public string? JourneyDestinationUrl { get; set; }
        public string? ProgramId { get; set; }
        /// <summary>
        /// Program position: the current entry and how many tracks and minutes have played under
        /// it.
        /// </summary>
        public int EntryIndex { get; set; }
        public int TracksUnderEntry { get; set; }
        public double MinutesUnderEntry { get; set; }

        // True for a start that is exempt from the per-artist and per-genre quota.
        public bool GenreQuotaExempt { get; set; }
        public string? StationId { get; set; }
        public string? StationFilter { get; set; }
        /// <summary>
        /// A null budget means the run is unbounded; RunMinutes is the time already counted against
        /// it.
        /// </summary>
        public double? RunBudgetMinutes { get; set; }
        public double RunMinutes { get; set; }

        // How settled versus fresh a Mood run's seeds are, persisted so the dial survives the restore.
        public AutoQFreshness? Freshness { get; set; }

        // Set when the state was saved.
        public DateTime SavedUtc { get; set; }
    }

    // The run-state file, written through a temporary file.
    // The file's absence is the legitimate stopped state, so "nothing to restore" is not an error.
    public static class RadioRunStateStore
    {
        public const string FileName = "autoq-radio-run.json";

        /// <summary>
        /// Null for a null or empty folder, which Save, Load and Delete each treat as nothing to
        /// do.
        /// </summary>
        public static string? PathFor(string dataFolder)
        {
            return !string.IsNullOrEmpty(dataFolder)
                ? Path.Combine(dataFolder!, FileName)
                : null;
        }

        public static void Save(string dataFolder, RadioRunState state)
        {
            try
            {
                var path = PathFor(dataFolder);
                if (path == null || state == null)
                    return;

                // The stamp is written onto the caller's object before serialising, so the caller
                // sees the new time too.
                state.SavedUtc = DateTime.UtcNow;
                var json = JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true });
                // The JSON is fully written to the .tmp file before the old target is deleted and
                // replaced, so a failed write leaves the old file in place.
                var tmp = path + ".tmp";
                File.WriteAllText(tmp, json);
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so a failed save never reaches the caller.
                _logger.Warn("Radio run-state save failed: {Message}", ex.Message);
            }
        }

        public static RadioRunState? Load(string dataFolder)
        {
            try
            {
                var path = PathFor(dataFolder);
                if (path == null || !File.Exists(path))
                    return null;
                var json = File.ReadAllText(path);
                // Property names match regardless of case; any read or parse error yields null,
                // the same as no file.
                return JsonSerializer.Deserialize<RadioRunState>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            }
            catch { return null; }
        }

        /// <summary>
        /// A missing file and a failed delete are both silent.
        /// </summary>
        public static void Delete(string dataFolder)
        {
            try
            {
                var path = PathFor(dataFolder);
                if (path != null && File.Exists(path))
                    File.Delete(path);
            }
            catch { }
        }

        private static readonly Logger _logger = HubLogger.GetLogger("AutoQ");
    }
}
