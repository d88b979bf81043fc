using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MBXU.Search;

namespace ZalreRio.Core.SavedSearch
{
    /// <summary>
    /// Background ticker for saved-search matching. One instance per hub. Braces the try/finally
    /// contract: every exit path releases the in-flight flag so the next tick isn't stuck forever.
    ///
    /// Match visibility:
    ///   On each tick, fire event <c>SearchMatched</c> for any saved search that
    ///   (a) is subscribed for WS delivery and not muted, and
    ///   (b) has a matched URL set that differs from the previous evaluation.
    ///   Push carries the added/removed URLs and their counts.
    ///
    /// Throttle + idle skip:
    ///   Broadcasts are throttled per saved-search ID at the per-search
    ///   <see cref="SavedSearchDelivery.ThrottleMaxPerHour"/> cap (sliding 1h window), and
    ///   evaluation is idle-skipped when no WS client is connected.
    ///
    /// Thread model: a <see cref="Timer"/> whose first tick fires after one interval; the
    /// interval comes from EvaluateIntervalSeconds in the settings and is resolved when
    /// <see cref="Start"/> runs. Constructors avoid spawning a thread; <see cref="Start"/> is
    /// called by the host once components are wired.
    /// </summary>
    public sealed class SavedSearchScheduler : IDisposable
    {
        /// <summary>Event name on the WS stream.</summary>
        private const string SearchMatchedEventName = "SearchMatched";

        private static readonly Logger _logger = HubLogger.GetLogger("SavedSearchScheduler");

        private readonly SavedSearchStore _store;
        private readonly SavedSearchEvaluator _evaluator;
        private readonly IEventBroadcaster _broadcaster;
        private readonly Func<HubSettings> _settingsAccessor;
        private Timer _timer;
        private int _ticking;        // 0/1 — Interlocked from any thread; non-blocking CAS gate so a slow match can't queue ticks. 1 = a tick is already in flight; new ticks bail immediately.
        private int _disposed;        // 0/1 — Interlocked
        private int _started;         // 0/1 — Interlocked guard against double-Start (would orphan a Timer).

        // Throttle window: id → timestamps of recent broadcasts (last 1h). The per-search
        // ThrottleMaxPerHour cap is enforced here; warm timestamps are retained until
        // they age out of the 1h sliding window or the search is removed.
        private readonly Dictionary<string, Queue<DateTime>> _broadcastWindow = new(StringComparer.Ordinal);
        /// <summary>
        /// Guards _broadcastWindow for both the stale-id sweep and ConsumeThrottle.
        /// </summary>
        private readonly object _windowLock = new();

        public SavedSearchScheduler(
            SavedSearchStore store,
            SavedSearchEvaluator evaluator,
            IEventBroadcaster broadcaster,
            Func<HubSettings> settingsAccessor)
        {
            _store            = store        ?? throw new ArgumentNullException(nameof(store));
            _evaluator        = evaluator    ?? throw new ArgumentNullException(nameof(evaluator));
            _broadcaster      = broadcaster  ?? throw new ArgumentNullException(nameof(broadcaster));
            _settingsAccessor = settingsAccessor ?? throw new ArgumentNullException(nameof(settingsAccessor));
        }

        /// <summary>
        /// Starts the tick loop. Initial tick fires after one tick-interval so the WS
        /// subsystem has time to bind its listener — avoids evaluating matches against an
        /// empty broadcaster on cold start.
        /// </summary>
        public void Start()
        {
            // Only the first Start creates a timer; later calls return without touching it.
            if (Interlocked.CompareExchange(ref _started, 1, 0) != 0) return;
            int intervalMs = ResolveTickIntervalMs();
            // Due time equals the period, so the first tick lands one full interval after Start.
            _timer = new Timer(OnTick, null, intervalMs, intervalMs);
            _logger.Info("Saved-search scheduler started (interval {Sec}s)", intervalMs / 1000);
        }

        /// <summary>Stops the timer. Safe to call multiple times.</summary>
        public void Stop()
        {
            // Timer.Dispose without a wait handle does not wait for a callback already running;
            // that tick finishes on its own.
            var t = _timer;
            _timer = null;
            t?.Dispose();
        }

