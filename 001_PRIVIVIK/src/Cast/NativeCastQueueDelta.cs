/*
 * Compares two snapshots of the native queue and reports which old row each new row came from. It
 * also reports the new rows with no source and the old rows left unpaired. Rows are keyed by URL
 * and track tag together. Compare first pins rows whose descriptor occurs exactly once on each
 * side, then fills the gaps between those anchors only where the leftover duplicates line up one
 * for one. If any row that has a counterpart stays unpaired, it returns an unreliable result
 * instead. PairInOrder uses the same anchoring but always returns a reliable answer, pairing
 * leftovers first come, first served.
 */
using System;
using System.Collections.Generic;

namespace PRIVIVIK.Cast;

/// Works out which rows of a later native queue observation correspond to which rows of an earlier one. Duplicate row groups are paired only when they form an unambiguous in-order run between unique anchors.
public sealed class NativeCastQueueDelta {
    /// <summary>
    /// False only for the ambiguous result, which carries an empty mapping and empty index lists;
    /// Compare on success and PairInOrder both set it true.
    /// </summary>
    public bool IsReliable { get; }
    /// <summary>
    /// Null on success; a fixed sentence when the comparison was ambiguous.
    /// </summary>
    public string Reason { get; }
    /// Short code naming why the comparison was ambiguous, or how it was paired.
    public string DiagnosticCode { get; private set; }
    /// <summary>
    /// Row indices and groups behind an ambiguity, such as "new=2; oldGroup=1,3; newGroup=2,4";
    /// null otherwise.
    /// </summary>
    public string DiagnosticIndices { get; private set; }
    /// <summary>
    /// Indexed by new row; holds the paired old row index, or -1 for a new row with no old
    /// counterpart.
    /// </summary>
    public IReadOnlyList<int> OldIndexByNewRow { get; }
    /// <summary>
    /// New rows left at -1. From PairInOrder these can include rows whose descriptor existed before
    /// but had no free old row left to take.
    /// </summary>
    public IReadOnlyList<int> AddedIndices { get; }
    /// <summary>
    /// Old rows no new row was paired with, in ascending order.
    /// </summary>
    public IReadOnlyList<int> RemovedIndices { get; }

    private NativeCastQueueDelta(bool reliable, string reason, int[] mapping,
        List<int> added, List<int> removed) {
        IsReliable = reliable; Reason = reason;
        OldIndexByNewRow = Array.AsReadOnly(mapping);
        AddedIndices = added.AsReadOnly();
        RemovedIndices = removed.AsReadOnly();
    }

    /// <summary>
    /// Both sides are grouped once and the same groups feed Anchor and Strict, so Strict judges
    /// exactly the groups the anchoring used.
    /// </summary>
    public static NativeCastQueueDelta Compare(NativeCastQueueObservation before,
        NativeCastQueueObservation after) {
        Validate(before, nameof(before)); Validate(after, nameof(after));
        var oldRows = before.Rows; var newRows = after.Rows;
        var oldGroups = Group(oldRows); var newGroups = Group(newRows);
        int[] mapping = Anchor(oldRows, newRows, oldGroups, newGroups, out bool[] used);
        return Strict(oldRows, newRows, oldGroups, newGroups, mapping, used);
    }

