/*
 * Picks the suggestion values whose normalised form starts with the normalised prefix typed so
 * far. It returns the values in their original spelling, in list order, and stops once cap items
 * are found. One overload takes precomputed normalised values; the other computes them on each
 * call.
 */
using System;
using System.Collections.Generic;
using MBXU.Search;

namespace ZalreRio.Core.SearchDsl
{
    public static class EntityValueFilter
    {
        /// <summary>
        /// raw and folded are parallel lists, and only the length of the shorter one is scanned. A
        /// null folded entry is skipped. An empty prefix matches every non-null entry, and the
        /// comparison is ordinal.
        /// </summary>
        public static IReadOnlyList<string> Match(
            IReadOnlyList<string> raw, IReadOnlyList<string> folded, string prefix, int cap)
        {
            var hits = new List<string>();
            if (raw == null || folded == null || cap <= 0) return hits;
            // The prefix is normalised the same way as the folded values before comparing.
            string p = Normalizer.Normalize(prefix ?? "");
            int n = Math.Min(raw.Count, folded.Count);
            for (int i = 0; i < n && hits.Count < cap; i++)
            {
                string f = folded[i];
                if (f == null) continue;
                if (p.Length != 0 && !f.StartsWith(p, StringComparison.Ordinal)) continue;
                hits.Add(raw[i]);
            }
            return hits;
        }
        // values == null → nothing to suggest.
        public static IReadOnlyList<string> Match(
            IReadOnlyList<string> values, string prefix, int cap)
        {
            if (values == null || cap <= 0) return new List<string>();
            // The normalised list built here goes in as the folded argument, while the input
            // values are what gets returned.
            var raw = new List<string>(values.Count);
            for (int i = 0; i < values.Count; i++)
                raw.Add(values[i] == null ? null : Normalizer.Normalize(values[i]));
            return Match(values, raw, prefix, cap);
        }
    }
}