        public void Dispose()
        {
            // Only the first Dispose calls Stop.
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            Stop();
        }

        private int ResolveTickIntervalMs()
        {
            // Any missing level of the settings chain falls back to 60 seconds; e.g. 10 is raised
            // to 30, giving 30,000 ms.
            int seconds = _settingsAccessor()?.Search?.SavedSearch?.EvaluateIntervalSeconds ?? 60;
            if (seconds < 30) seconds = 30; // floor — match evaluate is O(saved searches × index)
            return seconds * 1000;
        }

        private void OnTick(object state)
        {
            // Single-flight: if the previous tick is still running, skip this one rather
            // than queuing. CAS so it works across the timer's thread-pool callbacks.
            if (Interlocked.Exchange(ref _ticking, 1) != 0) return;
            try
            {
                var cfg = _settingsAccessor()?.Search?.SavedSearch;
                // Returning here still runs the finally, so the in-flight flag is released.
                if (cfg == null || !cfg.Enabled || cfg.AllMuted) return;

                // Idle-skip: when no WS client is connected, every SearchMatched broadcast
                // would silently drop. Skip the whole tick — no point burning CPU just to
                // mutate LastMatchUrls with no observer. SavedSearchStore.RecordEvaluation
                // doesn't get a chance to write the file, so no IO either.
                if (_broadcaster.ConnectedClientCount <= 0) return;

                var now = DateTime.UtcNow;
                // List returns clones, so editing s here never reaches the store; only
                // RecordEvaluation writes back.
                var searches = _store.List();
                if (searches.Count == 0) return;

                // Sweep the throttle map for ids whose saved-search has been deleted while
                // the 1h sliding window was still warm. Without this, every delete-add
                // cycle leaks one Queue<DateTime> entry until the next shutdown.
                lock (_windowLock)
                {
                    // The live set includes muted and unsubscribed searches, so their windows are
                    // kept.
                    if (_broadcastWindow.Count > 0)
                    {
                        var live = new HashSet<string>(StringComparer.Ordinal);
                        foreach (var s in searches)
                            if (s != null && !string.IsNullOrEmpty(s.Id)) live.Add(s.Id);
                        List<string> stale = null;
                        foreach (var key in _broadcastWindow.Keys)
                        {
                            // Stale keys are collected first because removing from the dictionary
                            // while enumerating Keys throws.
                            if (!live.Contains(key)) (stale ??= new List<string>()).Add(key);
                        }
                        if (stale != null)
                            foreach (var key in stale) _broadcastWindow.Remove(key);
                    }
                }

                int examined = 0, broadcast = 0;
                foreach (var s in searches)
                {
                    if (s == null || s.Delivery == null || !s.Delivery.WsSubscribe || s.Delivery.Muted) continue;
                    if (!IntervalElapsed(s, now)) continue;

                    var result = SafeEvaluate(s);
                    // A failed evaluation is neither counted nor recorded, so LastEvaluatedAt
                    // stays put and the search is tried again next tick.
                    if (result == null) continue;
                    examined++;

                    // Deltas use the previous list RecordEvaluation returns; for an id deleted
                    // mid-tick that list is empty, so every fresh URL counts as added.
                    var (added, removed) = ComputeDelta(_store.RecordEvaluation(s.Id, result.MatchedUrls), result.MatchedUrls);
                    // The evaluation is already recorded, so the cadence clock advances even when
                    // nothing changed.
                    if (added.Count == 0 && removed.Count == 0) continue;

                    // A per-search cap above 0 wins; 0 or less falls back to the hub-wide
                    // DefaultThrottlePerHour.
                    int max = s.Delivery.ThrottleMaxPerHour > 0
                        ? s.Delivery.ThrottleMaxPerHour
                        : cfg.DefaultThrottlePerHour;
                    // The new match list is already stored, so a throttled change is not re-sent;
                    // the next broadcast compares against this newer snapshot.
                    if (!ConsumeThrottle(s.Id, max, now))
                    {
                        _logger.Debug("[saved-search] throttled '{Name}' ({Throttle}/h cap reached)", s.Name, max);
                        continue;
                    }

                    _broadcaster.BroadcastEvent(SearchMatchedEventName, new
                    {
                        savedSearchId = s.Id,
                        name          = s.Name,
                        addedCount    = added.Count,
                        removedCount  = removed.Count,
                        added,
                        removed,
                        totalMatched  = result.MatchedUrls.Count,
                        timestamp     = now,
                    });
                    broadcast++;
                }

                if (examined > 0)
                    _logger.Debug("[saved-search] tick: {Eval} evaluated, {Bcast} broadcast", examined, broadcast);
            }
            catch (Exception ex)
            {
                _logger.Warn("Saved-search tick failed: {Msg}", ex.Message);
            }
            finally
            {
                Interlocked.Exchange(ref _ticking, 0);
            }
        }

