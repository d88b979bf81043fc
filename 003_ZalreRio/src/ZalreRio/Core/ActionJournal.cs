using System;
using System.Collections.Generic;
using System.Threading;

namespace ZalreRio.Core
{
    /// <summary>
    /// Bounded journal of recorded actions, newest last. Everything is guarded by _lock except the
    /// queue version, which is changed with Interlocked so it can be bumped without the lock.
    /// </summary>
    public sealed class ActionJournal
    {
        private static readonly Logger _logger = HubLogger.GetLogger("Actions");
        private static readonly TimeSpan HintLifetime = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan RestoreExpectationLifetime = TimeSpan.FromSeconds(5);

        private readonly object _lock = new object();
        private readonly List<ActionEntry> _entries = new List<ActionEntry>();

        private readonly int _capacity;
        private readonly Func<DateTime> _utcNow;

        /// <summary>
        /// Ids start at 1. An entry whose Id is at or below _consumedThroughId is never offered for
        /// undo.
        /// </summary>
        private long _nextId;
        private long _consumedThroughId;

        private long _queueVersion;
        /// <summary>
        /// Queue entries with an Id at or below this boundary can no longer be undone.
        /// </summary>
        private long _invalidQueueThroughId;

        private ActionSource _hintSource;
        private string _hintClientAddress;
        private string _hintClientName;
        private DateTime _hintSetUtc;

        private sealed class RestoreExpectation
        {
            public UndoKind Kind;
            public string TrackUrl;
            public DateTime SetUtc;
        }
        private readonly List<RestoreExpectation> _expectations = new List<RestoreExpectation>();

        public ActionJournal(int capacity = 200, Func<DateTime> utcNow = null)
        {
            // A capacity below 1 becomes 1, so the newest entry is always kept.
            _capacity = capacity < 1 ? 1 : capacity;
            // The clock can be injected so the 5-second hint and expectation lifetimes can be
            // driven without waiting.
            _utcNow = utcNow ?? (() => DateTime.UtcNow);
        }

        private readonly Dictionary<string, string> _remotePlayback =
            new Dictionary<string, string>();

        public void ObserveRemotePlayback(string source, string occurrence)
        {
            lock (_lock)
            {
                _remotePlayback.TryGetValue(source, out var previous);
                // A repeated occurrence is not a change. The first non-null occurrence for a
                // source does bump the queue version, because the stored previous value is null.
                if (string.Equals(previous, occurrence, StringComparison.Ordinal))
                    return;
                _remotePlayback[source] = occurrence;
                NotifyQueueChanged();
            }
            _logger.Debug("Queue Undo expired: {Source} playback occurrence changed", source);
        }

        /// <summary>
        /// Invalidate before the native call. This makes the offered queue
        /// action non-undoable for the entire mutation, regardless of who
        /// enters next.
        /// </summary>
        public long NotifyQueueChanged() => Interlocked.Increment(ref _queueVersion);
        /// <summary>
        /// Interlocked.Read keeps the 64-bit read atomic on 32-bit processes.
        /// </summary>
        public long QueueVersion => Interlocked.Read(ref _queueVersion);

        public bool IsQueueCurrent(ActionEntry entry)
        {
            lock (_lock) return IsQueueCurrentLocked(entry);
        }

        /// <summary>
        /// Reads the payload and validity under the same journal lock. Playback
        /// runs on the provider thread; a separate read could otherwise observe
        /// stale data while the queue mutation holds the lock.
        /// </summary>
        public bool TryGetCurrentQueueBefore(ActionEntry entry,
            out IReadOnlyList<string> before)
        {
            lock (_lock)
            {
                if (IsQueueCurrentLocked(entry))
                {
                    before = entry.QueueBefore;
                    return true;
                }
            }
            before = null;
            return false;
        }

        /// <summary>
        /// The entry must be a queue entry, newer than the invalidation boundary, and recorded
        /// against the version that is still current.
        /// </summary>
        private bool IsQueueCurrentLocked(ActionEntry entry)
            => entry != null && entry.Kind == UndoKind.Queue
               && entry.Id > _invalidQueueThroughId
               && entry.QueueVersion == QueueVersion;

