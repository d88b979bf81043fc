using System;
using System.Collections.Generic;

namespace ZalreRio.Core
{
    /// <summary>
    /// Touch-to-play's decision, pure: the tap has already been converted to (valence, arousal), and this answers
    /// with a url to play or nothing, and decides neither that nor how to play it.
    /// </summary>
    public static class MoodMapHit
    {
        /// <summary>
        /// The closest track to the tap, within reach. A track within reach with the same url as
        /// <paramref name="nowUrl"/> takes it regardless of distance.
        /// </summary>
        /// <remarks>
        /// Measured in normalised distance rather than in canvas pixels: a reach that
        /// rounds away when 23 000 tracks overlap and too large on a narrow screen is no reach, and what the screen
        /// makes of the reach stays a drawing decision.
        /// </remarks>
        public static string Nearest(IReadOnlyList<MoodMapPoint> points, string nowUrl,
            double v, double a, double reachV, double reachA)
        {
            // A reach of zero or less returns nothing, which also keeps the divisions below away
            // from zero.
            if (points == null || reachV <= 0 || reachA <= 0) return null;

            string best = null;
            // The score is squared distance in units of reach, so 1.0 is the edge of the ellipse.
            // With reach (0.1, 0.05), an offset of (0.05, 0.025) scores 0.25 + 0.25 = 0.5.
            var bestScore = 1.0;   // nothing past the reach is a hit
            foreach (var p in points)
            {
                if (p == null || string.IsNullOrEmpty(p.Url)) continue;
                var dv = (p.Valence - v) / reachV;
                var da = (p.Arousal - a) / reachA;
                var score = dv * dv + da * da;
                if (score > 1.0) continue;

                // Returns at once, even if a closer point was already seen.
                if (nowUrl != null && string.Equals(p.Url, nowUrl, StringComparison.OrdinalIgnoreCase))
                {
                    return p.Url;
                }
                // Strict, so a point exactly on the edge only wins as the playing track, and a tie
                // keeps the earlier point.
                if (score < bestScore) { bestScore = score; best = p.Url; }
            }
            return best;
        }
    }
}
