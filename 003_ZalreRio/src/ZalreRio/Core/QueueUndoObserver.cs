/*
 * Turns each queue-changed notification into zero or more undo entries by comparing the new
 * upcoming list with the sequence remembered from the previous call. Callers announce their own
 * writes first (adds, removals, a clear, or a bracketed restore). Observe consumes those
 * announcements, splits the difference into a user part and an automatic part, then adopts the new
 * list as the baseline. Before comparing, it re-anchors the remembered sequence when playback has
 * moved, either because the previously playing track reappeared in the upcoming list or because
 * the head was played through. One lock serialises the Note, Begin/End and Observe calls against
 * each other.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using PRIVIVIK;

namespace ZalreRio.Core
{
    // Classifies queue mutations against a remembered user-owned sequence.
    // Automatic mutations are debited before attribution, while genuine user edits are counted.
    public sealed class QueueUndoObserver
    {
        /// <summary>
        /// Shared empty result, returned when an observation sets or keeps the baseline without
        /// recording anything.
        /// </summary>
        private static readonly IReadOnlyList<ActionEntry> NoEntries = new List<ActionEntry>(0).AsReadOnly();
        private readonly object _lock = new object();
        /// <summary>
        /// The upcoming list as of the last rebase; every later change is measured against it.
        /// </summary>
        private readonly List<string> _baseline = new List<string>();
        /// <summary>
        /// Announced paths are matched through PathComparer, and a path announced twice is held
        /// once, so these sets say whether a path was announced, not how many times.
        /// </summary>
        private readonly HashSet<string> _automaticAdds = new HashSet<string>(PathComparer.Instance);
        private readonly HashSet<string> _automaticRemovals = new HashSet<string>(PathComparer.Instance);
        /// <summary>
        /// False until the first Observe after construction or ResetBaseline; that call only
        /// records the list.
        /// </summary>
        private bool _hasBaseline;
        /// <summary>
        /// Set by NoteAutomaticClear; while set, every remembered path is treated as an announced
        /// removal.
        /// </summary>
        private bool _automaticClear;
        /// <summary>
        /// Open spans BeginUndoRestore to EndUndoRestore; the tail flag keeps one more Observe
        /// inside the restore window after the end.
        /// </summary>
        private bool _restoreOpen;
        private bool _restoreTail;
        /// <summary>
        /// Now-playing path seen by the previous Observe, used to detect that playback moved
        /// between calls.
        /// </summary>
        private string _lastNowPlaying;

        /// <summary>
        /// Makes the next Observe a silent baseline capture and drops any pending announcements.
        /// </summary>
        public void ResetBaseline()
        {
            lock (_lock)
            {
                _hasBaseline = false;
                _baseline.Clear();
                _lastNowPlaying = null;
                SpendAnnouncements();
            }
        }

        // Call before an AutoQ-owned queue write; MusicBee announces it under whatever the user is doing.
        public void NoteAutomaticAdds(IEnumerable<string> urls)
        {
            if (urls == null)
                return;
            lock (_lock)
            {
                foreach (var url in urls)
                    if (!string.IsNullOrEmpty(url))
                        _automaticAdds.Add(url);
            }
        }

        public void NoteAutomaticRemovals(IEnumerable<string> urls)
        {
            if (urls == null)
                return;
            lock (_lock)
            {
                foreach (var url in urls)
                    if (!string.IsNullOrEmpty(url))
                        _automaticRemovals.Add(url);
            }
        }

        /// <summary>
        /// Marks the whole remembered sequence as removable by automation for the next attributed
        /// observation.
        /// </summary>
        public void NoteAutomaticClear()
        {
            lock (_lock)
                _automaticClear = true;
        }

        // Brackets AutoQ's RestoreQueue write.
        public void BeginUndoRestore()
        {
            lock (_lock)
            {
                _restoreOpen = true;
                // Opening a new bracket cancels a tail left over from an earlier one.
                _restoreTail = false;
            }
        }

        // The bracket closes around a synchronous load, but AutoQ still runs asynchronously afterwards.
        // A queue change inside this window is the restored queue settling and gets attributed.
        public void EndUndoRestore()
        {
            lock (_lock)
            {
                // An end without a matching begin leaves the state untouched, so it cannot open a
                // tail window.
                if (!_restoreOpen)
                    return;
                _restoreOpen = false;
                _restoreTail = true;
            }
        }

        // Call once per QueueChanged. Null means "nothing to record", not "clear the entry".
        public IReadOnlyList<ActionEntry> Observe(IReadOnlyList<string> upcoming, string nowPlayingUrl)
        {
            // The copy is built outside the lock; null rows become empty strings so counting and
            // comparison work on a full-length list.
            var now = new List<string>();
            if (upcoming != null)
                foreach (var u in upcoming)
                    now.Add(u ?? string.Empty);

            lock (_lock)
            {
                // The previous now-playing path is swapped before the baseline check, so even the
                // silent first call records it.
                var previousNowPlaying = _lastNowPlaying;
                _lastNowPlaying = nowPlayingUrl;

                if (!_hasBaseline)
                {
                    _hasBaseline = true;
                    Rebase(now);
                    return NoEntries;
                }

                // The restore flag is read before the tail is cleared, so after EndUndoRestore
                // exactly one Observe still counts as part of the restore.
                var restore = _restoreOpen || _restoreTail;
                if (!_restoreOpen)
                    _restoreTail = false;

                // Example: previous track P and upcoming [X, P, A] give 2, meaning the two leading
                // rows came back ahead of the remembered list.
                var advancedBy = PlayedBackRun(now, nowPlayingUrl, previousNowPlaying);
                List<string> anchored;
                if (advancedBy > 0)
                {
                    // The screen rotated; what the user had ahead of them is the post-advance baseline.
                    anchored = new List<string>(now.GetRange(0, advancedBy));
                    var tail = new List<string>(_baseline);
                    // Example: baseline [A, B, N, X], run [X, P] and now playing N match, so the
                    // last two baseline entries are dropped and anchored becomes [X, P, A, B];
                    // without a match the whole baseline is appended.
                    if (IsRotationTail(tail, anchored, nowPlayingUrl))
                        tail.RemoveRange(tail.Count - advancedBy, advancedBy);
                    anchored.AddRange(tail);
                }
                else
                {
                    // With unchanged playback the baseline is compared directly; a changed track
                    // with no rotation lets PeelPlayedThrough drop a consumed head first.
                    anchored = PathComparer.Instance.Equals(previousNowPlaying, nowPlayingUrl) ? new List<string>(_baseline) : PeelPlayedThrough(now, nowPlayingUrl);
                }

                // No net change, so nothing is recorded; announcements are kept for a later call
                // because SpendAnnouncements is not reached on this path.
                if (SameOrder(anchored, now))
                {
                    Rebase(now);
                    return NoEntries;
                }

                if (restore)
                {
                    // Inside the restore window the whole change is one automatic entry holding
                    // the pre-change sequence, regardless of announcements.
                    var restoreEntry = ActionEntry.Queue(anchored, "undo restored " + Count(now.Count) + " tracks", ActionOrigin.Automatic, ActionSource.Undo);
                    SpendAnnouncements();
                    Rebase(now);
                    return new List<ActionEntry> { restoreEntry }.AsReadOnly();
                }

                // Announced automatic removals are stripped from the remembered sequence before attributing user edits.
                var userTail = new List<string>();
                var recentlyAdded = 0;
                // wasUrls counts the new list, so a stripped path keeps only the copies that
                // disappeared. Example: anchored [A, B, B], removal of B announced, new list [A,
                // B]: B gets max(0, 2 - 1) = 1, one B counts toward recentlyAdded and userTail is
                // [A, B]. A path announced both added and removed is stripped in full.
                var wasUrls = Counts(now);
                var stripped = new Dictionary<string, int>(PathComparer.Instance);
                foreach (var kv in Counts(anchored))
                    if (_automaticClear || _automaticRemovals.Contains(kv.Key))
                    {
                        int was;
                        wasUrls.TryGetValue(kv.Key, out was);
                        stripped[kv.Key] = _automaticAdds.Contains(kv.Key) ? kv.Value : Math.Max(0, kv.Value - was);
                    }
                foreach (var u in anchored)
                {
                    int left;
                    if (stripped.TryGetValue(u, out left) && left > 0)
                    {
                        stripped[u] = left - 1;
                        recentlyAdded++;
                    }
                    else
                    {
                        userTail.Add(u);
                    }
                }

                var automaticallyAdded = new List<string>();
                var userAfter = new List<string>();
                var userCounts = Counts(userTail);
                // Each new row first pays off a remaining userTail copy; a surplus row counts as
                // automatic only if announced as added, otherwise it is treated as a user
                // addition.
                foreach (var u in now)
                {
                    int want;
                    if (userCounts.TryGetValue(u, out want) && want > 0)
                    {
                        userCounts[u] = want - 1;
                        userAfter.Add(u);
                    }
                    else if (_automaticAdds.Contains(u))
                    {
                        automaticallyAdded.Add(u);
                    }
                    else
                    {
                        userAfter.Add(u);
                    }
                }

                var queueEntries = new List<ActionEntry>();
                // A user entry is recorded only when the user-owned part changed, and it stores
                // the pre-change user sequence.
                if (!SameOrder(userTail, userAfter))
                    queueEntries.Add(ActionEntry.Queue(userTail, Describe(userTail, userAfter), ActionOrigin.User, ActionSource.Unknown));

                // Stripped removals take precedence: the automatic entry then snapshots the full
                // anchored sequence and no separate announced-add entry is produced.
                if (recentlyAdded > 0)
                    queueEntries.Add(ActionEntry.Queue(anchored, "AutoQ " + Describe(anchored, now), ActionOrigin.Automatic, ActionSource.AutoQ));
                else if (automaticallyAdded.Count > 0)
                    queueEntries.Add(ActionEntry.Queue(userAfter, "AutoQ added " + Count(automaticallyAdded.Count) + " to the queue", ActionOrigin.Automatic, ActionSource.AutoQ));

                // Announcements are consumed whether or not they matched anything, and the new
                // list becomes the baseline.
                SpendAnnouncements();
                Rebase(now);
                return queueEntries.AsReadOnly();
            }
        }

        private void SpendAnnouncements()
        {
            _automaticAdds.Clear();
            _automaticRemovals.Clear();
            _automaticClear = false;
        }

        private static bool IsRotationTail(List<string> baseline, List<string> run, string nowPlayingUrl)
        {
            // Empty run, a baseline shorter than the run, or no now-playing path all mean no
            // rotation.
            if (run.Count == 0 || baseline.Count < run.Count)
                return false;
            if (string.IsNullOrEmpty(nowPlayingUrl))
                return false;

            var tail = baseline.Count - run.Count;
            // The baseline must end with the now-playing track followed by the run minus its last
            // row, the previous track, which was not in the old upcoming list.
            if (!PathComparer.Instance.Equals(baseline[tail], nowPlayingUrl))
                return false;
            for (var i = 0; i < run.Count - 1; i++)
                if (!PathComparer.Instance.Equals(baseline[tail + 1 + i], run[i]))
                    return false;
            return true;
        }

        // Recovery after a popped head also advanced the screen: if the new head is a track the user queued recently, peel that consumed head before restoring the queue.
        private List<string> PeelPlayedThrough(List<string> now, string nowPlayingUrl)
        {
            // Walks the baseline head up to the first copy of the now-playing track and peels it
            // only if each of those rows lost a copy in the new list. Example: baseline [A, N, B],
            // now playing N, new list [B]: A and N both lost a copy, so [B] is returned; with new
            // list [A, B] the walk stops at A and the full baseline comes back.
            var restored = new List<string>(_baseline);
            if (restored.Count == 0 || string.IsNullOrEmpty(nowPlayingUrl))
                return restored;

            var headIndex = -1;
            for (var i = 0; i < restored.Count; i++)
                if (PathComparer.Instance.Equals(restored[i], nowPlayingUrl))
                {
                    headIndex = i;
                    break;
                }
            if (headIndex < 0)
                return restored;

            var nowCounts = Counts(now);
            var wasCounts = Counts(restored);

            var consume = 0;
            for (; consume <= headIndex; consume++)
            {
                var url = restored[consume];
                int nowHas;
                nowCounts.TryGetValue(url, out nowHas);
                int wasHas;
                wasCounts.TryGetValue(url, out wasHas);
                if (nowHas >= wasHas)
                    break;

                // Decrementing handles repeats: a second copy of the same path before the head
                // needs the new list to have lost two.
                wasCounts[url] = wasHas - 1;
            }

            // A walk that stopped early peels nothing.
            if (consume <= headIndex)
                return restored;

            restored.RemoveRange(0, consume);
            return restored;
        }

        // How far into the upcoming list the previously playing track now sits, counted from one.
        // Zero when playback did not move or the previous track is not in the list.
        private int PlayedBackRun(List<string> now, string nowPlayingUrl, string previousNowPlaying)
        {
            if (string.IsNullOrEmpty(nowPlayingUrl) || string.IsNullOrEmpty(previousNowPlaying))
                return 0;
            if (PathComparer.Instance.Equals(nowPlayingUrl, previousNowPlaying))
                return 0;

            // Only the first copy of the previous track counts.
            for (var i = 0; i < now.Count; i++)
                if (PathComparer.Instance.Equals(now[i], previousNowPlaying))
                    return i + 1;
            return 0;
        }

        private static string Describe(List<string> before, List<string> after)
        {
            // Counts are compared as multisets, so moves are neither adds nor removes. Example:
            // [A, B] to [B, C] gives one removed and one added, "changed the queue"; [A, B] to [B,
            // A] gives "reordered the queue".
            if (after.Count == 0)
                return "cleared the queue";

            var removed = 0;
            var beforeCounts = Counts(before);
            var afterCounts = Counts(after);

            foreach (var kv in beforeCounts)
            {
                int inAfter;
                afterCounts.TryGetValue(kv.Key, out inAfter);
                if (kv.Value > inAfter)
                    removed += kv.Value - inAfter;
            }

            var added = 0;
            foreach (var kv in afterCounts)
            {
                int inBefore;
                beforeCounts.TryGetValue(kv.Key, out inBefore);
                if (kv.Value > inBefore)
                    added += kv.Value - inBefore;
            }

            if (added == 0 && removed > 0)
                return "removed " + Count(removed) + " from the queue";
            if (removed == 0 && added > 0)
                return "added " + Count(added) + " to the queue";
            if (removed == 0 && added == 0)
                return "reordered the queue";
            return "changed the queue";
        }

        private static Dictionary<string, int> Counts(List<string> list)
        {
            // Multiplicity per path, with keys matched through PathComparer.
            var counts = new Dictionary<string, int>(PathComparer.Instance);
            foreach (var u in list)
            {
                int have;
                counts.TryGetValue(u, out have);
                counts[u] = have + 1;
            }
            return counts;
        }

        private static bool SameOrder(List<string> a, List<string> b)
        {
            // Positional comparison: the same paths in a different order are not the same.
            if (a.Count != b.Count)
                return false;
            for (var i = 0; i < a.Count; i++)
                if (!PathComparer.Instance.Equals(a[i], b[i]))
                    return false;
            return true;
        }

        private void Rebase(List<string> now)
        {
            _baseline.Clear();
            _baseline.AddRange(now);
        }

        private static string Count(int n)
        {
            // Invariant culture keeps entry labels independent of the current culture.
            return n.ToString(CultureInfo.InvariantCulture);
        }
    }
}
