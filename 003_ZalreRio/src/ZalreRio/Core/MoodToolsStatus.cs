/*
 * Builds the plain-text status lines for the Mood Tools settings page purely from the values
 * passed in; the class holds no state. Compose gives the one-line summary, SourceMs picks which of
 * three load timings belongs to a load source, ComposeLoadHeadline turns a source, timing and
 * sidecar status into a short headline, and ComposeLoadAdvice gives the longer explanation for the
 * same source and sidecar status strings. ComposeStoreLine picks a single store message by fixed
 * priority. Numbers are formatted with the invariant culture, so the output is the same under any
 * locale.
 */
using System.Globalization;
using ZalreRio.Core.Store;

namespace ZalreRio.Core
{
    /// <summary>
    /// The Mood Tools settings page's status lines, composed from raw engine state.
    /// The composer lives here rather than in the UI so it can be tested.
    /// </summary>
    public static class MoodToolsStatus
    {
        /// <summary>
        /// Shared with ComposeStoreLine, which returns it for the Failed and UnknownOutcome
        /// verdicts.
        /// </summary>
        internal const string RunStoppedText =
            "TrueDat's last scan stopped. Details are in the ZalreRio log.";

        public static string Compose(
            bool modelActive,
            int scanned,
            int total,
            bool writesEffective,
            string field,
            string fieldName)
        {
            var head = modelActive ? "Model active" : "Formula active";
            // N0 adds group separators, so 1234 of 5000 reads "1,234 / 5,000 tracks scanned".
            var counted = string.Format(
                CultureInfo.InvariantCulture, "{0:N0} / {1:N0} tracks scanned", scanned, total);
            string mode;
            // When writes are off, field and fieldName are not shown at all.
            if (!writesEffective)
            {
                mode = "tag writes OFF";
            }
            else
            {
                // An empty display name shows the bare field, e.g. "Custom3"; with "Mood" it
                // becomes Custom3 "Mood".
                var resolved = string.IsNullOrEmpty(fieldName) ? field : $"{field} \"{fieldName}\"";
                mode = $"tag writes ON → {resolved}";
            }
            // Example: (true, 1234, 5000, true, "Custom3", "Mood") gives Model active · 1,234 /
            // 5,000 tracks scanned · tag writes ON → Custom3 "Mood".
            return $"{head} · {counted} · {mode}";
        }

        // Milliseconds below one second; seconds with one decimal at 1s and beyond.
        public static string FormatMs(long ms)
            => ms >= 1000
                ? (ms / 1000.0).ToString("0.#", CultureInfo.InvariantCulture) + "s"
                : ms.ToString(CultureInfo.InvariantCulture) + "ms";

        // The load time that matches the source, or null for sources without one.
        public static long? SourceMs(
            string source, long? jsonMs, long? sidecarMs, long? storeMs)
        {
            // "json" and "multipart" share the catalog timing; any other source, including "none"
            // or null, yields null.
            switch (source)
            {
                case "store":
                    return storeMs;
                case "sidecar":
                    return sidecarMs;
                case "json":
                case "multipart":
                    return jsonMs;
                default:
                    return null;
            }
        }

        public static string ComposeLoadHeadline(
            string source, long? ms, int? sidecarVersion, string sidecarStatus)
        {
            // Null, empty and "none" all give an empty headline, so there is nothing to show.
            if (string.IsNullOrEmpty(source) || source == "none")
                return "";

            // A store load carries no sidecar suffix.
            if (source == "store")
            {
                // Returns before the sidecar suffix is considered; FormatMs gives e.g. 2300 →
                // "from store in 2.3s" and 999 → "999ms".
                return ms.HasValue
                    ? "from store in " + FormatMs(ms.Value)
                    : "from store";
            }

            string headline;
            switch (source)
            {
                case "sidecar":
                    headline = "from sidecar";
                    break;
                case "json":
                    headline = "from catalog";
                    break;
                case "multipart":
                    headline = "from split catalog";
                    break;
                // Returns at once, ignoring both the timing and the sidecar status.
                case "oversize-skipped":
                    // The catalog was too large to load.
                    return "catalog too large — skipped";
                default:
                    return "";
            }

            // A null timing simply drops the " in …" part.
            var headlineWithTime = ms.HasValue
                ? headline + " in " + FormatMs(ms.Value)
                : headline;

            // A declined-version status without a version number adds no suffix; "active" and
            // unknown statuses add none either.
            if (sidecarStatus == "declined-version" && sidecarVersion.HasValue)
            {
                headlineWithTime += " (sidecar v" + sidecarVersion.Value.ToString(CultureInfo.InvariantCulture)
                    + " — rescan recommended)";
            }
            else if (sidecarStatus == "declined-stale")
            {
                headlineWithTime += " (sidecar stale — rescan recommended)";
            }
            else if (sidecarStatus == "unreadable")
            {
                headlineWithTime += " (sidecar unreadable — rescan recommended)";
            }
            else if (sidecarStatus == "absent")
            {
                // Example: source "json", 840 ms, status "absent" gives "from catalog in 840ms (no
                // sidecar — rescan recommended)".
                headlineWithTime += " (no sidecar — rescan recommended)";
            }

            return headlineWithTime;
        }