        /// <summary>
        /// Record an action and return the entry with Id/Origin/Description filled in
        /// </summary>
        public ActionEntry Record(ActionEntry e, long? queueVersion = null)
        {
            if (e == null) throw new ArgumentNullException(nameof(e));
            int released = 0;
            lock (_lock)
            {
                var now = _utcNow();

                // An expectation match sets Source first. ApplyHint then leaves the pending hint
                // untouched, so that hint labels the next record instead.
                if (MatchRestoreExpectation(e, now))
                    e.Source = ActionSource.Undo;

                ApplyHint(e, now);
                // Undo-sourced entries become Automatic, and FindUndoable never offers those.
                if (e.Source == ActionSource.Undo) e.Origin = ActionOrigin.Automatic;

                if (e.Kind == UndoKind.Queue)
                {
                    // Claim the newest boundary before the caller performs the native
                    // queue operation. Every older queue action can no longer undo.
                    _invalidQueueThroughId = _nextId;
                    // Callers may pass the version they read before acting. If it differs from the
                    // current version, the payload is released below.
                    e.QueueVersion = queueVersion ?? QueueVersion;
                    foreach (var old in _entries)
                    {
                        if (old.Kind == UndoKind.Queue
                            && old.QueueBefore.Count > 0)
                        {
                            old.ReleaseQueuePayload();
                            released++;
                        }
                    }
                    // The new entry's own before-list is dropped when it can never be offered:
                    // either it is Automatic, or the queue changed after the caller read the
                    // version.
                    if (e.QueueBefore.Count > 0
                        && (e.Origin == ActionOrigin.Automatic
                            || e.QueueVersion != QueueVersion))
                    {
                        e.ReleaseQueuePayload();
                        released++;
                    }
                }

                e.Id = ++_nextId;
                e.RecordedUtc = now;
                _entries.Add(e);

                // The oldest entries are evicted first, one RemoveAt(0) per entry.
                while (_entries.Count > _capacity)
                    _entries.RemoveAt(0);
            }

            if (released > 0)
                _logger.Debug("Queue Undo: released the before-list of {Count} entries that can no longer be undone", released);
            _logger.Info("Action [{Origin}] {Kind}: {Description} (from {Source})",
                e.Origin, e.Kind, e.Description, e.Source);
            return e;
        }


        public IReadOnlyList<ActionEntry> Recent(int max = 200)
            => Recent(max, null);

        /// <summary>
        /// Newest first. With a client address, only actions the host made on that
        /// client's behalf — host-side playback never appears there, and other
        /// clients never appear at all.
        /// </summary>
        public IReadOnlyList<ActionEntry> Recent(int max, string clientAddress)
        {
            var result = new List<ActionEntry>();
            // A max below 1 yields an empty list.
            if (max < 1) return result.AsReadOnly();
            lock (_lock)
            {
                for (int i = _entries.Count - 1; i >= 0 && result.Count < max; i--)
                {
                    var e = _entries[i];
                    // Address matching ignores case. When an address is given, entries with a null
                    // ClientAddress never match.
                    if (clientAddress == null
                        || string.Equals(e.ClientAddress, clientAddress, StringComparison.OrdinalIgnoreCase))
                        result.Add(e);
                }
            }
            return result.AsReadOnly();
        }

        public ActionEntry PeekUndoable()
        {
            lock (_lock) return FindUndoable();
        }

        public ActionEntry TakeUndoable() => Take(null);

        /// <summary>
        /// Take the undoable action only if it is still <paramref name="expectedId"/>.
        /// The Undo button is one of several sources taking from this journal, and a
        /// click lands on whatever the top entry has become by the time it gets here —
        /// a track change made in between would be undone instead.
        /// </summary>
        public ActionEntry TakeUndoable(long expectedId) => Take(expectedId);

        private ActionEntry Take(long? expectedId)
        {
            ActionEntry e;
            lock (_lock)
            {
                e = FindUndoable();
                if (e == null) return null;
                if (expectedId.HasValue && e.Id != expectedId.Value)
                {
                    _logger.Debug("Undo: offer moved on (expected {Expected}, now {Actual}); nothing taken",
                        expectedId.Value, e.Id);
                    return null;
                }
                e.Undone = true;
                // Everything at or below this Id is consumed too, so an older entry is not offered
                // after this one.
                _consumedThroughId = e.Id;
            }
            _logger.Info("Undo: {Description}", e.Description);
            return e;
        }

