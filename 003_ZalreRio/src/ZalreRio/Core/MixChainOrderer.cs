using System;
using System.Collections.Generic;

namespace ZalreRio.Core
{
    /// <summary>
    /// Orders a shuffle run into the best harmonic+tempo chain starting at a given
    /// track, using the Camelot wheel as the harmonic metric, for DJ use where
    /// tracks will overlap. A greedy nearest-neighbour walk: from the anchor,
    /// repeatedly pick the unplayed track with the smallest harmonic distance to
    /// the last, breaking ties on tempo proximity. Tracks with no Camelot code
    /// (non-tonal content) are appended at the end in their original order.
    ///
    /// Operates on indices into caller-supplied parallel keys.
    /// </summary>
    public static class MixChainOrderer
    {
        public readonly struct MixItem
        {
            public readonly string Camelot;
            public readonly double? Bpm;
            public MixItem(string camelot, double? bpm) { Camelot = camelot; Bpm = bpm; }
        }

        /// <summary>
        /// Returns indices into <paramref name="items"/> in chain order, starting
        /// at <paramref name="anchorIndex"/> (0 when out of range).
        /// </summary>
        public static List<int> Order(IReadOnlyList<MixItem> items, int anchorIndex = 0)
        {
            var order = new List<int>();
            if (items == null || items.Count == 0) return order;
            // An out-of-range anchor silently falls back to index 0.
            if (anchorIndex < 0 || anchorIndex >= items.Count) anchorIndex = 0;

            var remaining = new List<int>();
            var codeless = new List<int>();
            for (int i = 0; i < items.Count; i++)
            {
                if (i == anchorIndex) continue;
                if (string.IsNullOrEmpty(items[i].Camelot)) codeless.Add(i);
                else remaining.Add(i);
            }

            order.Add(anchorIndex);
            var last = items[anchorIndex];
            while (remaining.Count > 0)
            {
                // Each step scans every remaining item, so ordering is quadratic in the count.
                // Because the comparison is strict, a tie on both distance and tempo keeps the
                // earliest remaining item.
                int best = 0;
                double bestDist = double.MaxValue;
                double bestGap = double.MaxValue;
                for (int k = 0; k < remaining.Count; k++)
                {
                    var cand = items[remaining[k]];
                    double d = CamelotCode.Distance(last.Camelot, cand.Camelot);
                    double gap = TempoGap(last.Bpm, cand.Bpm);
                    if (d < bestDist || (d == bestDist && gap < bestGap))
                    {
                        bestDist = d; bestGap = gap; best = k;
                    }
                }
                order.Add(remaining[best]);
                last = items[remaining[best]];
                remaining.RemoveAt(best);
            }

            order.AddRange(codeless);
            return order;
        }

        // Smallest BPM gap treating double/half time as compatible, so a 160→80
        // step scores as tempo-equal rather than maximally distant.
        private static double TempoGap(double? a, double? b)
        {
            // A missing or non-positive BPM scores 24, so on equal harmonic distance any known
            // pair closer than 24 BPM wins.
            if (!a.HasValue || !b.HasValue || a.Value <= 0 || b.Value <= 0) return 24.0;
            double x = a.Value, y = b.Value;
            // 160 vs 80 gives min(80, 0, 120) = 0. 128 vs 130 gives 2.
            return Math.Min(Math.Abs(x - y),
                   Math.Min(Math.Abs(x - 2 * y), Math.Abs(x - y / 2)));
        }
    }
}
