using System.Collections.Generic;
using System.Linq;

namespace ZalreRio.Core
{
    /// <summary>Outcome of a pool selection — <c>FellBackToUnfiltered</c> is the
    /// signal that the floor was not met even with every located candidate
    /// in, so a caller can say it out loud.</summary>
    public class FunnelPoolResult
    {
        public List<string> Selected { get; set; } = new List<string>();
        public double FinalReach { get; set; }
        public int WideningSteps { get; set; }
        public bool FellBackToUnfiltered { get; set; }
    }

    /// <summary>The pool inlet: the selection rule the funnel runs on.
    ///
    /// Pure and generic (track id + optional position): no WinForms, so a
    /// standalone harness can drive it. Distance is the nearest point on the
    /// path, not centroid proximity — a whole-set centroid is a midpoint that
    /// can empty the pool between two coherent groups.</summary>
    public static class FunnelPoolSelector
    {
        /// <summary>Reach added per widening step until the floor clears.</summary>
        public const double ReachStep = 0.1;

        /// <summary>Single-center shim — tests and callers that reason about
        /// one point keep working unchanged.</summary>
        public static FunnelPoolResult Select(
            IReadOnlyList<(string Id, (double Key, double Arousal)? Position)> candidates,
            (double Key, double Arousal) center,
            double initialReach,
            int minPool,
            ISet<string> alwaysInclude = null)
            => SelectRoute(candidates, new[] { center }, initialReach, minPool, alwaysInclude);

        /// <summary>
        /// <paramref name="candidates"/>: id paired with its coordinates — null
        /// when unknown; unknown never matches a reach test. Selection:
        /// everything within <paramref name="initialReach"/> of the nearest
        /// segment of <paramref name="route"/>; while the floor is unmet, the
        /// reach widens by <see cref="ReachStep"/> and the pool is re-selected,
        /// until every located candidate is in; <c>FellBackToUnfiltered</c>
        /// says when the floor is still unmet.
        /// <paramref name="alwaysInclude"/> ids ride along as a post-step.
        /// </summary>
        public static FunnelPoolResult SelectRoute(
            IReadOnlyList<(string Id, (double Key, double Arousal)? Position)> candidates,
            IReadOnlyList<(double Key, double Arousal)> route,
            double initialReach,
            int minPool,
            ISet<string> alwaysInclude = null)
        {
            // Candidates without a position never enter the reach test. They count neither toward
            // the floor nor toward "every located candidate in".
            var located = (candidates ?? System.Array.Empty<(string, (double, double)?)>())
                .Where(c => c.Position.HasValue).ToList();
            var reach = initialReach;
            var steps = 0;
            List<string> selected;
            while (true)
            {
                selected = located
                    .Where(c => RouteDistance(c.Position.Value, route) <= reach)
                    .Select(c => c.Id).ToList();
                // Stops when the floor is met, when every located candidate is in, or when there
                // is no route. With no route, RouteDistance is MaxValue and widening could never
                // select anything. An empty located list, or minPool of 0 or less, stops on the
                // first pass.
                if (selected.Count >= minPool || selected.Count == located.Count
                    || route == null || route.Count == 0) break;
                // Example: initial reach 0.2 with the farthest located candidate at 0.45 takes
                // three steps, ending near 0.5. Float addition may leave it slightly above.
                reach += ReachStep;
                steps++;
            }
            // Judged before always-included ids are added, so they never hide a missed floor.
            var fellBack = selected.Count < minPool;

            // Always-included ids ride along after the floor check: added
            // only when not already in, and they do not count toward the floor.
            if (alwaysInclude != null && alwaysInclude.Count > 0)
                foreach (var c in (candidates ?? System.Array.Empty<(string, (double, double)?)>()))
                    if (!(c.Position.HasValue && RouteDistance(c.Position.Value, route) <= reach)
                        && alwaysInclude.Contains(c.Id))
                        selected.Add(c.Id);

            // FinalReach is the reach at loop exit. The always-include pass also used it to decide
            // which ids were already in.
            return new FunnelPoolResult
            {
                Selected = selected,
                FinalReach = reach,
                WideningSteps = steps,
                FellBackToUnfiltered = fellBack,
            };
        }

        /// <summary>Shortest distance from a position to ANY segment of the
        /// path. A two-point path is one segment; a single point degenerates to
        /// point distance. MaxValue for an empty path.</summary>
        public static double RouteDistance((double Key, double Arousal) p,
            IReadOnlyList<(double Key, double Arousal)> route)
        {
            // A null or empty route selects nothing at any finite reach.
            if (route == null || route.Count == 0) return double.MaxValue;
            if (route.Count == 1) return Distance(p, route[0]);
            var best = double.MaxValue;
            // A route of n points has n-1 segments, each from route[i] to route[i+1].
            for (int i = 0; i < route.Count - 1; i++)
            {
                var d = SegmentDistance(p, route[i], route[i + 1]);
                if (d < best) best = d;
            }
            return best;
        }

        // Distance from p to the segment a-b: the projection of p onto the
        // line, clamped to the segment's extent.
        private static double SegmentDistance((double Key, double Arousal) p,
            (double Key, double Arousal) a, (double Key, double Arousal) b)
        {
            var dk = b.Key - a.Key;
            var da = b.Arousal - a.Arousal;
            var lenSq = dk * dk + da * da;
            // Coincident endpoints would divide by zero below.
            if (lenSq <= 0) return Distance(p, a);  // degenerate segment: a point
            // t is where p projects onto the line, as a fraction of a-b. With a (0,0), b (2,0) and
            // p (3,1), t is 1.5.
            var t = ((p.Key - a.Key) * dk + (p.Arousal - a.Arousal) * da) / lenSq;
            // Clamping keeps the nearest point on the segment. The example above clamps t to 1 and
            // measures to (2,0), distance 1.
            if (t < 0) t = 0; else if (t > 1) t = 1;
            return Distance(p, (a.Key + t * dk, a.Arousal + t * da));
        }

        private static double Distance((double Key, double Arousal) a,
            (double Key, double Arousal) b)
        {
            var dk = a.Key - b.Key;
            var dr = a.Arousal - b.Arousal;
            // Euclidean distance, with key and arousal weighted equally.
            return System.Math.Sqrt(dk * dk + dr * dr);
        }
    }
}
