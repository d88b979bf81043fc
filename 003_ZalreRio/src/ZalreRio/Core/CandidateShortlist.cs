using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalreRio.Core
{
    // The shortlist an engine rescores every step. Capping the shortlist caps
    // the per-step allocation and CPU cost of scoring.
    internal static class CandidateShortlist
    {
        /// <summary>
        /// The limit never drops below 500. A count of 20 gives 500, a count of 800 gives 800, and
        /// a negative count is treated as 0.
        /// </summary>
        internal static int LimitFor(int count)
        {
            return Math.Max(500, Math.Max(0, count));
        }

        /// <summary>
        /// The target is ten times the count, bounded by the limit. Count 20 gives 200, count 80
        /// gives min(500, 800) = 500, and a count of 0 or less gives 0.
        /// </summary>
        internal static int TargetFor(int count)
        {
            return (int)Math.Min((long)LimitFor(count), 10L * Math.Max(0, count));
        }

        // Scores ranked candidates (highest first), takes the first `target`
        // plus any further candidates tying the cut-off score, up to `limit`.
        // When a reservation filter is supplied the result keeps enough
        // candidates tryable to fill the reservable slots; `reserve` is invoked
        // for each candidate the filter accepts.
        internal static List<T> Take<T>(IReadOnlyList<T> ranked, int count, Func<T, double> score,
            Func<T, bool> canReserve = null, Action<T> reserve = null)
        {
            int limit = LimitFor(count);
            int limited = Math.Min(ranked.Count, limit);
            int target = Math.Min(limited, TargetFor(count));
            int boundary = target;
            // A zero count or an empty ranked list leaves nothing to take.
            if (boundary <= 0)
            {
                return new List<T>();
            }

            double cutoff = score(ranked[boundary - 1]);
            // Ties are found by exact double equality, and the extension stops at `limited` even
            // mid-tie.
            while (boundary < limited && score(ranked[boundary]) == cutoff)
            {
                boundary++;
            }

            if (canReserve == null)
            {
                return ranked.Take(boundary).ToList();
            }

            var selected = new HashSet<int>();
            // Reservable candidates are sought through the whole ranked list, past the limit,
            // until `target` of them are reserved.
            for (int i = 0; i < ranked.Count && selected.Count < target; i++)
            {
                if (canReserve(ranked[i]))
                {
                    if (reserve != null)
                    {
                        reserve(ranked[i]);
                    }
                    selected.Add(i);
                }
            }

            // Top-ranked indices fill the rest, and the set skips indices already reserved, so the
            // result never exceeds `limited` entries.
            for (int i = 0; i < boundary && selected.Count < limited; i++)
            {
                selected.Add(i);
            }

            // The result is in rank order whichever pass picked each candidate.
            return selected.OrderBy(i => i).Select(i => ranked[i]).ToList();
        }
    }
}
