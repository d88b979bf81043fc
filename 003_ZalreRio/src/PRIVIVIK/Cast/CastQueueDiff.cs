using System;
using System.Collections.Generic;
using System.Linq;

namespace PRIVIVIK.Cast
{
    /// <summary>
    /// Reconciles the controller's intended tail with the receiver's actual queue.
    ///
    /// Already-played and current entries are retained. Replacing only the
    /// upcoming tail preserves that history while correcting reorder, stop, and
    /// foreign queue-control changes.
    /// </summary>
    public static class CastQueueDiff
    {
        /// <summary>
        /// IsEmpty ignores RequiresRefresh, so a refresh-only result also reads as empty. Check
        /// RequiresRefresh first.
        /// </summary>
        public sealed class Ops
        {
            public List<CastItem> Inserts { get; } = new List<CastItem>();
            /// <summary>itemId immediately before which the inserts go (null = append).</summary>
            public int? InsertBeforeItemId { get; set; }
            public List<int> RemoveItemIds { get; } = new List<int>();
            /// <summary>True when the matched tail needs QUEUE_REORDER after insert/remove.</summary>
            public bool ReorderNeeded { get; set; }
            public List<int> DesiredOrderItemIds { get; } = new List<int>();
            public bool RequiresRefresh { get; internal set; }
            public bool IsEmpty => Inserts.Count == 0 && RemoveItemIds.Count == 0 && !ReorderNeeded;
        }

        /// <summary>Compute receiver queue ops from controller-owned itemIds and a receiver queue refresh.</summary>
        public static Ops ComputeUpcoming(
            IReadOnlyList<CastItem> desired,
            IReadOnlyList<CastItem> onReceiver,
            int currentReceiverItemId)
        {
            // Bad bindings on the desired side are caller errors and throw. Inconsistencies in the
            // receiver snapshot return RequiresRefresh instead.
            if (desired == null) throw new ArgumentNullException(nameof(desired));
            if (onReceiver == null) throw new ArgumentNullException(nameof(onReceiver));

            var desiredIds = new HashSet<int>();
            foreach (var item in desired)
            {
                if (item == null)
                    throw new ArgumentException("An upcoming occurrence cannot be null.", nameof(desired));
                if (item.ReceiverItemId.HasValue
                    && (item.ReceiverItemId.Value <= 0 || !desiredIds.Add(item.ReceiverItemId.Value)))
                {
                    throw new ArgumentException(
                        "Upcoming receiver bindings must be positive and unique.", nameof(desired));
                }
            }

            var receiverIds = new HashSet<int>();
            var currentIndex = -1;
            for (int index = 0; index < onReceiver.Count; index++)
            {
                var item = onReceiver[index];
                if (item?.ReceiverItemId == null
                    || item.ReceiverItemId.Value <= 0
                    || !receiverIds.Add(item.ReceiverItemId.Value))
                {
                    return new Ops { RequiresRefresh = true };
                }
                if (item.ReceiverItemId.Value == currentReceiverItemId) currentIndex = index;
            }
            // The current item is not in the snapshot, so nothing can be anchored.
            if (currentIndex < 0) return new Ops { RequiresRefresh = true };

            var upcoming = onReceiver.Skip(currentIndex + 1).ToList();
            // Cannot throw on duplicate keys, because receiverIds already rejected duplicates.
            var receiverById = upcoming.ToDictionary(item => item.ReceiverItemId.Value);
            var matched = new List<CastItem>(desired.Count);
            foreach (var intended in desired)
            {
                CastItem bound = null;
                // A bound entry must find its own itemId in the tail with the same Key. Unbound
                // entries match null and become inserts.
                if (intended.ReceiverItemId.HasValue
                    && (!receiverById.TryGetValue(intended.ReceiverItemId.Value, out bound)
                        || bound.Key != intended.Key))
                {
                    return new Ops { RequiresRefresh = true };
                }
                matched.Add(bound);
            }
            return ComputeChanges(desired, upcoming, matched);
        }