    /// <summary>
    /// Builds the new-to-old mapping in two passes and reports through used which old rows were
    /// claimed; Strict and PairInOrder both rely on mapping and used agreeing.
    /// </summary>
    static int[] Anchor(IReadOnlyList<NativeCastQueueSource> oldRows,
        IReadOnlyList<NativeCastQueueSource> newRows,
        Dictionary<NativeCastQueueSource, List<int>> oldGroups,
        Dictionary<NativeCastQueueSource, List<int>> newGroups,
        out bool[] used) {
        var mapping = new int[newRows.Count];
        for (int i = 0; i < mapping.Length; i++) mapping[i] = -1;
        used = new bool[oldRows.Count];

        // Only unique ordinary-row anchors are acceptable. Any descriptor with multiple
        // candidates is resolved below only as a wholly unambiguous in-order spine.
        foreach (var pair in newGroups) {
            if (pair.Value.Count != 1 || !oldGroups.TryGetValue(pair.Key, out var old)
                || old.Count != 1) continue;
            // A descriptor occurring once on each side pairs wherever it sits, so anchors can
            // cross; the run pass below checks their order.
            mapping[pair.Value[0]] = old[0]; used[old[0]] = true;
        }

        // free[k] counts old rows below k that are unclaimed and whose descriptor occurs in the
        // new queue, so free[b] - free[a] is how many such rows lie in [a, b).
        int[] free = new int[oldRows.Count + 1];
        int[] nextFree = new int[oldRows.Count + 1];
        nextFree[oldRows.Count] = oldRows.Count;
        for (int i = 0; i < oldRows.Count; i++)
            free[i + 1] = free[i] + (!used[i] && newGroups.ContainsKey(oldRows[i]) ? 1 : 0);
        // nextFree[k] is the first such row at or after k, or oldRows.Count when none is left,
        // letting the loops below step from one free old row to the next.
        for (int i = oldRows.Count - 1; i >= 0; i--)
            nextFree[i] = free[i + 1] > free[i] ? i : nextFree[i + 1];

        int previousMatch = -1;
        // Each pass either steps over an anchored row, remembering its old index, or takes the
        // maximal run of unanchored new rows up to the next anchor or the end.
        for (int start = 0; start < newRows.Count;) {
            if (mapping[start] >= 0) { previousMatch = mapping[start++]; continue; }
            int end = start;
            while (end < newRows.Count && mapping[end] < 0) end++;
            // The run's old-side window is (previousMatch, next); the end of the queue acts as an
            // anchor at oldRows.Count.
            int next = end == newRows.Count ? oldRows.Count : mapping[end];
            // Crossed anchors leave the run at -1, so Strict rejects it if it holds descriptors
            // known on the old side.
            if (previousMatch < next) {
                var candidates = new List<int>();
                for (int newIndex = start; newIndex < end; newIndex++)
                    if (oldGroups.ContainsKey(newRows[newIndex])) candidates.Add(newIndex);
                // Example: old [A,B,X,X,C], new [A,X,X,C]. A and C anchor new 0→0 and 3→4. The run
                // new 1..2 has window old 1..3, whose free rows are 2 and 3, since B is absent
                // from new. That count of 2 equals the two candidates and both are X, so new 1→2
                // and new 2→3, leaving old 1 for Strict to report as removed.
                bool exact = free[next] - free[previousMatch + 1] == candidates.Count;
                int freeIndex = nextFree[previousMatch + 1];
                for (int i = 0; exact && i < candidates.Count; i++) {
                    // used is checked again because free was counted before any run claimed rows,
                    // and a window after crossed anchors can overlap one already filled.
                    exact = !used[freeIndex] && Sources.Instance.Equals(oldRows[freeIndex], newRows[candidates[i]]);
                    freeIndex = nextFree[freeIndex + 1];
                }
                // Written all or nothing: a single mismatch leaves the whole run unpaired.
                if (exact) {
                    freeIndex = nextFree[previousMatch + 1];
                    for (int i = 0; i < candidates.Count; i++) {
                        mapping[candidates[i]] = freeIndex;
                        used[freeIndex] = true;
                        freeIndex = nextFree[freeIndex + 1];
                    }
                }
            }
            start = end;
        }
        return mapping;
    }

    /// <summary>
    /// Turns leftovers into added and removed lists, but returns the ambiguous result as soon as a
    /// leftover row has a counterpart descriptor on the other side.
    /// </summary>
    static NativeCastQueueDelta Strict(IReadOnlyList<NativeCastQueueSource> oldRows,
        IReadOnlyList<NativeCastQueueSource> newRows,
        Dictionary<NativeCastQueueSource, List<int>> oldGroups,
        Dictionary<NativeCastQueueSource, List<int>> newGroups, int[] mapping, bool[] used) {
        var added = new List<int>(); var removed = new List<int>();
        for (int i = 0; i < mapping.Length; i++) if (mapping[i] < 0) {
            // An unpaired new row whose descriptor also existed before could be a move or an
            // insert, so nothing is inferred.
            if (oldGroups.ContainsKey(newRows[i]))
                return Ambiguous("unresolved-new-row", "new=" + i + "; oldGroup=" + string.Join(",", oldGroups[newRows[i]]) + "; newGroup=" + string.Join(",", newGroups[newRows[i]]));
            added.Add(i);
        }
        for (int i = 0; i < used.Length; i++) if (!used[i]) {
            if (newGroups.ContainsKey(oldRows[i]))
                return Ambiguous("unresolved-old-row", "old=" + i + "; oldGroup=" + string.Join(",", oldGroups[oldRows[i]]) + "; newGroup=" + string.Join(",", newGroups[oldRows[i]]));
            removed.Add(i);
        }
        // An added row sharing a URL with a removed row means the same file came back under
        // another tag; that is rejected, not read as remove plus add.
        var oldUrls = new HashSet<string>(StringComparer.Ordinal);
        foreach (int old in removed) oldUrls.Add(oldRows[old].RawUrl);
        foreach (int neu in added) if (oldUrls.Contains(newRows[neu].RawUrl))
            return Ambiguous("same-url-descriptor-changed", "new=" + neu + "; removed=" + string.Join(",", removed));
        return new NativeCastQueueDelta(true, null, mapping, added, removed);
    }

