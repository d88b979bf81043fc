/*
 * Keeps one cast session's ordered list of upcoming occurrences and a record of each admitted
 * request, so that a replayed request ID returns its first receipt instead of acting twice. Public
 * methods check their arguments outside the lock and hash the request content into a fingerprint
 * where one is kept. All reading and changing of shared state then happens under _gate through the
 * Locked helpers, and logging runs after the lock is released. A request ID is admitted only when
 * the sequence read from it lies between _admissionFloor and the current _sequence; each accepted
 * request advances _sequence, and each enqueue, console edit or consume advances _revision, which
 * console edits and native batches must quote. When the request or receipt budgets fill, settled
 * records are evicted oldest first and the floor rises; End clears the session but keeps native
 * stop records so a stop can still be replayed and completed.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Collections.Generic;

namespace PRIVIVIK.Cast
{
    /// <summary>
    /// The private Locked helpers, CopyStateFrom and eviction expect to run inside a lock on _gate;
    /// every public member that touches state takes that lock itself.
    /// </summary>
    public sealed class CastCommandQueue
    {
        /// <summary>
        /// Each stored request is tagged with its kind, so replaying an ID through a different
        /// entry point is refused as RequestConflict instead of being treated as a duplicate.
        /// </summary>
        private enum RequestKind
        {
            RemoteEnqueue,
            ConsoleEnqueue,
            ObservedConsoleEnqueue,
            Selection,
            NativeSelection,
            NativeControl,
            ConsoleRemove,
            ConsoleMove,
            PlayNow
        }
        /// <summary>
        /// Holds what an admitted request asked for, so a later call with the same ID can be
        /// compared field by field. Receipt is swapped for a new object, never edited, when a
        /// selection is bound or settled.
        /// </summary>
        private sealed class Request
        {
            public RequestKind Kind;
            public CastQueuePosition Position;
            public long? BeforeOccurrenceId;
            public long ExpectedRevision;
            /// <summary>
            /// Holds the content hash or text key of the request, or null for kinds that keep none
            /// (plain Enqueue, SelectExisting); on replay a null must meet a null.
            /// </summary>
            public string EditFingerprint;
            public CastQueueReceipt Receipt;
        }
        /// <summary>
        /// One shared read-only empty list, used by refusals and by receipts that add no
        /// occurrences.
        /// </summary>
        private static readonly IReadOnlyList<CastQueueOccurrence> Empty =
            Array.AsReadOnly(new CastQueueOccurrence[0]);
        private readonly object _gate = new object();
        /// <summary>
        /// _maxRequests caps stored request records; _maxRetainedOccurrences caps both the budgeted
        /// upcoming occurrences and the occurrences listed in stored receipts.
        /// </summary>
        private readonly int _maxRequests;
        private readonly int _maxRetainedOccurrences;
        private readonly Action<string> _log;
        /// <summary>
        /// The front of the list is the next to play, which is how Next insertion reads it.
        /// </summary>
        private readonly List<CastQueueOccurrence> _upcoming =
            new List<CastQueueOccurrence>();
        /// <summary>
        /// Keyed by the full request ID with ordinal comparison; entries leave only through
        /// eviction in AdmitRequestLocked or through End.
        /// </summary>
        private readonly Dictionary<string, Request> _requests =
            new Dictionary<string, Request>(StringComparer.Ordinal);
        /// <summary>
        /// IDs of still-upcoming occurrences that remote or console callers placed with an
        /// effective Next position. A new Next goes after the last of these, so earlier Next picks
        /// keep their order.
        /// </summary>
        private readonly HashSet<long> _remoteNext = new HashSet<long>();
        private readonly HashSet<long> _consoleNext = new HashSet<long>();
        /// <summary>
        /// Counts accepted requests; each accepted enqueue, edit or selection takes ++_sequence,
        /// and no request ID may carry a sequence above it.
        /// </summary>
        private long _sequence;
        /// <summary>
        /// Lowest request-ID sequence still accepted; eviction raises it with Math.Max, so an ID
        /// whose record was discarded is refused as expired instead of running again.
        /// </summary>
        private long _admissionFloor;
        /// <summary>
        /// Bumped on each enqueue, console edit and consume, so a client quoting an older revision
        /// learns the list changed under it.
        /// </summary>
        private long _revision;
        /// <summary>
        /// Last issued occurrence ID; IDs start at 1 and grow by one, which is why the edit checks
        /// accept only positive IDs.
        /// </summary>
        private long _occurrenceId;
        /// <summary>
        /// Counts upcoming occurrences charged against the cap. Native seed occurrences, those with
        /// IDs up to _unbudgetedSeedEnd, are left out of this count.
        /// </summary>
        private int _retainedOccurrences;
        /// <summary>
        /// Counts occurrences listed in stored receipts; eviction lowers it as records are removed.
        /// </summary>
        private int _receiptOccurrences;
        private long _unbudgetedSeedEnd;
        private bool _ended;
        private CastRemoteQueuePolicy _remotePolicy;
        public string SessionId { get; }
        /// <summary>
        /// A request ID whose sequence is greater than this value is refused as RequestInvalid.
        /// </summary>
        public long AdmissionSequence
        {
            get { lock (_gate) return _sequence; }
        }
        /// <summary>
        /// Revision, sequence and a copy of the list are read under one lock, so they describe the
        /// same moment, and the copy does not change when the queue does later.
        /// </summary>
        public CastQueueSnapshot Snapshot
        {
            get
            {
                lock (_gate)
                    return new CastQueueSnapshot(_revision, _sequence,
                        new List<CastQueueOccurrence>(_upcoming).AsReadOnly());
            }
        }

        /// <summary>
        /// Runs apply against a private copy of the queue and commits the copy's state only when
        /// apply returns Accepted, so a batch that fails part way leaves this queue unchanged.
        /// Session, ended flag and revision are checked first. The callback runs while _gate is
        /// held, so other callers wait until the batch finishes. The copy has no log delegate, so
        /// calls inside the batch write no log lines.
        /// </summary>
        internal CastQueueDecision ApplyNativeBatch(string sessionId, long expectedRevision,
            Func<CastCommandQueue, CastQueueDecision> apply)
        {
            if (apply == null) throw new ArgumentNullException("apply");
            CastQueueDecision result;
            lock (_gate)
            {
                if (sessionId != SessionId) return CastQueueDecision.SessionMismatch;
                if (_ended) return CastQueueDecision.Ended;
                if (expectedRevision != _revision) return CastQueueDecision.RevisionChanged;
                // The empty list and the Fifo policy given here are overwritten by CopyStateFrom
                // on the next line; the copy has its own separate _gate.
                var working = new CastCommandQueue(SessionId, Array.Empty<string>(),
                    _maxRequests, _maxRetainedOccurrences, null, CastRemoteQueuePolicy.Fifo);
                working.CopyStateFrom(this);
                result = apply(working);
                // For any other decision the copy is dropped, along with any sequence numbers it
                // advanced and any request IDs it admitted.
                if (result == CastQueueDecision.Accepted) CopyStateFrom(working);
            }
            Log("cast commands: native observation batch=" + result);
            return result;
        }
        /// <summary>
        /// Copies each field a batch can change. Request records are cloned because
        /// BindNativeSelection, CompleteSelection and SettlePlayNow replace Receipt on the record,
        /// and a shared record would let a discarded batch alter this queue.
        /// </summary>
        private void CopyStateFrom(CastCommandQueue other)
        {
            // Only the list is rebuilt; the occurrence objects themselves are shared between the
            // two queues.
            _upcoming.Clear();
            _upcoming.AddRange(other._upcoming);
            _requests.Clear();
            foreach (var kv in other._requests)
            {
                Request r = kv.Value;
                _requests.Add(kv.Key, new Request
                {
                    Kind = r.Kind,
                    Position = r.Position,
                    BeforeOccurrenceId = r.BeforeOccurrenceId,
                    ExpectedRevision = r.ExpectedRevision,
                    EditFingerprint = r.EditFingerprint,
                    Receipt = r.Receipt
                });
            }
            _remoteNext.Clear();
            _remoteNext.UnionWith(other._remoteNext);
            _consoleNext.Clear();
            _consoleNext.UnionWith(other._consoleNext);
            _sequence = other._sequence;
            _revision = other._revision;
            _occurrenceId = other._occurrenceId;
            _admissionFloor = other._admissionFloor;
            _unbudgetedSeedEnd = other._unbudgetedSeedEnd;
            _retainedOccurrences = other._retainedOccurrences;
            _ended = other._ended;
            _remotePolicy = other._remotePolicy;
            _receiptOccurrences = other._receiptOccurrences;
        }
        /// <summary>
        /// Removes the listed occurrences as one request; if any of them is no longer upcoming, the
        /// whole batch is refused.
        /// </summary>
        public CastQueueReceipt RemoveFromConsole(string sessionId, string requestId,
            long expectedRevision, IReadOnlyList<long> occurrenceIds)
        {
            return EditFromConsole(sessionId, requestId, expectedRevision,
                occurrenceIds, null, false);
        }
        /// <summary>
        /// Moves the listed occurrences, in the order given, to sit before beforeOccurrenceId, or
        /// to the end of the list when it is null.
        /// </summary>
        public CastQueueReceipt MoveFromConsole(string sessionId, string requestId,
            long expectedRevision, IReadOnlyList<long> occurrenceIds,
            long? beforeOccurrenceId)
        {
            return EditFromConsole(sessionId, requestId, expectedRevision,
                occurrenceIds, beforeOccurrenceId, true);
        }
        /// <summary>
        /// The IDs are copied into an array before the lock, so later changes to the caller's list
        /// cannot change what is hashed and applied. The anchor may not be one of the moved IDs,
        /// because those are removed before the anchor is looked up.
        /// </summary>
        private CastQueueReceipt EditFromConsole(string sessionId, string requestId,
            long expectedRevision, IReadOnlyList<long> occurrenceIds,
            long? beforeOccurrenceId, bool move)
        {
            RequireId(sessionId, "sessionId");
            RequireId(requestId, "requestId");
            if (expectedRevision < 0L) throw new ArgumentOutOfRangeException("expectedRevision");
            if (occurrenceIds == null || occurrenceIds.Count == 0)
                throw new ArgumentException("A nonempty occurrence batch is required.", "occurrenceIds");
            long[] ids = new long[occurrenceIds.Count];
            var selected = new HashSet<long>();
            for (int i = 0; i < ids.Length; i++)
            {
                ids[i] = occurrenceIds[i];
                // selected.Add returns false on a repeat, so a batch such as [4,7,4] is rejected
                // here.
                if (ids[i] <= 0L || !selected.Add(ids[i]))
                    throw new ArgumentException("Occurrence IDs must be positive and distinct.", "occurrenceIds");
            }
            if (beforeOccurrenceId.HasValue && (beforeOccurrenceId.Value <= 0L || selected.Contains(beforeOccurrenceId.Value)))
                throw new ArgumentException("The anchor must name a separate occurrence.", "beforeOccurrenceId");
            CastQueueReceipt result;
            lock (_gate)
                result = EditLocked(sessionId, requestId, expectedRevision, ids,
                    beforeOccurrenceId, move);
            Log("cast commands: console " + (move ? "move" : "remove") +
                " result=" + result.Decision + " sequence=" + result.Sequence +
                " count=" + ids.Length);
            return result;
        }
        /// <summary>
        /// Order of checks: session and end state, then replay of a known ID, then ID validity and
        /// expected revision, then that every target and the anchor are present, and only then
        /// admission. A refused edit therefore stores nothing and takes no sequence. A replay
        /// returns the first receipt even if the revision has moved since.
        /// </summary>
        private CastQueueReceipt EditLocked(string sessionId, string requestId,
            long expectedRevision, long[] ids, long? beforeOccurrenceId, bool move)
        {
            if (SessionId != sessionId) return Refuse(CastQueueDecision.SessionMismatch);
            if (_ended) return Refuse(CastQueueDecision.Ended);
            var kind = move ? RequestKind.ConsoleMove : RequestKind.ConsoleRemove;
            // The IDs are hashed as raw 8-byte values in the order given, so [3,5] and [5,3] are
            // different edits; order matters because a move inserts the block in that order.
            // checked makes an oversized byte count throw instead of wrapping.
            var bytes = new byte[checked(ids.Length * 8)];
            Buffer.BlockCopy(ids, 0, bytes, 0, bytes.Length);
            string fingerprint;
            using (var sha = System.Security.Cryptography.SHA256.Create())
                fingerprint = Convert.ToBase64String(sha.ComputeHash(bytes));
            // A known ID is a duplicate only if kind, expected revision, anchor and ID fingerprint
            // all match; any difference is a RequestConflict.
            if (_requests.TryGetValue(requestId, out Request previous))
            {
                if (previous.Kind != kind || previous.ExpectedRevision != expectedRevision ||
                    previous.BeforeOccurrenceId != beforeOccurrenceId || previous.EditFingerprint != fingerprint)
                    return Refuse(CastQueueDecision.RequestConflict);
                return new CastQueueReceipt(CastQueueDecision.Duplicate, previous.Receipt.Sequence,
                    previous.Receipt.Occurrences);
            }
            var admission = ValidateRequestLocked(requestId);
            if (admission != CastQueueDecision.Accepted) return Refuse(admission);
            if (_revision != expectedRevision) return Refuse(CastQueueDecision.RevisionChanged);
            // An ID lookup over the current list lets each target be checked without scanning the
            // list once per ID.
            var occurrences = new Dictionary<long, CastQueueOccurrence>();
            foreach (var o in _upcoming) occurrences.Add(o.Id, o);
            var movedOccurrences = new List<CastQueueOccurrence>(ids.Length);
            foreach (long id in ids)
            {
                // A target that is no longer upcoming (consumed or removed by another request)
                // refuses the whole edit with AnchorChanged before anything changes.
                if (!occurrences.TryGetValue(id, out CastQueueOccurrence occurrence))
                    return Refuse(CastQueueDecision.AnchorChanged);
                movedOccurrences.Add(occurrence);
            }
            if (beforeOccurrenceId.HasValue && !occurrences.ContainsKey(beforeOccurrenceId.Value))
                return Refuse(CastQueueDecision.AnchorChanged);
            // Only a complete, sendable edit may consume the bounded request ID.
            var admitted = AdmitRequestLocked(requestId);
            if (admitted != CastQueueDecision.Accepted) return Refuse(admitted);
            var edited = new HashSet<long>(ids);
            // All targets leave the list first and the anchor index is found afterwards. With
            // [A,B,C,D], moving [D,A] before C leaves [B,C], finds C at index 1 and gives
            // [B,D,A,C].
            _upcoming.RemoveAll(item => edited.Contains(item.Id));
            if (move)
            {
                // FindIndex cannot return -1 here: the anchor was checked present and is not among
                // the removed IDs.
                int insert = beforeOccurrenceId.HasValue
                    ? _upcoming.FindIndex(item => item.Id == beforeOccurrenceId.Value)
                    : _upcoming.Count;
                _upcoming.InsertRange(insert, movedOccurrences);
            }
            else
            {
                // Removed occurrences leave both Next sets and, if they are budgeted, free a slot.
                // A move keeps their Next membership.
                foreach (long id in ids)
                {
                    _remoteNext.Remove(id);
                    _consoleNext.Remove(id);
                    if (id > _unbudgetedSeedEnd) _retainedOccurrences--;
                }
            }
            // The revision bump makes any other client that quotes the old revision get
            // RevisionChanged. The receipt lists no occurrences.
            _revision++;
            var receipt = new CastQueueReceipt(CastQueueDecision.Accepted,
                ++_sequence, Empty);
            _requests.Add(requestId, new Request
            {
                Kind = kind,
                ExpectedRevision = expectedRevision,
                EditFingerprint = fingerprint,
                BeforeOccurrenceId = beforeOccurrenceId,
                Receipt = receipt
            });
            return receipt;
        }
        /// <summary>
        /// Builds a queue that mirrors a native observation: one occurrence per row returned by
        /// NativeUpcomingIndices, each with no track key and a reference to the observed row. The
        /// seed gets IDs 1..n and is marked unbudgeted through _unbudgetedSeedEnd, so it neither
        /// counts toward nor is limited by maxAcceptedOccurrences. That value becomes the
        /// instance's retained-occurrence cap.
        /// </summary>
        public static CastCommandQueue FromNativeObservation(string sessionId,
            NativeCastQueueObservation observation, int maxRequests = 4096,
            int maxAcceptedOccurrences = 10000, Action<string> log = null,
            CastRemoteQueuePolicy remotePolicy = CastRemoteQueuePolicy.Fifo)
        {
            var indices = NativeUpcomingIndices(observation);
            var queue = new CastCommandQueue(sessionId, Array.Empty<string>(), maxRequests,
                maxAcceptedOccurrences, log, remotePolicy);
            foreach (int index in indices)
                queue._upcoming.Add(new CastQueueOccurrence(++queue._occurrenceId, null,
                    new CastNativeSourceReference(observation.Observation, index,
                        observation.Rows[index])));
            // Consume and console removal compare IDs to this bound, so only occurrences added
            // later change _retainedOccurrences.
            queue._unbudgetedSeedEnd = queue._occurrenceId;
            queue.Log("cast commands: imported native upcoming count=" + indices.Count);
            return queue;
        }

        /// <summary>
        /// Checks the observation, then returns each row index of PlayOrder once, in first-seen
        /// order, skipping the current row. When CurrentIndex is -1 the play order is still checked
        /// but the result is empty. Example: four rows, CurrentIndex 1 and PlayOrder [2,1,3,0,3]
        /// give [2,3,0].
        /// </summary>
        private static List<int> NativeUpcomingIndices(NativeCastQueueObservation observation)
        {
            if (observation == null) throw new ArgumentNullException("observation");
            if (string.IsNullOrWhiteSpace(observation.Observation))
                throw new ArgumentException("A native observation token is required.", "observation");
            // -1 is allowed and means there is no current row.
            if (observation.CurrentIndex < -1 || observation.CurrentIndex >= observation.Rows.Count)
                throw new ArgumentException("Native current index is outside the physical list.", "observation");
            foreach (NativeCastQueueSource row in observation.Rows)
                if (row == null || string.IsNullOrWhiteSpace(row.RawUrl))
                    throw new ArgumentException("Native physical rows must have readable source URLs.", "observation");
            var indices = new List<int>();
            var consumed = new HashSet<int>();
            if (observation.CurrentIndex >= 0) consumed.Add(observation.CurrentIndex);
            foreach (int index in observation.PlayOrder)
            {
                if (index < 0 || index >= observation.Rows.Count)
                    throw new ArgumentException("Native play order names a row outside the physical list.", "observation");
                // consumed starts with the current row, so the current row and any repeated index
                // are skipped.
                if (observation.CurrentIndex >= 0 && consumed.Add(index)) indices.Add(index);
            }
            return indices;
        }

        /// <summary>
        /// Returns a copy, so callers can enumerate it without holding the lock.
        /// </summary>
        public IReadOnlyList<CastQueueOccurrence> Upcoming
        {
            get { lock (_gate) return new List<CastQueueOccurrence>(_upcoming).AsReadOnly(); }
        }
        public CastRemoteQueuePolicy RemotePolicy
        {
            get { lock (_gate) return _remotePolicy; }
        }
        /// <summary>
        /// Changes how later remote enqueues are placed. Occurrences already queued stay where they
        /// are, earlier receipts keep the policy they recorded, and the revision does not change.
        /// </summary>
        public bool SetRemotePolicy(string sessionId, CastRemoteQueuePolicy policy)
        {
            RequireId(sessionId, "sessionId");
            RequirePolicy(policy);
            CastQueueDecision result;
            lock (_gate)
            {
                result = !string.Equals(SessionId, sessionId, StringComparison.Ordinal) ? CastQueueDecision.SessionMismatch
                    : _ended ? CastQueueDecision.Ended : CastQueueDecision.Accepted;
                if (result == CastQueueDecision.Accepted) _remotePolicy = policy;
            }
            Log("cast commands: remote policy=" + policy + " result=" + result);
            return result == CastQueueDecision.Accepted;
        }
        /// <summary>
        /// Initial keys become occurrences 1..n and count against maxRetainedOccurrences, unlike
        /// the native seed in FromNativeObservation. An empty initial list is allowed here,
        /// although each enqueue needs at least one key.
        /// </summary>
        public CastCommandQueue(string sessionId, IReadOnlyList<string> initialUpcoming,
            int maxRequests = 4096, int maxRetainedOccurrences = 10000, Action<string> log = null,
            CastRemoteQueuePolicy remotePolicy = CastRemoteQueuePolicy.Fifo)
        {
            RequireId(sessionId, "sessionId");
            RequirePolicy(remotePolicy);
            if (maxRequests < 1) throw new ArgumentOutOfRangeException("maxRequests");
            if (maxRetainedOccurrences < 1)
                throw new ArgumentOutOfRangeException("maxRetainedOccurrences");
            var keys = CopyKeys(initialUpcoming, true);
            if (keys.Length > maxRetainedOccurrences)
                throw new ArgumentException("Initial queue exceeds the occurrence limit.", "initialUpcoming");
            SessionId = sessionId;
            _maxRequests = maxRequests;
            _maxRetainedOccurrences = maxRetainedOccurrences;
            _log = log;
            _remotePolicy = remotePolicy;
            foreach (var key in keys)
                _upcoming.Add(new CastQueueOccurrence(++_occurrenceId, key));
            _retainedOccurrences = keys.Length;
        }
        /// <summary>
        /// Enqueues remote sources by key and also fingerprints each source's URL and cue fields,
        /// so a replay with the same keys but different media is a RequestConflict. With allowNew
        /// false, a replay of an admitted ID still returns its Duplicate receipt, but a new ID gets
        /// AdmissionClosed.
        /// </summary>
        public CastQueueReceipt EnqueueSources(string sessionId, string requestId,
            CastQueuePosition position, IReadOnlyList<CastQueueSource> sources,
            bool allowNew = true)
        {
            RequireId(sessionId, "sessionId");
            RequireId(requestId, "requestId");
            if (position != CastQueuePosition.Next && position != CastQueuePosition.Last)
                throw new ArgumentOutOfRangeException("position");
            if (sources == null || sources.Count == 0)
                throw new ArgumentException("A nonempty source batch is required", "sources");
            var keys = new string[sources.Count];
            string fingerprint;
            using (var stream = new MemoryStream())
            {
                // leaveOpen keeps the stream usable for ToArray after the writer is disposed and
                // flushed. BinaryWriter writes each string with a length prefix, so adjacent
                // fields cannot run together in the hash.
                using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
                {
                    for (int i = 0; i < keys.Length; i++)
                    {
                        // A null entry throws before the lock is taken, so nothing is admitted for
                        // a partly invalid batch.
                        CastQueueSource source = sources[i] ?? throw new ArgumentException("Every source is required", "sources");
                        keys[i] = source.Key;
                        writer.Write(source.Url);
                        writer.Write(source.CueTrack);
                        writer.Write(source.CueStartMs);
                        writer.Write(source.CueDurationMs);
                    }
                }
                using (var sha = System.Security.Cryptography.SHA256.Create())
                    fingerprint = Convert.ToBase64String(sha.ComputeHash(stream.ToArray()));
            }
            CastQueueReceipt result;
            lock (_gate)
                result = EnqueueLocked(sessionId, requestId, position, keys,
                    RequestKind.RemoteEnqueue, null, null, fingerprint, allowNew);
            Log("cast commands: source " + result.Decision +
                " sequence=" + result.Sequence +
                " count=" + result.Occurrences.Count);
            return result;
        }
        /// <summary>
        /// Remote enqueue by track key alone, with a null fingerprint. Replaying an EnqueueSources
        /// request ID through this method is therefore a RequestConflict, and so is the reverse.
        /// </summary>
        public CastQueueReceipt Enqueue(string sessionId, string requestId,
            CastQueuePosition position, IReadOnlyList<string> trackKeys)
        {
            RequireId(sessionId, "sessionId");
            RequireId(requestId, "requestId");
            if (position != CastQueuePosition.Next && position != CastQueuePosition.Last)
                throw new ArgumentOutOfRangeException("position");
            string[] keys = CopyKeys(trackKeys, false);
            CastQueueReceipt result;
            lock (_gate)
                result = EnqueueLocked(sessionId, requestId, position, keys,
                    RequestKind.RemoteEnqueue, null);
            Log("cast commands: " + result.Decision + " sequence=" +
                result.Sequence + " count=" + result.Occurrences.Count +
                " policy=" + result.RemotePolicy + " effectivePosition=" +
                result.EffectivePosition);
            return result;
        }
        /// <summary>
        /// Console enqueue, which ignores the remote policy. Next with an anchor inserts directly
        /// before that occurrence; Next without an anchor goes after the last console Next item,
        /// ahead of remote Next items.
        /// </summary>
        public CastQueueReceipt EnqueueFromConsole(string sessionId, string requestId,
            CastQueuePosition position, long? beforeOccurrenceId, IReadOnlyList<string> trackKeys)
        {
            RequireId(sessionId, "sessionId");
            RequireId(requestId, "requestId");
            if (position != CastQueuePosition.Next && position != CastQueuePosition.Last)
                throw new ArgumentOutOfRangeException("position");
            if (beforeOccurrenceId.HasValue && beforeOccurrenceId.Value <= 0L)
                throw new ArgumentOutOfRangeException("beforeOccurrenceId");
            if (position == CastQueuePosition.Last && beforeOccurrenceId.HasValue)
                throw new ArgumentException("Last does not take an insertion anchor.", "beforeOccurrenceId");
            string[] keys = CopyKeys(trackKeys, false);
            CastQueueReceipt result;
            lock (_gate)
                result = EnqueueLocked(sessionId, requestId, position, keys,
                    RequestKind.ConsoleEnqueue, beforeOccurrenceId);
            Log("cast commands: console=" + result.Decision +
                " sequence=" + result.Sequence + " count=" + result.Occurrences.Count +
                " position=" + position + " before=" + beforeOccurrenceId);
            return result;
        }
        /// <summary>
        /// Adds rows from a native observation. physicalIndices must appear in the same relative
        /// order as NativeUpcomingIndices returns them, each at most once. The resulting
        /// occurrences carry null track keys and a native reference; an anchor makes the position
        /// Next, otherwise it is Last.
        /// </summary>
        public CastQueueReceipt EnqueueObservedFromConsole(string sessionId, string requestId,
            NativeCastQueueObservation observation, IReadOnlyList<int> physicalIndices,
            long? beforeOccurrenceId)
        {
            RequireId(sessionId, "sessionId");
            RequireId(requestId, "requestId");
            if (beforeOccurrenceId.HasValue && beforeOccurrenceId.Value <= 0L)
                throw new ArgumentOutOfRangeException("beforeOccurrenceId");
            if (physicalIndices == null)
                throw new ArgumentNullException("physicalIndices");
            if (physicalIndices.Count == 0)
                throw new ArgumentException("A nonempty native batch is required.", "physicalIndices");
            var expected = NativeUpcomingIndices(observation);
            var references = new CastNativeSourceReference[physicalIndices.Count];
            int expectedCursor = 0;
            // The cursor only moves forward. With expected [2,3,0], the batch [3,0] passes, but
            // [0,3] fails because the search for 3 starts after 0.
            for (int slot = 0; slot < references.Length; slot++)
            {
                int index = physicalIndices[slot];
                while (expectedCursor < expected.Count && expected[expectedCursor] != index) expectedCursor++;
                // Reaching the end means the index is not among the remaining expected rows: it is
                // out of order, repeated, or not upcoming at all.
                if (expectedCursor == expected.Count)
                    throw new ArgumentException("Native additions must follow observed upcoming order without repeated rows.", "physicalIndices");
                expectedCursor++;
                references[slot] = new CastNativeSourceReference(observation.Observation, index,
                    observation.Rows[index]);
            }
            // Anchored additions become Next, so EnqueueLocked also records them in _consoleNext.
            var position = beforeOccurrenceId.HasValue ? CastQueuePosition.Next : CastQueuePosition.Last;
            CastQueueReceipt result;
            lock (_gate)
                result = EnqueueLocked(sessionId, requestId, position, new string[references.Length],
                    RequestKind.ObservedConsoleEnqueue, beforeOccurrenceId, references);
            Log("cast commands: observed console=" + result.Decision +
                " sequence=" + result.Sequence + " count=" + result.Occurrences.Count +
                " before=" + beforeOccurrenceId);
            return result;
        }
        /// <summary>
        /// Selects a known item for a given observed row. The fingerprint ties the request ID to
        /// that row, so a replay naming another row conflicts.
        /// </summary>
        public CastQueueReceipt SelectNativeExisting(string sessionId, string requestId,
            string observation, int physicalIndex, int itemId)
        {
            ValidateSelection(sessionId, requestId, itemId);
            return SelectExistingCore(sessionId, requestId, itemId, RequestKind.NativeSelection,
                NativeSelectionFingerprint(observation, physicalIndex));
        }
        /// <summary>
        /// Records a native selection before the item ID is known. itemId 0 skips the item
        /// comparison on replay, and BindNativeSelection fills the item in later; until then
        /// CompleteSelection refuses Acknowledged.
        /// </summary>
        public CastQueueReceipt ReserveNativeSelection(string sessionId, string requestId,
            string observation, int physicalIndex)
        {
            RequireId(sessionId, "sessionId");
            RequireId(requestId, "requestId");
            return SelectExistingCore(sessionId, requestId, 0, RequestKind.NativeSelection,
                NativeSelectionFingerprint(observation, physicalIndex));
        }
        /// <summary>
        /// Sets the item ID once on a pending, unbound native selection and keeps its sequence.
        /// Returns false for an unknown ID, another kind, an ended or different session, an item
        /// already bound, or an outcome that has left Pending.
        /// </summary>
        public bool BindNativeSelection(string sessionId, string requestId, int itemId)
        {
            ValidateSelection(sessionId, requestId, itemId);
            lock (_gate)
            {
                if (_ended || SessionId != sessionId ||
                    !_requests.TryGetValue(requestId, out Request request) ||
                    request.Kind != RequestKind.NativeSelection ||
                    request.Receipt.SelectedItemId != 0 ||
                    request.Receipt.SelectionOutcome != CastSelectionOutcome.Pending)
                    return false;
                CastQueueReceipt old = request.Receipt;
                request.Receipt = new CastQueueReceipt(old.Decision, old.Sequence,
                    Empty, null, null, itemId, CastSelectionOutcome.Pending);
                return true;
            }
        }
        /// <summary>
        /// Returns the stored receipt as Duplicate, a refusal, or null when the ID is valid but has
        /// no record yet.
        /// </summary>
        public CastQueueReceipt FindNativeSelection(string sessionId, string requestId,
            string observation, int physicalIndex)
        {
            RequireId(sessionId, "sessionId");
            RequireId(requestId, "requestId");
            string fingerprint = NativeSelectionFingerprint(observation, physicalIndex);
            // Revalidate under the same gate that applies the selection. The caller does
            // not hold the queue lock between reading the native values and dispatching.
            lock (_gate)
                return FindSelectionLocked(sessionId, requestId, null,
                    RequestKind.NativeSelection, fingerprint);
        }
        /// <summary>
        /// The token length is prefixed so a token containing ':' cannot collide with another:
        /// token "ab" and index 3 give "2:ab:3".
        /// </summary>
        private static string NativeSelectionFingerprint(string observation, int physicalIndex)
        {
            RequireId(observation, "observation");
            if (physicalIndex < 0) throw new ArgumentOutOfRangeException("physicalIndex");
            return observation.Length.ToString(CultureInfo.InvariantCulture) + ":" +
                observation + ":" + physicalIndex.ToString(CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Lookup only; no item comparison is made, so any bound item matches.
        /// </summary>
        public CastQueueReceipt FindNativeControl(string sessionId, string requestId,
            string action, long positionMs, int expectedItemId = 0)
        {
            RequireId(sessionId, "sessionId");
            RequireId(requestId, "requestId");
            lock (_gate)
                return FindSelectionLocked(sessionId, requestId, null, RequestKind.NativeControl,
                    NativeControlFingerprint(action, positionMs, expectedItemId));
        }
        /// <summary>
        /// Records a native pause, seek or stop against itemId. A replay must name the same action,
        /// position, expected item and item.
        /// </summary>
        public CastQueueReceipt SelectNativeControl(string sessionId, string requestId,
            string action, long positionMs, int itemId, int expectedItemId = 0)
        {
            ValidateSelection(sessionId, requestId, itemId);
            return SelectExistingCore(sessionId, requestId, itemId, RequestKind.NativeControl,
                NativeControlFingerprint(action, positionMs, expectedItemId));
        }
        /// <summary>
        /// Only seek carries numbers: its position must be at least 0 and its expected item
        /// positive, while pause and stop must pass 0 for both. A seek to 1500 ms expecting item 7
        /// gives "seek:1500:7".
        /// </summary>
        private static string NativeControlFingerprint(string action, long positionMs,
            int expectedItemId)
        {
            if (action != "pause" && action != "seek" && action != "stop")
                throw new ArgumentOutOfRangeException("action");
            if (positionMs < 0L || ((action != "seek") && positionMs != 0L))
                throw new ArgumentOutOfRangeException("positionMs");
            if ((action == "seek" && expectedItemId <= 0) ||
                (action != "seek" && expectedItemId != 0))
                throw new ArgumentOutOfRangeException("expectedItemId");
            return action + ":" + positionMs.ToString(CultureInfo.InvariantCulture) +
                ":" + expectedItemId.ToString(CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Lookup only; null means the ID is valid and unused.
        /// </summary>
        public CastQueueReceipt FindPlayNow(string sessionId, string requestId, string url,
            int cueTrack, long cueStartMs, long cueDurMs)
        {
            RequireId(sessionId, "sessionId");
            RequireId(requestId, "requestId");
            string fingerprint = PlayNowFingerprint(url, cueTrack, cueStartMs, cueDurMs);
            lock (_gate)
                return FindSelectionLocked(sessionId, requestId, null,
                    RequestKind.PlayNow, fingerprint);
        }
        /// <summary>
        /// Records a play-now request with no item yet. SettlePlayNow later sets the outcome and
        /// the item.
        /// </summary>
        public CastQueueReceipt SelectPlayNow(string sessionId, string requestId, string url,
            int cueTrack, long cueStartMs, long cueDurMs)
        {
            RequireId(sessionId, "sessionId");
            RequireId(requestId, "requestId");
            return SelectExistingCore(sessionId, requestId, 0, RequestKind.PlayNow,
                PlayNowFingerprint(url, cueTrack, cueStartMs, cueDurMs));
        }
        /// <summary>
        /// Allowed moves are Pending or Uncertain to Acknowledged or Refused, and Acknowledged with
        /// item 0 to Acknowledged with a positive item; Refused must carry item 0. An Acknowledged
        /// settle with item 0 is still not settled for eviction until an item arrives. Returns
        /// false, and logs nothing, for an unknown ID, another kind, an ended queue or another
        /// session.
        /// </summary>
        public bool SettlePlayNow(string sessionId, string requestId,
            CastSelectionOutcome outcome, int itemId)
        {
            if (outcome != CastSelectionOutcome.Acknowledged &&
                outcome != CastSelectionOutcome.Refused)
                throw new ArgumentOutOfRangeException("outcome");
            if (itemId < 0 || outcome == CastSelectionOutcome.Refused && itemId != 0)
                throw new ArgumentOutOfRangeException("itemId");
            bool settled;
            lock (_gate)
            {
                Request request = null;
                // requestId is not checked earlier, so the null test keeps TryGetValue from
                // throwing. && binds tighter than ||, so the last alternative needs all four of
                // its conditions.
                settled = !_ended && SessionId == sessionId && requestId != null &&
                    _requests.TryGetValue(requestId, out request) &&
                    request.Kind == RequestKind.PlayNow &&
                    (request.Receipt.SelectionOutcome == CastSelectionOutcome.Pending ||
                     request.Receipt.SelectionOutcome == CastSelectionOutcome.Uncertain ||
                     request.Receipt.SelectionOutcome == CastSelectionOutcome.Acknowledged &&
                     request.Receipt.SelectedItemId == 0 && outcome == CastSelectionOutcome.Acknowledged &&
                     itemId > 0);
                if (settled)
                {
                    CastQueueReceipt old = request.Receipt;
                    request.Receipt = new CastQueueReceipt(old.Decision, old.Sequence,
                        Empty, null, null, itemId, outcome);
                }
            }
            if (settled)
                Log("cast commands: play now outcome=" + outcome + " itemId=" + itemId);
            return settled;
        }
        /// <summary>
        /// The source is built through CastQueueSource and its Url and cue fields are used. The URL
        /// length prefix stops a ':' inside the URL from shifting the fields after it.
        /// </summary>
        private static string PlayNowFingerprint(string url, int cueTrack,
            long cueStartMs, long cueDurMs)
        {
            var source = new CastQueueSource(url, cueTrack, cueStartMs, cueDurMs);
            var c = CultureInfo.InvariantCulture;
            return source.Url.Length.ToString(c) + ":" + source.Url + ":" +
                source.CueTrack.ToString(c) + ":" + source.CueStartMs.ToString(c) + ":" +
                source.CueDurationMs.ToString(c);
        }
        /// <summary>
        /// Plain selection of an existing item, with no fingerprint; a replay must name the same
        /// item.
        /// </summary>
        public CastQueueReceipt SelectExisting(string sessionId, string requestId, int itemId)
        {
            ValidateSelection(sessionId, requestId, itemId);
            return SelectExistingCore(sessionId, requestId, itemId, RequestKind.Selection, null);
        }
        /// <summary>
        /// A stored ID returns its Duplicate or conflict receipt, and an invalid or expired ID
        /// returns its refusal. Only a fresh valid ID is admitted, possibly after evicting settled
        /// records, and it is stored as Pending with the next sequence. Native selections and
        /// play-now requests passed with itemId 0 match a stored record whatever item it has bound
        /// since.
        /// </summary>
        private CastQueueReceipt SelectExistingCore(string sessionId, string requestId,
            int itemId, RequestKind kind, string fingerprint)
        {
            CastQueueReceipt receipt;
            lock (_gate)
            {
                receipt = FindSelectionLocked(sessionId, requestId,
                    (kind == RequestKind.NativeSelection || kind == RequestKind.PlayNow) && itemId == 0
                        ? (int?)null : itemId,
                    kind, fingerprint);
                if (receipt == null)
                {
                    var admission = AdmitRequestLocked(requestId);
                    if (admission != CastQueueDecision.Accepted)
                    {
                        receipt = Refuse(admission);
                    }
                    else
                    {
                        receipt = new CastQueueReceipt(CastQueueDecision.Accepted, ++_sequence, Empty,
                            null, null, itemId, CastSelectionOutcome.Pending);
                        _requests.Add(requestId, new Request
                        {
                            Kind = kind,
                            Receipt = receipt,
                            EditFingerprint = fingerprint
                        });
                    }
                }
            }
            Log("cast commands: selection=" + receipt.Decision +
                " sequence=" + receipt.Sequence + " itemId=" + itemId);
            return receipt;
        }
        /// <summary>
        /// Looks up a plain selection; the stored item must equal itemId or the result is
        /// RequestConflict.
        /// </summary>
        public CastQueueReceipt FindSelection(string sessionId, string requestId, int itemId)
        {
            ValidateSelection(sessionId, requestId, itemId);
            lock (_gate)
                return FindSelectionLocked(sessionId, requestId, itemId);
        }
        /// <summary>
        /// Returns null only for a valid request ID that has no record, which is the signal callers
        /// use to admit it. Once ended, only stored native stop requests still answer; any other ID
        /// gets Ended. A match returns a Duplicate copy carrying the current item and outcome, so
        /// callers see settlement that happened after their first call.
        /// </summary>
        private CastQueueReceipt FindSelectionLocked(string sessionId, string requestId,
            int? itemId, RequestKind kind = RequestKind.Selection, string fingerprint = null)
        {
            if (!string.Equals(SessionId, sessionId, StringComparison.Ordinal))
                return Refuse(CastQueueDecision.SessionMismatch);
            if (!_requests.TryGetValue(requestId, out Request request))
            {
                if (_ended) return Refuse(CastQueueDecision.Ended);
                var admission = ValidateRequestLocked(requestId);
                return admission != CastQueueDecision.Accepted ? Refuse(admission) : null;
            }
            if (_ended &&
                !IsNativeStop(request)) return Refuse(CastQueueDecision.Ended);
            CastQueueReceipt receipt = request.Receipt;
            if (request.Kind != kind ||
                request.EditFingerprint != fingerprint ||
                (itemId.HasValue && receipt.SelectedItemId != itemId))
                return Refuse(CastQueueDecision.RequestConflict);
            return new CastQueueReceipt(CastQueueDecision.Duplicate, receipt.Sequence, Empty,
                null, null, receipt.SelectedItemId, receipt.SelectionOutcome);
        }
        /// <summary>
        /// Moves a Pending request to a final outcome, once. Returns false for an unknown ID, a
        /// request no longer Pending, another session, or an ended queue unless the request is a
        /// native stop. An unbound native selection cannot be Acknowledged, because its receipt
        /// would name no item.
        /// </summary>
        public bool CompleteSelection(string sessionId, string requestId,
            CastSelectionOutcome outcome)
        {
            if (outcome != CastSelectionOutcome.Acknowledged &&
                outcome != CastSelectionOutcome.Uncertain &&
                outcome != CastSelectionOutcome.Refused)
                throw new ArgumentOutOfRangeException("outcome");
            lock (_gate)
            {
                if (SessionId != sessionId || !_requests.TryGetValue(requestId, out Request request) ||
                    (_ended && !IsNativeStop(request)) ||
                    request.Receipt.SelectionOutcome != CastSelectionOutcome.Pending)
                    return false;
                if (request.Kind == RequestKind.NativeSelection &&
                    request.Receipt.SelectedItemId == 0 &&
                    outcome == CastSelectionOutcome.Acknowledged)
                    return false;
                CastQueueReceipt old = request.Receipt;
                request.Receipt = new CastQueueReceipt(old.Decision, old.Sequence,
                    Empty, null, null, old.SelectedItemId, outcome);
                return true;
            }
        }
        /// <summary>
        /// Selections that name an item need a positive item ID; 0 is kept for reserved and
        /// play-now requests.
        /// </summary>
        private static void ValidateSelection(string sessionId, string requestId, int itemId)
        {
            RequireId(sessionId, "sessionId");
            RequireId(requestId, "requestId");
            if (itemId <= 0) throw new ArgumentOutOfRangeException("itemId");
        }
        /// <summary>
        /// Order of checks: session and end state, replay comparison, ID validity, allowNew,
        /// retained-occurrence capacity, insertion point, then admission. Every refusal before
        /// admission leaves the list, sequence and records untouched.
        /// </summary>
        private CastQueueReceipt EnqueueLocked(string sessionId, string requestId,
            CastQueuePosition position, string[] keys, RequestKind kind,
            long? beforeOccurrenceId, CastNativeSourceReference[] nativeSources = null,
            string requestFingerprint = null, bool allowNew = true)
        {
            if (!string.Equals(SessionId, sessionId, StringComparison.Ordinal))
                return Refuse(CastQueueDecision.SessionMismatch);
            if (_ended) return Refuse(CastQueueDecision.Ended);
            if (_requests.TryGetValue(requestId, out Request request))
            {
                // A replay matches only if kind, position, anchor, fingerprint, batch length and
                // each key and native source equal those of the first request. The stored position
                // is the one asked for, not the effective one.
                if (request.Kind != kind || request.Position != position ||
                    request.BeforeOccurrenceId != beforeOccurrenceId ||
                    request.EditFingerprint != requestFingerprint ||
                    request.Receipt.Occurrences.Count != keys.Length)
                    return Refuse(CastQueueDecision.RequestConflict);
                for (int i = 0; i < keys.Length; i++)
                    if (!string.Equals(request.Receipt.Occurrences[i].TrackKey, keys[i], StringComparison.Ordinal) ||
                        !SameNativeSource(request.Receipt.Occurrences[i].NativeSource,
                            nativeSources == null ? null : nativeSources[i]))
                        return Refuse(CastQueueDecision.RequestConflict);
                return new CastQueueReceipt(CastQueueDecision.Duplicate,
                    request.Receipt.Sequence, request.Receipt.Occurrences,
                    request.Receipt.RemotePolicy, request.Receipt.EffectivePosition);
            }
            var admission = ValidateRequestLocked(requestId);
            if (admission != CastQueueDecision.Accepted) return Refuse(admission);
            if (!allowNew) return Refuse(CastQueueDecision.AdmissionClosed);
            // This check counts only budgeted upcoming occurrences; the receipt budget is enforced
            // by eviction in AdmitRequestLocked. With a cap of 10 and 8 retained, a 3-key batch is
            // refused.
            if (keys.Length > _maxRetainedOccurrences - _retainedOccurrences)
                return Refuse(CastQueueDecision.Capacity);
            bool console = kind == RequestKind.ConsoleEnqueue ||
                kind == RequestKind.ObservedConsoleEnqueue;
            // AlwaysTail turns a remote Next into Last; console requests are never affected by the
            // remote policy.
            var effective = !console && _remotePolicy == CastRemoteQueuePolicy.AlwaysTail
                ? CastQueuePosition.Last : position;
            int insert = _upcoming.Count;
            if (console && beforeOccurrenceId.HasValue)
            {
                insert = _upcoming.FindIndex(item => item.Id == beforeOccurrenceId.Value);
                if (insert < 0) return Refuse(CastQueueDecision.AnchorChanged);
            }
            else if (effective == CastQueuePosition.Next)
            {
                // Insertion goes after the last console Next item, and for remote Fifo also after
                // the last remote Next item. With [A(console Next), B(remote Next), C], a remote
                // Fifo Next lands at index 2, giving [A,B,new,C]; Lifo lands at index 1, giving
                // [A,new,B,C].
                insert = 0;
                for (int i = 0; i < _upcoming.Count; i++)
                    if (_consoleNext.Contains(_upcoming[i].Id) ||
                        !console && _remotePolicy == CastRemoteQueuePolicy.Fifo &&
                        _remoteNext.Contains(_upcoming[i].Id))
                        insert = i + 1;
            }
            // No new occurrence, request receipt or sequence existed before this
            // point after a prune/close refusal.
            var admitted = AdmitRequestLocked(requestId, keys.Length);
            if (admitted != CastQueueDecision.Accepted) return Refuse(admitted);
            var occurrences = new List<CastQueueOccurrence>(keys.Length);
            for (int i = 0; i < keys.Length; i++)
                occurrences.Add(new CastQueueOccurrence(++_occurrenceId, keys[i],
                    nativeSources == null ? null : nativeSources[i]));
            // Console receipts carry no policy. Remote receipts record the policy in force now,
            // and a later replay returns that value unchanged.
            var receipt = new CastQueueReceipt(CastQueueDecision.Accepted, ++_sequence,
                occurrences.AsReadOnly(), console ? (CastRemoteQueuePolicy?)null : _remotePolicy,
                effective);
            _upcoming.InsertRange(insert, occurrences);
            _revision++;
            // Only effective Next occurrences join a Next set, so they steer where later Next
            // requests are placed.
            if (effective == CastQueuePosition.Next)
            {
                var set = console ? _consoleNext : _remoteNext;
                foreach (var occurrence in occurrences) set.Add(occurrence.Id);
            }
            _retainedOccurrences += occurrences.Count;
            _receiptOccurrences += occurrences.Count;
            _requests.Add(requestId, new Request
            {
                Kind = kind,
                Position = position,
                BeforeOccurrenceId = beforeOccurrenceId,
                EditFingerprint = requestFingerprint,
                Receipt = receipt
            });
            return receipt;
        }
        /// <summary>
        /// Two nulls match and a single null does not; otherwise the observation, physical index,
        /// raw URL and raw track number must all be equal.
        /// </summary>
        private static bool SameNativeSource(CastNativeSourceReference left, CastNativeSourceReference right)
        {
            return left == null || right == null
                ? ReferenceEquals(left, right)
                : left.Observation == right.Observation &&
                    left.PhysicalIndex == right.PhysicalIndex &&
                    left.Source.RawUrl == right.Source.RawUrl &&
                    left.Source.RawTrackNo == right.Source.RawTrackNo;
        }
        /// <summary>
        /// Removes one occurrence by ID wherever it sits, frees its budget slot if it is budgeted,
        /// drops it from the Next sets and bumps the revision; no request ID or sequence is
        /// involved. Returns false when ended, for another session, or when the ID is not upcoming,
        /// so consuming the same ID twice returns false the second time.
        /// </summary>
        public bool Consume(string sessionId, long occurrenceId)
        {
            lock (_gate)
            {
                if (_ended || !string.Equals(SessionId, sessionId, StringComparison.Ordinal))
                    return false;
                int index = _upcoming.FindIndex(item => item.Id == occurrenceId);
                if (index < 0) return false;
                _upcoming.RemoveAt(index);
                if (occurrenceId > _unbudgetedSeedEnd) _retainedOccurrences--;
                _revision++;
                _remoteNext.Remove(occurrenceId);
                _consoleNext.Remove(occurrenceId);
            }
            Log("cast commands: consumed occurrence=" + occurrenceId);
            return true;
        }
        /// <summary>
        /// Ends the session once. The list, counters, Next sets and every record except native stop
        /// requests are cleared, while _sequence, _revision and _admissionFloor stay. The kept stop
        /// records let a repeated stop still find its receipt and be completed.
        /// </summary>
        public void End()
        {
            lock (_gate)
            {
                if (_ended) return;
                _ended = true;
                _upcoming.Clear();
                _retainedOccurrences = 0;
                // This can be zeroed because stop receipts list no occurrences.
                _receiptOccurrences = 0;
                foreach (string id in _requests.Keys.ToArray())
                    if (!IsNativeStop(_requests[id]))
                        _requests.Remove(id);
                _remoteNext.Clear();
                _consoleNext.Clear();
            }
            Log("cast commands: session ended");
        }
        /// <summary>
        /// Built by the same routine that makes stored control fingerprints, so the text compared
        /// in IsNativeStop matches a stored stop exactly.
        /// </summary>
        private static readonly string NativeStopFingerprint =
            NativeControlFingerprint("stop", 0L, 0);
        private static bool IsNativeStop(Request request)
        {
            return request.Kind == RequestKind.NativeControl &&
                request.EditFingerprint == NativeStopFingerprint;
        }
        /// <summary>
        /// With _sequence 10 and floor 4: an ID reading 11 is RequestInvalid, 3 is RequestExpired,
        /// and 4 to 10 are Accepted. An ID that TryReadSequence cannot read is RequestInvalid.
        /// </summary>
        private CastQueueDecision ValidateRequestLocked(string requestId)
        {
            if (!CastRequestId.TryReadSequence(requestId, out long sequence) || sequence > _sequence)
                return CastQueueDecision.RequestInvalid;
            return sequence >= _admissionFloor ? CastQueueDecision.Accepted : CastQueueDecision.RequestExpired;
        }
        /// <summary>
        /// Evicts settled records until the request count is below _maxRequests and the new
        /// occurrences fit the receipt budget. Each round takes the settled record with the lowest
        /// receipt sequence, raises the floor past its request-ID sequence, and removes each
        /// settled record below that floor. With a limit of 2 and settled IDs reading 1 and 2, the
        /// floor becomes 2 and only the first record goes.
        /// </summary>
        private CastQueueDecision AdmitRequestLocked(string requestId, int occurrences = 0)
        {
            CastQueueDecision decision;
            if ((decision = ValidateRequestLocked(requestId)) != CastQueueDecision.Accepted)
                return decision;
            while (_requests.Count >= _maxRequests ||
                occurrences > _maxRetainedOccurrences - _receiptOccurrences)
            {
                var settled = _requests.Where(p => IsSettled(p.Value))
                    .OrderBy(p => p.Value.Receipt.Sequence).FirstOrDefault();
                // Only settled records may be evicted. When none are, the request is refused with
                // Capacity and nothing is removed.
                if (settled.Key == null) return CastQueueDecision.Capacity;
                CastRequestId.TryReadSequence(settled.Key, out long evicted);
                _admissionFloor = Math.Max(_admissionFloor, evicted + 1L);
                foreach (var old in _requests.Where(p =>
                    IsSettled(p.Value) &&
                        CastRequestId.TryReadSequence(p.Key, out long sequence) &&
                        sequence < _admissionFloor).Select(p => p.Key).ToArray())
                {
                    _receiptOccurrences -= _requests[old].Receipt.Occurrences.Count;
                    _requests.Remove(old);
                }
                // Raising the floor can expire the request being admitted, when its own sequence
                // falls below the new floor; that refusal is returned at once.
                if ((decision = ValidateRequestLocked(requestId)) != CastQueueDecision.Accepted)
                    return decision;
            }
            return ValidateRequestLocked(requestId);
        }
        /// <summary>
        /// A record counts as settled when its outcome is final: not Pending, not Uncertain, and
        /// not a play-now Acknowledged that still has item 0.
        /// </summary>
        private static bool IsSettled(Request request)
        {
            return request.Receipt.SelectionOutcome != CastSelectionOutcome.Pending &&
                request.Receipt.SelectionOutcome != CastSelectionOutcome.Uncertain &&
                !(request.Kind == RequestKind.PlayNow &&
                  request.Receipt.SelectionOutcome == CastSelectionOutcome.Acknowledged &&
                  request.Receipt.SelectedItemId == 0);
        }
        /// <summary>
        /// Refusals carry sequence 0 and no occurrences. Accepted sequences start at 1, so 0 never
        /// names a real receipt.
        /// </summary>
        private static CastQueueReceipt Refuse(CastQueueDecision decision)
        {
            return new CastQueueReceipt(decision, 0L, Empty);
        }
        private static void RequireId(string value, string name)
        {
            if (string.IsNullOrWhiteSpace(value))
                throw new ArgumentException("A nonempty ID is required.", name);
        }
        private static void RequirePolicy(CastRemoteQueuePolicy policy)
        {
            if (policy != CastRemoteQueuePolicy.Fifo && policy != CastRemoteQueuePolicy.Lifo &&
                policy != CastRemoteQueuePolicy.AlwaysTail)
                throw new ArgumentOutOfRangeException("policy");
        }
        /// <summary>
        /// Copies the keys so later changes to the caller's list cannot alter a queued request.
        /// Empty lists are allowed only when allowEmpty is set, and blank keys are always rejected.
        /// </summary>
        private static string[] CopyKeys(IReadOnlyList<string> keys, bool allowEmpty)
        {
            if (keys == null) throw new ArgumentNullException("keys");
            if (!allowEmpty && keys.Count == 0)
                throw new ArgumentException("A request needs at least one track key.", "keys");
            var copy = new string[keys.Count];
            for (int i = 0; i < copy.Length; i++)
            {
                if (string.IsNullOrWhiteSpace(keys[i]))
                    throw new ArgumentException("Track keys must not be empty.", "keys");
                copy[i] = keys[i];
            }
            return copy;
        }
        /// <summary>
        /// Appends the record count and admission floor, read under the gate, then calls the
        /// delegate outside it. Exceptions from the delegate are swallowed, so a failing logger
        /// does not fail a queue operation. Callers log after releasing the gate, so the appended
        /// counts may already include later requests.
        /// </summary>
        private void Log(string message)
        {
            lock (_gate) message += " receipts=" + _requests.Count +
                " admissionFloor=" + _admissionFloor;
            try { _log?.Invoke(message); } catch { }
        }
    }
}