        /// <summary>
        /// Match played and current items first, then bind the desired tail to
        /// what remains.
        /// </summary>
        public static Ops Compute(
            IReadOnlyList<CastItem> desired,
            IReadOnlyList<CastItem> onReceiver,
            int currentReceiverItemId)
        {
            // Matches by Key rather than by itemId. Duplicate keys pair up in receiver order.
            var o = new Ops();

            int currentIndex = -1;
            for (int i = 0; i < onReceiver.Count; i++)
                if (onReceiver[i].ReceiverItemId == currentReceiverItemId) { currentIndex = i; break; }

            // With an empty receiver queue, currentIndex stays -1 and every desired entry is
            // treated as upcoming.
            if (currentIndex < 0 && onReceiver.Count > 0)
            {
                // current item missing from receiver queue — nothing to compute
                return o;
            }

            // Each played or current entry removes the earliest desired entry with the same Key.
            // Example: desired [A,B,A] with played [A] gives [B,A].
            var upcoming = SubtractPlayed(desired,
                onReceiver.Take(currentIndex + 1)); // played + currently-playing

            // receiver tail after current, keyed by source for positional match
            var receiverTail = onReceiver.Skip(currentIndex + 1).ToList();

            var byKey = new Dictionary<string, Queue<CastItem>>();
            foreach (var r in receiverTail)
            {
                // Entries without an itemId cannot be addressed, so they are neither matched nor
                // removed.
                if (r.ReceiverItemId == null) continue;
                if (!byKey.TryGetValue(r.Key, out var q))
                    byKey[r.Key] = q = new Queue<CastItem>();
                q.Enqueue(r);
            }

            // match desired[..] to receiver items by key, preserving desired order
            var matched = new List<CastItem>(upcoming.Count);
            foreach (var d in upcoming)
            {
                matched.Add(byKey.TryGetValue(d.Key, out var q) && q.Count > 0
                    ? q.Dequeue() : null);
            }

            return ComputeChanges(upcoming, receiverTail, matched);
        }

        private static Ops ComputeChanges(
            IReadOnlyList<CastItem> desiredUpcoming,
            IReadOnlyList<CastItem> upcoming,
            List<CastItem> matched)
        {
            // matched[i] pairs with desiredUpcoming[i]; both lists must have the same length.
            var o = new Ops();

            // Remove receiver-side items that are no longer needed.
            var matchedIds = new HashSet<int>(
                matched.Where(m => m != null).Select(m => m.ReceiverItemId.Value));

            foreach (var r in upcoming)
            {
                if (r.ReceiverItemId == null) continue;
                if (!matchedIds.Contains(r.ReceiverItemId.Value))
                    o.RemoveItemIds.Add(r.ReceiverItemId.Value);
            }

            // Inserts: desired tail entries with no receiver match (desired order).
            int firstNullMatch = matched.IndexOf(null);
            if (firstNullMatch >= 0)
            {
                for (int i = 0; i < desiredUpcoming.Count; i++)
                    if (matched[i] == null) o.Inserts.Add(desiredUpcoming[i]);

                // anchor before the first matched item following the first insert
                for (int i = firstNullMatch + 1; i < matched.Count; i++)
                {
                    if (matched[i] != null)
                    {
                        o.InsertBeforeItemId = matched[i].ReceiverItemId;
                        break;
                    }
                }
            }

            // Compare current tail order (after removes/inserts) to desired order.
            var desiredMatched = matched.Where(m => m != null)
                .Select(m => m.ReceiverItemId.Value).ToList();
            var currentMatchedOrder = upcoming
                .Where(r => r.ReceiverItemId != null && matchedIds.Contains(r.ReceiverItemId.Value))
                .Select(r => r.ReceiverItemId.Value)
                .ToList();

            // Only matched ids are compared and listed. Inserted entries never appear in
            // DesiredOrderItemIds.
            if (!desiredMatched.SequenceEqual(currentMatchedOrder))
            {
                o.ReorderNeeded = true;
                o.DesiredOrderItemIds.AddRange(desiredMatched);
            }

            return o;
        }

        static List<CastItem> SubtractPlayed(
            IReadOnlyList<CastItem> desired, IEnumerable<CastItem> playedAndPlaying)
        {
            var remaining = desired.ToList();
            foreach (var p in playedAndPlaying)
            {
                // Removes one desired entry per played entry, not every entry sharing its Key.
                int i = remaining.FindIndex(d => d.Key == p.Key);
                if (i >= 0) remaining.RemoveAt(i);
            }
            return remaining;
        }
    }
}