    /// Pairs rows that the strict comparison cannot: after the unique anchors, the current row is paired by URL, and the remaining rows with equal descriptors are paired in order of appearance.
    public static NativeCastQueueDelta PairInOrder(NativeCastQueueObservation before,
        NativeCastQueueObservation after) {
        Validate(before, nameof(before)); Validate(after, nameof(after));
        var oldRows = before.Rows; var newRows = after.Rows;
        int[] mapping = Anchor(oldRows, newRows, Group(oldRows), Group(newRows), out bool[] used);
        // The current row keeps its identity when only its descriptor tag changed.
        int newCurrent = after.CurrentIndex, beforeCurrent = before.CurrentIndex;
        // Both current indices must be set, the new one still unpaired and the old one unclaimed
        // after anchoring, with ordinally equal URLs.
        if (newCurrent >= 0 && beforeCurrent >= 0 && mapping[newCurrent] < 0 && !used[beforeCurrent]
            && string.Equals(oldRows[beforeCurrent].RawUrl, newRows[newCurrent].RawUrl, StringComparison.Ordinal)) {
            mapping[newCurrent] = beforeCurrent; used[beforeCurrent] = true;
        }
        // Free old rows are queued per descriptor in ascending order, so unpaired new rows,
        // scanned top down, take the earliest match. For example, free old X rows 2 and 5 go to
        // the first and second unpaired new X rows.
        var oldByKey = new Dictionary<NativeCastQueueSource, Queue<int>>(Sources.Instance);
        for (int i = 0; i < oldRows.Count; i++) if (!used[i]) {
            if (!oldByKey.TryGetValue(oldRows[i], out var queue)) oldByKey.Add(oldRows[i], queue = new Queue<int>());
            queue.Enqueue(i);
        }
        var unresolved = new List<int>(); var removed = new List<int>();
        for (int i = 0; i < mapping.Length; i++) {
            if (mapping[i] < 0 && oldByKey.TryGetValue(newRows[i], out var q) && q.Count > 0) {
                mapping[i] = q.Dequeue(); used[mapping[i]] = true;
            }
            if (mapping[i] < 0) unresolved.Add(i);
        }
        for (int i = 0; i < used.Length; i++) if (!used[i]) removed.Add(i);
        // Always reported reliable; new rows that found no old row go out as AddedIndices.
        return new NativeCastQueueDelta(true, null, mapping, unresolved, removed)
            { DiagnosticCode = "paired-in-order" };
    }

    /// <summary>
    /// Carries no mapping, so a caller must test IsReliable before reading OldIndexByNewRow.
    /// </summary>
    static NativeCastQueueDelta Ambiguous(string code, string indices) =>
        new NativeCastQueueDelta(false,
            "Native row correspondence is ambiguous; no queue edit inferred", Array.Empty<int>(),
            new List<int>(), new List<int>()) { DiagnosticCode = code, DiagnosticIndices = indices };

