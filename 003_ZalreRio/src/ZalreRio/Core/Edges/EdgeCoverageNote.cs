/*
 * Builds a one-line edge status label, checked in order: the switch first, then a null or missing
 * file, then building, and otherwise the counts.
 */
using System.Globalization;
using ZalreRio.Core.Store;

namespace ZalreRio.Core.Edges
{
    public static class EdgeCoverageNote
    {
        public static string For(EdgeCoverage c, bool disabled)
        {
            if (disabled) return "edges off (switch)";
            if (c == null || !c.Present || c.State == EdgeLookup.NoFile) return "no edge file";
            if (c.State == EdgeLookup.Building) return "edges: building…";
            var inv = CultureInfo.InvariantCulture;
            // Invariant N0 groups thousands with commas, so 1234 of 5000 gives "edges: 1,234 of
            // 5,000".
            return "edges: " + c.WithEdges.ToString("N0", inv) + " of " + c.Total.ToString("N0", inv);
        }
    }
}