        /// <summary>
        /// Per-search cadence gate. A search with <see cref="SavedSearchSchedule.IntervalMinutes"/>
        /// = N is evaluated no more than once per N minutes, regardless of tick interval.
        /// <see cref="SavedSearch.LastEvaluatedAt"/> is the cadence clock.
        /// First tick after creation runs unconditionally (LastEvaluatedAt is null).
        /// </summary>
        private static bool IntervalElapsed(SavedSearch saved, DateTime now)
        {
            // No schedule means 60 minutes; values below 1 become 1.
            int interval = saved.Schedule?.IntervalMinutes ?? 60;
            if (interval < 1) interval = 1;
            return !saved.LastEvaluatedAt.HasValue
                || (now - saved.LastEvaluatedAt.Value) >= TimeSpan.FromMinutes(interval);
        }

        /// <summary>
        /// Evaluator wrapper. Returns null on failure so callers can
        /// skip cleanly without rethrowing into the tick loop.
        /// </summary>
        private SavedSearchResult SafeEvaluate(SavedSearch saved)
        {
            try { return _evaluator.Evaluate(saved, MaxEvaluateLimit, 0); }
            catch (Exception ex)
            {
                _logger.Debug("[saved-search] eval '{Name}' failed: {Msg}", saved.Name, ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Sanity cap on per-eval result count for the broadcast tick. Increasing this
        /// would just inflate the match-delta event payload.
        /// </summary>
        private const int MaxEvaluateLimit = 100;

        private static (List<string> added, List<string> removed) ComputeDelta(IReadOnlyList<string> prev, IReadOnlyList<string> fresh)
        {
            // Case-insensitive sets: duplicates and case-only differences collapse. E.g. prev {a,
            // b}, fresh {B, c} gives added [c], removed [a].
            var prevSet = new HashSet<string>(prev  ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            var freshSet = new HashSet<string>(fresh ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            var added   = freshSet.Where(u => !prevSet.Contains(u)).ToList();
            var removed = prevSet.Where(u => !freshSet.Contains(u)).ToList();
            return (added, removed);
        }

        /// <summary>
        /// Returns true (and records the timestamp) if the saved search is under its
        /// per-hour broadcast cap. Drops the oldest timestamp once the 1h window
        /// rolls past it; cheap enough at default cadence (≤1 broadcast per tick).
        /// </summary>
        private bool ConsumeThrottle(string id, int maxPerHour, DateTime now)
        {
            // A cap of 0 or less blocks every broadcast for this search.
            if (maxPerHour <= 0) return false;
            // Timestamps strictly older than the cutoff are dropped; one exactly an hour old still
            // counts.
            var cutoff = now - TimeSpan.FromHours(1);
            lock (_windowLock)
            {
                if (!_broadcastWindow.TryGetValue(id, out var q))
                {
                    q = new Queue<DateTime>();
                    _broadcastWindow[id] = q;
                }
                while (q.Count > 0 && q.Peek() < cutoff) q.Dequeue();
                // E.g. cap 3 with three broadcasts in the last hour: refused and nothing is
                // enqueued.
                if (q.Count >= maxPerHour) return false;
                q.Enqueue(now);
                return true;
            }
        }
    }
}