    /// Diagnostic description of two observations. Raw URLs and track tags are replaced by ordinal ids, so none of them is written out.
    public string DescribeComparison(NativeCastQueueObservation before,
        NativeCastQueueObservation after) {
        // Each distinct URL, tag and descriptor gets an ordinal in first-seen order; the strings
        // themselves are only used as dictionary keys.
        var urls = new Dictionary<string, int>(StringComparer.Ordinal);
        var tags = new Dictionary<string, int>(StringComparer.Ordinal);
        var descriptors = new Dictionary<NativeCastQueueSource, int>(Sources.Instance);
        var definitions = new System.Text.StringBuilder();
        Func<NativeCastQueueObservation, string> signature = observation => {
            var ids = new List<int>(observation.Rows.Count);
            foreach (var row in observation.Rows) {
                if (!descriptors.TryGetValue(row, out int id)) {
                    id = descriptors.Count; descriptors.Add(row, id);
                    if (!urls.TryGetValue(row.RawUrl, out int u)) urls.Add(row.RawUrl, u = urls.Count);
                    int t = -1;
                    // A row without a track tag is written with tag -1.
                    if (row.RawTrackNo != null && !tags.TryGetValue(row.RawTrackNo, out t)) tags.Add(row.RawTrackNo, t = tags.Count);
                    definitions.Append(id).Append("=(url:").Append(u).Append(",tag:").Append(t).Append(");");
                }
                ids.Add(id);
            }
            return "current=" + observation.CurrentIndex + "; rows=" + string.Join(",", ids) + "; order=" + string.Join(",", observation.PlayOrder);
        };
        // before is described first, so its rows take the lowest descriptor ids. The id table is
        // shared with after, so equal ids on both sides mean equal descriptors.
        string beforeSig = signature(before), afterSig = signature(after);
        // Reads this instance's diagnostic fields, which are null after a strict success.
        return "reason=" + DiagnosticCode + "; " + DiagnosticIndices
            + "; before{" + beforeSig + "}; after{" + afterSig + "}; descriptors{" + definitions + "}";
    }

    /// <summary>
    /// Maps each descriptor to its row indices in ascending order; a count above one marks a
    /// duplicate group.
    /// </summary>
    static Dictionary<NativeCastQueueSource, List<int>> Group(IReadOnlyList<NativeCastQueueSource> rows) {
        var groups = new Dictionary<NativeCastQueueSource, List<int>>(Sources.Instance);
        for (int i = 0; i < rows.Count; i++) {
            if (!groups.TryGetValue(rows[i], out var indices)) groups.Add(rows[i], indices = new List<int>());
            indices.Add(i);
        }
        return groups;
    }

    /// <summary>
    /// Rejects null input, a blank observation string, a current index outside -1 to Rows.Count -
    /// 1, null or blank-URL rows, and out-of-range play order entries.
    /// </summary>
    static void Validate(NativeCastQueueObservation observation, string parameter) {
        if (observation == null) throw new ArgumentNullException(parameter);
        if (string.IsNullOrWhiteSpace(observation.Observation)
            || observation.CurrentIndex < -1 || observation.CurrentIndex >= observation.Rows.Count)
            throw new ArgumentException("Native observation context is invalid", parameter);
        foreach (var row in observation.Rows)
            if (row == null || string.IsNullOrWhiteSpace(row.RawUrl))
                throw new ArgumentException("Native source descriptor is unreadable", parameter);
        foreach (int index in observation.PlayOrder)
            if (index < 0 || index >= observation.Rows.Count)
                throw new ArgumentException("Native play order names an invalid row", parameter);
    }

    /// <summary>
    /// Two rows are equal when URL and track tag match ordinally; two null tags count as equal.
    /// </summary>
    sealed class Sources : IEqualityComparer<NativeCastQueueSource> {
        internal static readonly Sources Instance = new Sources();
        public bool Equals(NativeCastQueueSource x, NativeCastQueueSource y) =>
            string.Equals(x.RawUrl, y.RawUrl, StringComparison.Ordinal)
            && string.Equals(x.RawTrackNo, y.RawTrackNo, StringComparison.Ordinal);
        /// <summary>
        /// Multiplying the URL hash by 397 before the XOR keeps swapped URL and tag values from
        /// hashing alike.
        /// </summary>
        public int GetHashCode(NativeCastQueueSource row) =>
            StringComparer.Ordinal.GetHashCode(row.RawUrl) * 397
            ^ (row.RawTrackNo == null ? 0 : StringComparer.Ordinal.GetHashCode(row.RawTrackNo));
    }
}
