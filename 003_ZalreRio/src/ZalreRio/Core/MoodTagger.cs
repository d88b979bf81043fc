using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace ZalreRio.Core
{
    /// <summary>Computes and writes the combined mood tag to track files.</summary>
    internal class MoodTagger
    {
        private static readonly Logger _logger = HubLogger.GetLogger("Mood");
        // Separators used to split a stored multi-value tag back into its values.
        private static readonly char[] ValueSeparators = { ';', '\0' };

        private readonly IMusicBeeApi _mbApi;
        private readonly AutoQSettings _settingsFallback;
        private readonly HubSettings _hubSettings;
        private readonly MoodCache _cache;
        private readonly MoodComputer _computer;
        private readonly Func<string, List<(MoodChannel channel, double confidence)>> _getTopMatches;

        // One in-flight sweep at a time. ClearAllMoodTags and RetagAllMoods both walk the whole
        // cache writing every track; running concurrently would fight over the same fields. The
        // flag also guards the bulk-progress fields below. 0 = free, 1 = a sweep is running.
        private int _retagRunning;

        // ── Sweep progress ────────────────────────────────────────────────────────────────────
        // Written only by the sweeping thread; read from other threads through GetBulkProgress.
        private volatile string _bulkOp;     // "retag" | "clear" | null
        private volatile int _bulkProcessed; // tracks walked so far
        private volatile int _bulkTotal;     // cache size at sweep start
        private volatile int _bulkAffected;   // tracks written or cleared so far

        private AutoQSettings _settings => _hubSettings?.AutoQ ?? _settingsFallback;

        /// <summary>
        /// Live progress of the sweep in flight. <c>op</c> is "retag", "clear", or "" when idle.
        /// Field reads only — cheap and safe from any thread.
        /// </summary>
        internal (bool sweeping, string op, int processed, int total, int affected) GetBulkProgress()
            => (_bulkOp != null, _bulkOp ?? "", _bulkProcessed, _bulkTotal, _bulkAffected);

        /// <summary>
        /// Distinct mood-label names already logged with the "label contains ';'" warning.
        /// The warning is emitted once per distinct name so one offending channel doesn't
        /// flood the log; later hits are logged at debug level.
        /// ConcurrentDictionary rather than HashSet because tag writes can run on several threads.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> _warnedSeparatorNames
            = new ConcurrentDictionary<string, byte>(StringComparer.Ordinal);

        internal MoodTagger(IMusicBeeApi mbApi, AutoQSettings settings, HubSettings hubSettings, MoodCache cache, MoodComputer computer,
            Func<string, List<(MoodChannel channel, double confidence)>> getTopMatches)
        {
            _mbApi = mbApi;
            _settingsFallback = settings ?? new AutoQSettings();
            _hubSettings = hubSettings;
            _cache = cache;
            _computer = computer;
            _getTopMatches = getTopMatches;
        }

        /// <summary>
        /// Parses <see cref="AutoQSettings.MoodTagField"/> as a MetaDataType enum value.
        /// Only "Custom1".."Custom15" and "Mood" are valid.
        /// </summary>
        internal MetaDataType? ParseMoodTagField()
        {
            var raw = _settings.MoodTagField;
            if (string.IsNullOrWhiteSpace(raw))
                return null;

            if (!Enum.TryParse<MetaDataType>(raw, ignoreCase: true, out var field))
                return null;

            if (!field.ToString().StartsWith("Custom", StringComparison.OrdinalIgnoreCase) &&
                field != MetaDataType.Mood)
                return null;

            return field;
        }

        /// <summary>
        /// Returns <c>(isValid, field, reason)</c>. Checks that the configured field enum maps
        /// to a real MusicBee field and that the display name matches <see cref="AutoQSettings.MoodTagFieldName"/>.
        /// </summary>
        internal (bool valid, MetaDataType? field, string? reason) ValidateMoodTagField()
        {
            var parsed = ParseMoodTagField();
            if (parsed == null)
                return (false, null, "moodTagField not configured");

            var expectedName = _settings.MoodTagFieldName;
            if (string.IsNullOrWhiteSpace(expectedName))
                return (false, parsed, "moodTagFieldName not configured");

            string actual;
            try { actual = _mbApi.Setting_GetFieldName(parsed.Value); }
            catch { return (false, parsed, "Failed to query MusicBee field name"); }

            if (string.IsNullOrWhiteSpace(actual))
                return (false, parsed, _settings.MoodTagField + " is not defined in MusicBee");

            if (!string.Equals(actual, expectedName, StringComparison.OrdinalIgnoreCase))
                return (false, parsed, $"Name mismatch: config says '{expectedName}', MusicBee has '{actual}'");

            return (true, parsed, null);
        }

        /// <summary>
        /// Writes the mood tag to a single track. Writes only when value changed.
        /// Returns true when the tag was written (new or changed), false otherwise.
        /// </summary>
        internal bool WriteMoodTag(string trackUrl)
        {
            if (_hubSettings.MoodTagWriteDisabled)
                return false;
            if (_hubSettings.ApiReadOnlyMode)
                return false;

            if (!_settings.WriteMoodTags)
                return false;
            if (_hubSettings.IsLibraryTagsReadOnly)
                return false;
            if (_hubSettings.ApiDisableReactions)
                return false;

            var (valid, field, reason) = ValidateMoodTagField();
            if (!valid)
            {
                _logger.Error("Mood tag write blocked: {Reason}", reason);
                return false;
            }

            return WriteMoodTagInternal(trackUrl, field!.Value, out _);
        }

        /// <summary>
        /// Internal core of tag writing: skips the per-call gates of <see cref="WriteMoodTag"/>.
        /// Returns true if the tag was written (wasNew or changed), false otherwise.
        /// Sets wasNew to distinguish first-write from replacement.
        /// </summary>
        private bool WriteMoodTagInternal(string trackUrl, MetaDataType tagField, out bool wasNew)
        {
            wasNew = false;

            if (!_cache.HasEssentiaData(trackUrl))
                return false; // estimate-only; no tags to write

            var entry = _cache.LookupMoodCache(trackUrl);
            double confidence = entry?.Confidence ?? 0;
            if (confidence < _settings.Estimation.ConfidenceMinForTag)
            {
                _logger.Trace("Mood tag skipped (confidence {Conf:F2} < {Min:F2}): {Url}",
                    confidence, _settings.Estimation.ConfidenceMinForTag, trackUrl);
                return false;
            }

            var allMatches = _getTopMatches(trackUrl);
            var settings = _settings;
            bool multiValue = settings.MoodTagMultiValue;
            bool includeEmojis = settings.MoodTagIncludeEmojis;

            // A ';' inside a label would be stored as several values, so such a track is skipped.
            if (!TryFormatMoodTag(allMatches, multiValue, includeEmojis, out var newValue))
            {
                // Extract the offending mood name so the warn-once message is actionable.
                var offender = (allMatches?.Select(m => m.channel.Name ?? "")
                    .FirstOrDefault(n => n.Contains(";"))) ?? "";
                if (_warnedSeparatorNames.TryAdd(offender, 0))
                {
                    _logger.Warn(
                        "Mood tag skipped: mood label '{Label}' contains the multi-value separator ';'. "
                        + "Rename the channel or turn off separate tag values (first track: {Url})",
                        offender, trackUrl);
                }
                else
                {
                    _logger.Debug("Mood tag skipped (label '{Label}' contains ';'): {Url}",
                        offender, trackUrl);
                }
                return false;
            }

            var existing = _mbApi.Library_GetFileTag(trackUrl, tagField) ?? "";

            if (!multiValue)
            {
                if (existing == newValue)
                    return false;
            }
            else
            {
                // Value-by-value comparison, ignoring whitespace around each separator.
                var newSet = SplitValues(newValue!);
                if (SplitValues(existing).SequenceEqual(newSet, StringComparer.Ordinal))
                    return false;
            }

            _logger.Debug("Mood tag format: separateValues={Separate}, includeEmojis={Emojis}, field={Field}",
                multiValue, settings.MoodTagIncludeEmojis, tagField);

            wasNew = string.IsNullOrEmpty(existing);
            _mbApi.Library_SetFileTag(trackUrl, tagField, newValue);
            _mbApi.Library_CommitTagsToFile(trackUrl);

            if (wasNew)
                _logger.Trace("Mood tag written (new): {Value} (conf={Conf:F2}) → {Url}",
                    newValue, confidence, trackUrl);
            else
                _logger.Info("Mood tag changed: {Old} → {Value} (conf={Conf:F2}) → {Url}",
                    existing, newValue, confidence, trackUrl);
            return true;
        }

        /// <summary>
        /// Splits a stored multi-value mood tag back into its individual, trimmed values.
        /// </summary>
        private static IEnumerable<string> SplitValues(string value)
            => value.Split(ValueSeparators).Select(v => v.Trim());

        /// <summary>
        /// Formats the mood tag value from a match set. Returns true on success; false when a
        /// mood name contains the ';' separator in multi-value mode, so the caller must skip
        /// the track rather than write a broken tag.
        ///   multi-value ON              → one trimmed, de-duplicated token per match, joined by "; "
        ///   multi-value OFF, emojis ON  → <see cref="MoodComputer.FormatMoodLabel"/>
        ///   multi-value OFF, emojis OFF → names joined by " / "
        /// No matches produce an empty value.
        /// </summary>
        internal static bool TryFormatMoodTag(
            List<(MoodChannel channel, double confidence)>? matches,
            bool multiValue,
            bool includeEmojis,
            out string value)
        {
            value = "";
            if (matches == null || matches.Count == 0)
                return true;

            if (!multiValue && includeEmojis)
            {
                value = MoodComputer.FormatMoodLabel(matches);
                return true;
            }
            var labels = matches.Select(m =>
                (includeEmojis && !string.IsNullOrWhiteSpace(m.channel.Emoji))
                    ? m.channel.Emoji + " " + m.channel.Name
                    : (m.channel.Name ?? ""))
                .ToList();
            if (multiValue)
            {
                // Each token is trimmed, empty tokens are dropped and duplicates removed.
                // The ';' guard is checked before trimming.
                if (labels.Any(label => label.Contains(";")))
                    return false;
                labels = labels
                    .Select(label => label.Trim())
                    .Where(label => label.Length > 0)
                    .Distinct(StringComparer.Ordinal)
                    .ToList();
            }
            value = (labels.Count == 0) ? "" : string.Join(multiValue ? "; " : " / ", labels);
            return true;
        }

        /// <summary>
        /// Full re-tag of every cached track against the current settings.
        /// Returns the number of tracks whose tag was written, 0 when blocked, or -1 when
        /// another sweep is already in progress.
        /// </summary>
        internal int RetagAllMoods(string trigger, out long elapsedMs)
        {
            return RetagAllMoods(trigger, out elapsedMs, out _);
        }

        /// <summary>
        /// As <see cref="RetagAllMoods(string, out long)"/>; <paramref name="blockedReason"/>
        /// tells why nothing was done when a gate blocks the sweep, and is null otherwise.
        /// </summary>
        internal int RetagAllMoods(string trigger, out long elapsedMs, out string blockedReason)
        {
            elapsedMs = 0;
            blockedReason = null;
            var src = string.IsNullOrEmpty(trigger) ? "manual" : trigger;
            if (Interlocked.CompareExchange(ref _retagRunning, 1, 0) != 0)
            {
                _logger.Info("RetagAllMoods: NTD ({Trigger}) — already in progress", src);
                return -1;
            }
            try
            {
                // Stamp the generation before the sweep.
                var retagGeneration = _cache.CurrentGeneration;

                // Entry dump: logs the knobs the gates below check, in code order.
                _logger.Info(
                    "RetagAllMoods entry ({Trigger}): moodTagWriteDisabled={Breaker}, writeMoodTags={Write}, moodTagField={Field}, moodTagFieldName={Name}, libraryTagsReadOnly={ReadOnly}, reactionsDisabled={Reactions}",
                    src, _hubSettings.MoodTagWriteDisabled, _settings.WriteMoodTags,
                    _settings.MoodTagField ?? "(null)", _settings.MoodTagFieldName ?? "(null)",
                    _hubSettings.IsLibraryTagsReadOnly, _hubSettings.ApiDisableReactions);

                if (_hubSettings.MoodTagWriteDisabled)
                {
                    blockedReason =
                        "Mood tag writes are disabled by the circuit breaker (Settings → API Access → mood tag write)";
                    _logger.Warn("RetagAllMoods: library mood tag write is disabled (circuit breaker — API Access tab)");
                    return 0;
                }
                if (!_settings.WriteMoodTags)
                {
                    blockedReason =
                        "Mood tag writing is off — pick a mood tag field in Settings → AutoQ (writeMoodTags)";
                    _logger.Warn("RetagAllMoods: mood tag writing is disabled (writeMoodTags=false in the running engine)");
                    return 0;
                }
                if (_hubSettings.IsLibraryTagsReadOnly)
                {
                    blockedReason =
                        "Library tags are read-only (Settings → API Access)";
                    _logger.Warn("RetagAllMoods: library tags are read-only");
                    return 0;
                }
                if (_hubSettings.ApiDisableReactions)
                {
                    blockedReason =
                        "Reactions/Mood feature is disabled (Settings → API Access)";
                    _logger.Warn("RetagAllMoods: Reactions/Mood feature is disabled");
                    return 0;
                }

                var (valid, field, reason) = ValidateMoodTagField();
                if (!valid)
                {
                    blockedReason = "Mood tag field problem: " + reason;
                    _logger.Error("RetagAllMoods blocked: {Reason}", reason);
                    return 0;
                }

                var snapshot = _cache.GetSnapshot();
                if (snapshot == null || snapshot.Count == 0)
                {
                    blockedReason =
                        "No mood cache data — load or scan mood data first (Mood Tools → Reload)";
                    _logger.Warn("RetagAllMoods: no mood cache data");
                    return 0;
                }

                var updated = 0;
                var newlyWritten = 0;
                var changed = 0;
                var total = snapshot.Count;
                _logger.Info("RetagAllMoods: started ({Trigger}), processing {Total} tracks (gen {Gen})",
                    src, total, retagGeneration);
                var sw = Stopwatch.StartNew();
                // Live progress, only after the gates; the finally below clears the op on every exit.
                _bulkOp = "retag";
                _bulkTotal = total;
                _bulkProcessed = 0;
                _bulkAffected = 0;
                foreach (var url in snapshot.Keys.ToList())
                {
                    try
                    {
                        if (WriteMoodTagInternal(url, field!.Value, out var wasNew))
                        {
                            updated++;
                            if (wasNew) newlyWritten++; else changed++;
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Debug("RetagAllMoods: error on {Url}: {Message}", url, ex.Message);
                    }

                    // Advanced after the body, so progress only ever reports finished work.
                    _bulkProcessed++;
                    _bulkAffected = updated;
                }
                sw.Stop();
                elapsedMs = sw.ElapsedMilliseconds;
                var trackRate = elapsedMs > 0 ? (double)total * 1000 / elapsedMs : 0.0;

                _cache.StampRetagGeneration();

                if (updated > 0)
                    _mbApi.MB_RefreshPanels();

                _logger.Info("RetagAllMoods: finished ({Trigger}), updated {Updated}/{Total} tracks ({New} new, {Changed} changed) in {Elapsed}ms ({Rate:F0} tracks/sec, gen {Gen})",
                    src, updated, total, newlyWritten, changed, elapsedMs, trackRate, retagGeneration);
                return updated;
            }
            finally
            {
                // Clear the progress stamp before releasing the flag.
                _bulkOp = null;
                Interlocked.Exchange(ref _retagRunning, 0);
            }
        }

        internal int RetagAllMoods(string? trigger = null)
        {
            return RetagAllMoods(trigger, out _);
        }

        /// <summary>
        /// Removes the mood tag from every cached track. Keeps the cache intact.
        /// Returns tracks cleared, 0 when blocked, or -1 when another sweep is already in progress.
        /// </summary>
        internal int ClearAllMoodTags(string trigger, out long elapsedMs)
        {
            elapsedMs = 0;
            var src = string.IsNullOrEmpty(trigger) ? "manual" : trigger;
            if (Interlocked.CompareExchange(ref _retagRunning, 1, 0) != 0)
            {
                _logger.Info("ClearAllMoodTags: NTD ({Trigger}) — a retag/clear is already in progress", src);
                return -1;
            }
            try
            {
                var field = ParseMoodTagField();

                _logger.Info("ClearAllMoodTags entry ({Trigger}): moodTagField={Field}, libraryTagsReadOnly={ReadOnly}",
                    src, _settings.MoodTagField ?? "(null)", _hubSettings.IsLibraryTagsReadOnly);

                if (field == null)
                {
                    _logger.Warn("ClearAllMoodTags: no mood tag field configured — nothing to clear");
                    return 0;
                }

                if (_hubSettings.MoodTagWriteDisabled)
                {
                    _logger.Warn("ClearAllMoodTags: library mood tag write is disabled (circuit breaker — API Access tab)");
                    return 0;
                }

                if (_hubSettings.IsLibraryTagsReadOnly)
                {
                    _logger.Warn("ClearAllMoodTags: library tags are read-only");
                    return 0;
                }

                var snapshot = _cache.GetSnapshot();
                if (snapshot == null || snapshot.Count == 0)
                {
                    _logger.Warn("ClearAllMoodTags: no mood cache data");
                    return 0;
                }

                var cleared = 0;
                var total = snapshot.Count;
                _logger.Info("ClearAllMoodTags: started ({Trigger}), scanning {Total} tracks for field {Field}", src, total, field.Value);
                var sw = Stopwatch.StartNew();
                // Live progress, mirrors RetagAllMoods above.
                _bulkOp = "clear";
                _bulkTotal = total;
                _bulkProcessed = 0;
                _bulkAffected = 0;
                foreach (var url in snapshot.Keys.ToList())
                {
                    try
                    {
                        var existing = _mbApi.Library_GetFileTag(url, field.Value);
                        if (!string.IsNullOrEmpty(existing))
                        {
                            _mbApi.Library_SetFileTag(url, field.Value, "");
                            _mbApi.Library_CommitTagsToFile(url);
                            cleared++;
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Debug("ClearAllMoodTags: error on {Url}: {Message}", url, ex.Message);
                    }
                    _bulkProcessed++;
                    _bulkAffected = cleared;
                }
                sw.Stop();
                elapsedMs = sw.ElapsedMilliseconds;

                if (cleared > 0)
                    _mbApi.MB_RefreshPanels();

                _logger.Info(
                    "ClearAllMoodTags: finished ({Trigger}), cleared {Cleared}/{Total} tracks in {Elapsed}ms (field {Field})",
                    src, cleared, total, elapsedMs, field.Value);

                return cleared;
            }
            finally
            {
                _bulkOp = null;
                Interlocked.Exchange(ref _retagRunning, 0);
            }
        }

        internal int ClearAllMoodTags(string? trigger = null)
        {
            return ClearAllMoodTags(trigger, out _);
        }
    }
}