        /// <summary>
        /// Undoing is now a consequence of playback, so it may happen away from the
        /// journal. The subsystem that performs it reports back, so a later Undo does
        /// not immediately invert what was just put back.
        /// </summary>
        public void MarkUndone(Func<ActionEntry, bool> match)
        {
            if (match == null) return;
            lock (_lock)
            {
                // Searches newest first and marks only the first match that is not already undone.
                for (int i = _entries.Count - 1; i >= 0; i--)
                {
                    var e = _entries[i];
                    if (e.Undone) continue;
                    if (match(e))
                    {
                        e.Undone = true;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Offer an entry again. An undo that could not be completed is still at the
        /// top of the journal; only a deliberate Undo should ever discard it.
        /// </summary>
        public void Reoffer(long id)
        {
            lock (_lock)
            {
                foreach (var e in _entries)
                {
                    if (e.Id != id) continue;
                    e.Undone = false;
                    // Lowers the boundary to just below id. Any entries between id and the old
                    // boundary that are not marked Undone become offerable again as well.
                    if (_consumedThroughId >= id) _consumedThroughId = id - 1;
                    // An Id that has already been evicted is ignored.
                    return;
                }
            }
        }

        /// <summary>
        /// The next action is caused by this source — consumed by the first change
        /// recorded after it, so a stale hint cannot mislabel a later one.
        /// </summary>
        public void NextSource(ActionSource source,
            string clientAddress = null, string clientName = null)
        {
            lock (_lock)
            {
                // A new hint replaces any unconsumed one.
                _hintSource = source;
                _hintClientAddress = clientAddress;
                _hintClientName = clientName;
                _hintSetUtc = _utcNow();
            }
        }

        /// <summary>
        /// An action this plugin knows it is about to perform, for which no event
        /// handler will say why. Consumed by the matching event, so it is Undo rather
        /// than Playback - and so has the Origin Undo implies.
        /// </summary>
        public void ExpectRestore(UndoKind kind, string trackUrl)
        {
            // Without a track URL there is nothing to match, so nothing is recorded.
            if (string.IsNullOrEmpty(trackUrl)) return;
            lock (_lock) _expectations.Add(new RestoreExpectation
            {
                Kind = kind,
                TrackUrl = trackUrl,
                SetUtc = _utcNow(),
            });
        }

        private bool MatchRestoreExpectation(ActionEntry e, DateTime now)
        {
            if (_expectations.Count == 0) return false;

            // Expired expectations are pruned only when an action is recorded.
            _expectations.RemoveAll(x => now - x.SetUtc > RestoreExpectationLifetime);

            for (int i = 0; i < _expectations.Count; i++)
            {
                var x = _expectations[i];
                // An event with no TrackUrl never matches. Paths are compared with PathComparer
                // rather than as plain strings.
                if (x.Kind != e.Kind
                    || string.IsNullOrEmpty(e.TrackUrl)
                    || !PRIVIVIK.PathComparer.Instance.Equals(x.TrackUrl, e.TrackUrl))
                    continue;

                // One expectation is consumed per matching event. Two expected restores of the
                // same track need two calls.
                _expectations.RemoveAt(i);
                return true;
            }
            return false;
        }

        private void ApplyHint(ActionEntry e, DateTime now)
        {
            if (_hintSource == ActionSource.Unknown) return;
            // A hint older than 5 seconds is discarded without being applied.
            if (now - _hintSetUtc > HintLifetime) { ClearHint(); return; }
            // When the entry already has a source, the hint is kept for the next record.
            if (e.Source != ActionSource.Unknown) return;
            e.Source = _hintSource;
            // Client details already on the entry win over those from the hint.
            if (e.ClientAddress == null) e.ClientAddress = _hintClientAddress;
            if (e.ClientName == null) e.ClientName = _hintClientName;
            ClearHint();
        }

        private void ClearHint()
        {
            _hintSource = ActionSource.Unknown;
            _hintClientAddress = null;
            _hintClientName = null;
        }

        /// <summary>
        /// Newest entry that came from a person and is still undoable. Anything above
        /// it came from the plugin, and undo is asked of people, not of the plugin.
        /// </summary>
        private ActionEntry FindUndoable()
        {
            for (int i = _entries.Count - 1; i >= 0; i--)
            {
                ActionEntry e = _entries[i];
                // Automatic and already-undone entries are skipped and never block older ones.
                if (e.Origin != ActionOrigin.Manual || e.Undone) continue;
                // Once the newest Manual entry is consumed, nothing older is offered either.
                if (e.Id <= _consumedThroughId) return null;
                // A stale queue entry also blocks everything older than it.
                if (e.Kind == UndoKind.Queue
                    && (e.Id <= _invalidQueueThroughId
                        || e.QueueVersion != QueueVersion))
                    return null;
                return e;
            }
            return null;
        }
    }
}