        /// <summary>
        /// Takes the same status strings as ComposeLoadHeadline; source defaults to null, so the
        /// store short-circuit applies only when the caller passes it.
        /// </summary>
        public static string ComposeLoadAdvice(
            string sidecarStatus, int? sidecarVersion, string? source = null)
        {
            // A store hit supersedes the sidecar: where the body came from is not a problem.
            if (source == "store")
                return "";

            switch (sidecarStatus)
            {
                case "active":
                    return "";
                case "declined-version":
                    // Unlike the headline, advice is still given without a version number, shown
                    // as "v?".
                    var v = sidecarVersion.HasValue
                        ? sidecarVersion.Value.ToString(CultureInfo.InvariantCulture)
                        : "?";
                    return "A v" + v + " sidecar sits beside the catalog but carries no"
                        + " model scalars, so it cannot build the cache. Run a truedat"
                        + " scan with a v3-capable build to rewrite it — the load then"
                        + " skips the full catalog parse entirely.";
                case "declined-stale":
                    return "The sidecar is older than the catalog (or its row count"
                        + " disagrees), so it was refused to avoid serving stale analysis."
                        + " The next truedat catalog save rewrites it.";
                case "unreadable":
                    return "A sidecar file is present but could not be read (corrupt,"
                        + " truncated, or written by a newer format). The next truedat"
                        + " catalog save replaces it.";
                case "absent":
                    return "No .mbxs sidecar beside the catalog, so every load parses the"
                        + " full JSON. A truedat scan writes one, turning that parse into a"
                        + " flat read.";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Store-status line. A non-empty <paramref name="notice"/> wins outright. With a
        /// record, its first displayed message wins; otherwise the knowledge verdict decides:
        /// Pending → updating; DiedBeforeFinalizing / Interrupted → didn't finish;
        /// Failed / UnknownOutcome → <see cref="RunStoppedText"/>. Failing all of these,
        /// a non-empty <paramref name="edgeNotice"/> is shown, else "".
        /// </summary>
        internal static string ComposeStoreLine(
            StoreNotice? notice,
            StoreResultRecord? record,
            StoreResultKnowledge? knowledge,
            string why,
            StoreNotice? edgeNotice = null)
        {
            if (notice != null && !string.IsNullOrEmpty(notice.Text))
                return notice.Text;

            if (record != null)
            {
                // Only the first message with non-empty text counts; a record whose displayed
                // messages are all empty falls through to the verdict checks.
                foreach (var m in StoreNotices.DisplayedFromRecord(record))
                {
                    if (!string.IsNullOrEmpty(m.Text))
                        return m.Text;
                }

                // No displayed message — the knowledge verdict decides.
                if (knowledge == StoreResultKnowledge.Pending)
                    return "TrueDat is updating your mood data.";
                if (knowledge == StoreResultKnowledge.DiedBeforeFinalizing
                    || knowledge == StoreResultKnowledge.Interrupted)
                    return "TrueDat's last scan didn't finish. Run TrueDat again to finish updating your mood data.";
                if (knowledge == StoreResultKnowledge.Failed
                    || knowledge == StoreResultKnowledge.UnknownOutcome)
                    return RunStoppedText;
            }

            // Reached when there is no record, or when the verdict is null or none of the five
            // listed, e.g. a record with no displayed text and a null verdict.
            if (edgeNotice != null && !string.IsNullOrEmpty(edgeNotice.Text))
                return edgeNotice.Text;

            return "";
        }
    }
}
