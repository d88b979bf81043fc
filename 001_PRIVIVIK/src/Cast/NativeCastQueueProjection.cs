/*
 * Models snapshots of the native queue and predicts what one edit should turn a snapshot into. An
 * observation copies its rows, play order and items when built, so later changes to the caller's
 * lists do not reach it. A projection starts from an observation and builds a list giving each
 * future row its old row, with appended rows encoded as negative numbers. From that list it
 * derives the expected rows, play order and current index. MatchesResult then checks a later
 * observation against that prediction field by field.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PRIVIVIK.Cast;

/// Immutable source descriptor of one native queue row.
public sealed class NativeCastQueueSource {
    /// <summary>
    /// Both values are stored as given; a null track tag is legal and matches only another null
    /// tag.
    /// </summary>
    public NativeCastQueueSource(string rawUrl, string rawTrackNo) {
        RawUrl = rawUrl;
        RawTrackNo = rawTrackNo;
    }

    public string RawUrl { get; }
    public string RawTrackNo { get; }
}

/// Row descriptors, current row, play order and items observed from the native queue at one moment.
public sealed class NativeCastQueueObservation {
    /// <summary>
    /// Only the three lists are null-checked here; the current index and play order entries are not
    /// bounded.
    /// </summary>
    public NativeCastQueueObservation(string observation, long? queueVersion, int currentIndex,
        IReadOnlyList<NativeCastQueueSource> rows, IReadOnlyList<int> playOrder, int offset,
        IReadOnlyList<CastItem> items) {
        Observation = observation;
        QueueVersion = queueVersion;
        CurrentIndex = currentIndex;
        // Copied into new arrays, so the observation stays fixed when the caller's lists change.
        Rows = Array.AsReadOnly((rows ?? throw new ArgumentNullException(nameof(rows))).ToArray());
        PlayOrder = Array.AsReadOnly((playOrder ?? throw new ArgumentNullException(nameof(playOrder))).ToArray());
        Offset = offset;
        // Items are copied one by one; a null item throws.
        _items = (items ?? throw new ArgumentNullException(nameof(items))).Select(CopyItem).ToArray();
    }

    /// <summary>
    /// MatchesResult rejects a result whose string equals the expected observation's, even if its
    /// rows match.
    /// </summary>
    public string Observation { get; }
    public long? QueueVersion { get; }
    /// <summary>
    /// -1 when no row is current.
    /// </summary>
    public int CurrentIndex { get; }
    public IReadOnlyList<NativeCastQueueSource> Rows { get; }
    public IReadOnlyList<int> PlayOrder { get; }
    public int Offset { get; }

    /// One independently mutable copy of the observed items.
    public IReadOnlyList<CastItem> Items => Array.AsReadOnly(_items.Select(CopyItem).ToArray());

    /// <summary>
    /// Never handed out; every read of Items copies it again, so edits to returned items cannot
    /// reach it.
    /// </summary>
    private readonly CastItem[] _items;

    /// <summary>
    /// A new CastItem is filled field by field, so any property not listed here comes back at its
    /// default.
    /// </summary>
    private static CastItem CopyItem(CastItem item) {
        if (item == null) throw new ArgumentException("A hydrated window cannot contain a null item.", nameof(item));
        // The receiver-assigned identity and occurrence are copied along with the metadata.
        return new CastItem {
            Url = item.Url,
            CueStartMs = item.CueStartMs,
            CueTrack = item.CueTrack,
            Title = item.Title,
            Artist = item.Artist,
            Album = item.Album,
            ArtworkUrl = item.ArtworkUrl,
            ContentType = item.ContentType,
            DurationMs = item.DurationMs,
            StreamUrl = item.StreamUrl,
            ReceiverItemId = item.ReceiverItemId,
            ReceiverOccurrenceToken = item.ReceiverOccurrenceToken,
            MbIndex = item.MbIndex
        };
    }
}

/// Predicts the queue that one append, removal or move turns an observation into.
public sealed class NativeCastQueueProjection {
    /// <summary>
    /// The snapshot the edit applies to; its Observation string must not be blank.
    /// </summary>
    public NativeCastQueueObservation Expected { get; }
    /// Every descriptor appended to the end of the queue.
    public IReadOnlyList<NativeCastQueueSource> AppendRows { get; }
    /// Set only for an append of files whose sources are still unresolved; null for every other projection.
    public IReadOnlyList<string> AppendFileUrls { get; }
    /// <summary>
    /// Set only by Remove; null for appends and moves.
    /// </summary>
    public int? RemoveIndex { get; }
    /// <summary>
    /// The block in the caller's order, which is the order it is reinserted in.
    /// </summary>
    public IReadOnlyList<int> MoveIndices { get; }
    /// <summary>
    /// Row the block goes in front of; null sends the block to the end of both rows and play order.
    /// </summary>
    public int? BeforeIndex { get; }
    /// The old row immediately before the moved block once it is inserted, or -1 when the block starts the queue.
    public int NativeDestinationIndex { get; }
    /// <summary>
    /// Old row for each predicted row; appended row k (0-based) is written -k-1, so 3 observed rows
    /// plus 2 appended give [0,1,2,-1,-2].
    /// </summary>
    public IReadOnlyList<int> OldIndexByNewRow { get; }
    public IReadOnlyList<NativeCastQueueSource> RowsAfter { get; }
    /// <summary>
    /// Play order renumbered to predicted row positions.
    /// </summary>
    public IReadOnlyList<int> PlayOrderAfter { get; }
    /// <summary>
    /// -1 when the observation has no current row.
    /// </summary>
    public int CurrentIndexAfter { get; }

    /// <summary>
    /// moveIndices takes precedence, then removeIndex; with neither, the call is an append.
    /// </summary>
    private NativeCastQueueProjection(NativeCastQueueObservation expected,
        IReadOnlyList<NativeCastQueueSource> appendRows, int? removeIndex,
        IReadOnlyList<int> moveIndices = null, int? beforeIndex = null, bool unresolvedFiles = false) {
        Expected = expected ?? throw new ArgumentNullException(nameof(expected));
        if (string.IsNullOrWhiteSpace(expected.Observation)) throw new ArgumentException("A complete expected native observation is required", nameof(expected));
        // Starts as the identity; each edit rearranges this list and the play order together.
        var oldIndexByNewRow = Enumerable.Range(0, expected.Rows.Count).ToList();
        var playOrderAfter = expected.PlayOrder.ToList();
        if (moveIndices != null) {
            var indices = moveIndices.ToArray();
            var moving = new HashSet<int>(indices);
            var upcoming = new HashSet<int>(expected.PlayOrder);
            // Rows must be distinct, in range, upcoming and not current.
            if (indices.Length == 0 || moving.Count != indices.Length || indices.Any(i => i < 0 || i >= expected.Rows.Count || i == expected.CurrentIndex || !upcoming.Contains(i)))
                throw new ArgumentException("Move must name distinct observed upcoming rows", nameof(moveIndices));
            if (beforeIndex.HasValue && (beforeIndex == expected.CurrentIndex || !upcoming.Contains(beforeIndex.Value) || beforeIndex < 0 || beforeIndex >= expected.Rows.Count || moving.Contains(beforeIndex.Value)))
                throw new ArgumentException("Move anchor must name another observed upcoming row", nameof(beforeIndex));
            MoveIndices = Array.AsReadOnly(indices);
            BeforeIndex = beforeIndex;
            // Example: rows 0..4, current 0, play order [1,2,3,4], Move([3], before 1). Removing
            // gives [0,1,2,4], at is 1, NativeDestinationIndex is 0 and the rows become
            // [0,3,1,2,4]. The play order becomes [3,1,2,4], renumbered below to [1,2,3,4].
            oldIndexByNewRow.RemoveAll(moving.Contains);
            playOrderAfter.RemoveAll(moving.Contains);
            int at = beforeIndex.HasValue ? oldIndexByNewRow.IndexOf(beforeIndex.Value) : oldIndexByNewRow.Count;
            NativeDestinationIndex = at == 0 ? -1 : oldIndexByNewRow[at - 1];
            oldIndexByNewRow.InsertRange(at, indices);
            playOrderAfter.InsertRange(beforeIndex.HasValue ? playOrderAfter.IndexOf(beforeIndex.Value) : playOrderAfter.Count, indices);
        } else if (removeIndex.HasValue) {
            int index = removeIndex.Value;
            if (index < 0 || index >= expected.Rows.Count || index == expected.CurrentIndex || !expected.PlayOrder.Contains(index))
                throw new ArgumentException("Removal must name an observed upcoming row", nameof(removeIndex));
            // A row occurs once in the mapping, but every occurrence is dropped from play order.
            oldIndexByNewRow.Remove(index);
            playOrderAfter.RemoveAll(i => i == index);
        } else {
            if (appendRows == null) throw new ArgumentNullException(nameof(appendRows));
            if (appendRows.Count == 0 || appendRows.Any(r => r == null || string.IsNullOrWhiteSpace(r.RawUrl))) throw new ArgumentException("A nonempty batch of native source descriptors is required", nameof(appendRows));
            AppendRows = Array.AsReadOnly(appendRows.ToArray());
            if (unresolvedFiles) AppendFileUrls = Array.AsReadOnly(AppendRows.Select(r => r.RawUrl).ToArray());
            // Negative codes cannot collide with observed indices, which start at 0.
            var appended = Enumerable.Range(0, AppendRows.Count).Select(i => -i - 1).ToArray();
            oldIndexByNewRow.AddRange(appended);
            playOrderAfter.AddRange(appended);
        }
        RemoveIndex = removeIndex;
        OldIndexByNewRow = oldIndexByNewRow.AsReadOnly();
        // A negative code -k-1 reads AppendRows[k].
        RowsAfter = Array.AsReadOnly(oldIndexByNewRow.Select(i => i >= 0 ? expected.Rows[i] : AppendRows[-i - 1]).ToArray());
        // Inverts the mapping; its keys are distinct because each observed row and each appended
        // slot appears once.
        var newIndex = oldIndexByNewRow.Select((old, at) => new { old, at }).ToDictionary(p => p.old, p => p.at);
        PlayOrderAfter = Array.AsReadOnly(playOrderAfter.Select(i => newIndex[i]).ToArray());
        CurrentIndexAfter = expected.CurrentIndex < 0 ? -1 : newIndex[expected.CurrentIndex];
    }

    /// <summary>
    /// Appends descriptors whose URL and tag are known, so the result can be matched.
    /// </summary>
    public static NativeCastQueueProjection Append(NativeCastQueueObservation expected, IReadOnlyList<NativeCastQueueSource> rows) =>
        new NativeCastQueueProjection(expected, rows, null);
    /// <summary>
    /// Drops one upcoming, non-current row.
    /// </summary>
    public static NativeCastQueueProjection Remove(NativeCastQueueObservation expected, int index) =>
        new NativeCastQueueProjection(expected, null, index);
    /// <summary>
    /// Moves a block of upcoming rows in front of beforeIndex, or to the end when it is null.
    /// </summary>
    public static NativeCastQueueProjection Move(NativeCastQueueObservation expected, IReadOnlyList<int> indices, int? beforeIndex) =>
        new NativeCastQueueProjection(expected, null, null, indices ?? throw new ArgumentNullException(nameof(indices)), beforeIndex);

    /// Append of file URLs whose sources are not yet resolved; such a projection never matches a result.
    public static NativeCastQueueProjection AppendFiles(NativeCastQueueObservation expected, IReadOnlyList<string> urls) =>
        new NativeCastQueueProjection(expected, (urls ?? throw new ArgumentNullException(nameof(urls))).Select(url => new NativeCastQueueSource(url, null)).ToArray(), null, null, null, true);

    /// <summary>
    /// Requires the same row count and current index, each row's URL and tag equal ordinally, and
    /// the play order equal to the prediction.
    /// </summary>
    public bool MatchesResult(NativeCastQueueObservation actual) {
        // An unresolved-file append has no final descriptors to compare.
        if (AppendFileUrls != null) return false;
        if (actual == null || actual.Observation == Expected.Observation) return false;
        if (actual.Rows.Count != RowsAfter.Count || actual.CurrentIndex != CurrentIndexAfter) return false;
        for (int i = 0; i < RowsAfter.Count; i++) {
            var expected = RowsAfter[i];
            var observed = actual.Rows[i];
            if (observed == null || expected == null || observed.RawUrl != expected.RawUrl) return false;
            if (observed.RawTrackNo != expected.RawTrackNo) return false;
        }
        return PlayOrderAfter.SequenceEqual(actual.PlayOrder);
    }
}

/// <summary>
/// Pairs an outcome with the observation it was reached on, which may be null.
/// </summary>
public sealed class NativeCastQueueProjectionResult {
    public NativeCastProjectionOutcome Outcome { get; }
    public NativeCastQueueObservation Observation { get; }
    public NativeCastQueueProjectionResult(NativeCastProjectionOutcome outcome, NativeCastQueueObservation observation = null) { Outcome = outcome; Observation = observation; }
}
