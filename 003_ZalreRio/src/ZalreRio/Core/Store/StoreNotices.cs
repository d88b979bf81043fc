using System;
using System.Collections.Generic;
using System.Globalization;
using ZalreRio.Core.Edges;

namespace ZalreRio.Core.Store
{
    /// <summary>
    /// A decided, pushable notice: its id, level, text and whether it toasts.
    /// </summary>
    internal sealed class StoreNotice
    {
        /// <summary>"M2" / "M3" / "M5" / "M6" / "M7" / "M9" / "M14".</summary>
        internal string Id;
        internal StoreNoticeLevel Level;
        internal string Text;
        internal bool Toast;
        /// <summary>
        /// The one-shot key — null = none. M9 keys
        /// "M9|{export-generation}|{store-generation}".
        /// </summary>
        internal string ToastKey;

        public override string ToString()
        {
            return Id + " " + Text;
        }
    }

    /// <summary>
    /// The store states' notice decisions: the transport notice from the
    /// handshake, the companion notice when transitions are missing, and the
    /// scan notice when the export is stale.
    /// </summary>
    internal static class StoreNotices
    {
        //   M2    Absent store, producer not store-capable             — info
        //   M3    Absent store, store-capable producer                 — info, toast
        //   M5    newer store schema                                   — warn, toast
        //   M6    older store                                          — info
        //   M7    unreadable store                                     — warn, toast
        //   M14   transitions missing                                  — info
        //   M9    stale export                                         — info / warn
        internal const string M2Text =
            "No TrueDat store yet — reading mbxmoods.json. To create it: truedat --store --edges";
        internal const string M3Text =
            "TrueDat store available — to create it: truedat --store-import, "
            + "then truedat --edges --refresh (full rescan, for transitions).";
        internal const string M5Format =
            "Store schema v{0} is newer than this hub reads (v{1}) — reading the catalog. Update ZalreRio.";
        internal const string M6Text =
            "Pre-v4 store found; not read by this hub. truedat migrates it on its next open.";
        internal const string M7Format =
            "Store at {0} unreadable ({1}) — reading the catalog. "
            + "A store on a network share is not supported; move it local.";
        internal const string M14Text =
            "Transitions need TrueDat's start-and-end-of-track data. To add it, run "
            + "truedat --store-import, then truedat --edges --refresh (rescans your library).";
        internal const string M14StoreText =
            "Transitions need TrueDat's start-and-end-of-track data. To add it, run "
            + "truedat --edges --refresh (rescans your library).";
        internal const string M9ScanningText = "TrueDat is updating your mood data.";
        internal const string M9Text =
            "TrueDat's last scan didn't finish. Run TrueDat again to finish updating your mood data.";

        /// <summary>
        /// The transport notice for a store handshake. null = no transport
        /// notice (including an absent store while the store is off).
        /// </summary>
        internal static StoreNotice ForHandshake(
            StoreState state,
            int? version,
            int expectedVersion,
            string path,
            string reason,
            StoreProducerKnowledge producer,
            bool storeOn = true)
        {
            // Only Absent, Newer, Older and Unreadable produce a transport notice; Ready, Empty
            // and any other state fall to the default.
            switch (state)
            {
                case StoreState.Absent:
                    // With the store switched off, an absent store is expected and says nothing.
                    if (!storeOn)
                        return null;
                    // Anything short of a known store-capable producer, unknown included, gets the
                    // non-toasting M2.
                    if (producer != StoreProducerKnowledge.StoreCapable)
                        return new StoreNotice
                        {
                            Id = "M2",
                            Level = StoreNoticeLevel.Info,
                            Text = M2Text,
                            Toast = false,
                        };
                    // M3 toasts: the producer can make a store and has not yet made one.
                    return new StoreNotice
                    {
                        Id = "M3",
                        Level = StoreNoticeLevel.Info,
                        Text = M3Text,
                        Toast = true,
                    };
                case StoreState.Newer:
                    // A missing version prints as "?", e.g. "Store schema v? is newer than this
                    // hub reads (v4)". Invariant culture keeps the digits free of locale
                    // formatting.
                    return new StoreNotice
                    {
                        Id = "M5",
                        Level = StoreNoticeLevel.Warn,
                        Text = string.Format(
                            CultureInfo.InvariantCulture,
                            M5Format,
                            version.HasValue
                                ? version.Value.ToString(CultureInfo.InvariantCulture)
                                : "?",
                            expectedVersion.ToString(CultureInfo.InvariantCulture)),
                        Toast = true,
                    };
                // Informational only, with no toast: the text says truedat migrates the store on
                // its next open.
                case StoreState.Older:
                    return new StoreNotice
                    {
                        Id = "M6",
                        Level = StoreNoticeLevel.Info,
                        Text = M6Text,
                        Toast = false,
                    };
                case StoreState.Unreadable:
                    // An empty path or reason is replaced by a placeholder, so the text never
                    // shows an empty slot.
                    return new StoreNotice
                    {
                        Id = "M7",
                        Level = StoreNoticeLevel.Warn,
                        Text = string.Format(
                            CultureInfo.InvariantCulture,
                            M7Format,
                            string.IsNullOrEmpty(path) ? "(unresolved path)" : path,
                            string.IsNullOrEmpty(reason) ? "unknown cause" : reason),
                        Toast = true,
                    };
                default:
                    // Every other state → no transport notice.
                    return null;
            }
        }

        /// <summary>
        /// M14 — transitions are missing. With a Ready or Older store the
        /// store-specific wording applies; otherwise the catalog wording.
        /// null = transitions not missing.
        /// </summary>
        internal static StoreNotice ForCompanion(EdgeLookup state, StoreState? store = null)
        {
            // Only NoFile means transitions are missing; every other lookup state is silent here.
            if (state != EdgeLookup.NoFile)
                return null;
            // A null store state, or any state but Ready or Older, gets the catalog wording that
            // also asks for --store-import.
            return new StoreNotice
            {
                Id = "M14",
                Level = StoreNoticeLevel.Info,
                Text = store == StoreState.Ready || store == StoreState.Older
                    ? M14StoreText : M14Text,
                Toast = false,
            };
        }

        /// <summary>
        /// M9 — a stale export. Needs stale == true and both generations known;
        /// otherwise null.
        /// </summary>
        /// <param name="exportGeneration">The catalog's generation.</param>
        /// <param name="storeGeneration">The store's generation.</param>
        /// <param name="lastRun">The last run's outcome: Pending → the quiet
        ///     "updating" notice; anything else → the warning notice.</param>
        internal static StoreNotice ForStale(
            bool? stale,
            long? exportGeneration,
            long? storeGeneration,
            StoreResultKnowledge? lastRun = null)
        {
            // Unknown staleness, or either generation unknown, means nothing is claimed, even when
            // stale is true.
            if (stale != true || !exportGeneration.HasValue
                || !storeGeneration.HasValue)
                return null;

            // A pending run is still updating, so it gets the quiet text with no toast and no key.
            if (lastRun == StoreResultKnowledge.Pending)
                return new StoreNotice
                {
                    Id = "M9",
                    Level = StoreNoticeLevel.Info,
                    Text = M9ScanningText,
                    Toast = false,
                };

            // Any other outcome, none given included, warns and toasts once per generation pair
            // through ToastKey, e.g. export 12 and store 11 give "M9|12|11".
            return new StoreNotice
            {
                Id = "M9",
                Level = StoreNoticeLevel.Warn,
                Text = M9Text,
                Toast = true,
                ToastKey = string.Format(
                    CultureInfo.InvariantCulture,
                    "M9|{0}|{1}",
                    exportGeneration.Value.ToString(CultureInfo.InvariantCulture),
                    storeGeneration.Value.ToString(CultureInfo.InvariantCulture)),
            };
        }

        /// <summary>
        /// Whether a result message is one this hub displays: its id must be in
        /// <see cref="DisplayedMessageIds"/>.
        /// </summary>
        internal static bool IsDisplayed(StoreResultMessage m)
        {
            // A null message or id is never displayed; matching is exact and case-sensitive.
            return m != null && m.Id != null
                && Array.IndexOf(DisplayedMessageIds, m.Id) >= 0;
        }

        /// <summary>
        /// A record's displayed messages in record order; empty when the record
        /// or its messages are missing.
        /// </summary>
        internal static IReadOnlyList<StoreResultMessage> DisplayedFromRecord(StoreResultRecord record)
        {
            var displayed = new List<StoreResultMessage>();
            // A null record and null Messages both give an empty list, never null.
            if (record?.Messages == null)
                return displayed;
            foreach (StoreResultMessage m in record.Messages)
            {
                if (IsDisplayed(m))
                    displayed.Add(m);
            }
            return displayed;
        }

        /// <summary>The message ids this hub displays.</summary>
        internal static readonly string[] DisplayedMessageIds = { "M6", "M13" };
    }
}
