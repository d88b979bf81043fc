using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalreRio.Core.Search
{
    /// <summary>
    /// QoL-1: facet aggregation across the search candidate set.
    /// Returns counts of distinct values per requested facet, computed AFTER DSL filters
    /// have been applied so the buckets reflect what the user is choosing from. Anything outside
    /// the allowlist is silently dropped so a typo'd query param doesn't blow up the response.
    /// </summary>
    public static class FacetComputer
    {
        /// <summary>
        /// Allowlist of facets the engine knows how to extract from search item dicts. Add a
        /// case in <see cref="ExtractFacetValue"/> before extending this list.
        /// </summary>
        public static readonly string[] DefaultAllowed = { "genre", "decade", "rating", "year" };

        /// <summary>
        /// Null candidates or requested, or an empty allowlist, give an empty map. Otherwise every
        /// active facet gets a bucket dictionary, even if no candidate has a value for it. Facet
        /// names are compared case-insensitively and bucket values ordinally.
        /// </summary>
        public static Dictionary<string, Dictionary<string, int>> Compute(
            IEnumerable<IDictionary<string, object>> candidates,
            IEnumerable<string> requested,
            IEnumerable<string> allowed = null)
        {
            var result = new Dictionary<string, Dictionary<string, int>>(StringComparer.OrdinalIgnoreCase);
            if (candidates == null || requested == null) return result;

            var allow = new HashSet<string>((allowed ?? DefaultAllowed).Where(s => !string.IsNullOrEmpty(s)),
                StringComparer.OrdinalIgnoreCase);
            if (allow.Count == 0) return result;

            // Filter the requested list to allowed names; trim whitespace and dedupe (case-insensitive).
            var active = (requested ?? Enumerable.Empty<string>())
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Select(s => s.Trim().ToLowerInvariant())
                .Where(allow.Contains)
                .Distinct()
                .ToArray();
            if (active.Length == 0) return result;

            // Pre-creating every active facet guarantees the result[f] lookup in the candidate
            // loop always finds its bucket.
            foreach (var f in active)
                result[f] = new Dictionary<string, int>(StringComparer.Ordinal);

            foreach (var item in candidates)
            {
                if (item == null) continue;
                foreach (var f in active)
                {
                    string v = ExtractFacetValue(f, item);
                    if (string.IsNullOrEmpty(v)) continue; // skip null/empty bucket — typed values only
                    var bucket = result[f];
                    bucket.TryGetValue(v, out int cur);
                    bucket[v] = cur + 1;
                }
            }

            return result;
        }

        /// <summary>
        /// Per-facet extractor. Returns null when the item has no value for the
        /// facet (these are skipped entirely so they don't add a "(empty)" bucket).
        /// </summary>
        private static string ExtractFacetValue(string facet, IDictionary<string, object> item)
        {
            switch (facet)
            {
                case "genre":
                    return Trimmed(item, "genre");
                case "year":
                    return ValidYear(Trimmed(item, "year"));
                case "decade":
                    {
                        string y = ValidYear(Trimmed(item, "year"));
                        if (y == null) return null;
                        // ValidYear only returns four-digit strings, so Parse can't fail. For
                        // example, "1987-06-01" gives 1987, which becomes "1980s".
                        int yr = int.Parse(y);
                        return string.Format("{0}s", (yr / 10) * 10);
                    }
                case "rating":
                    {
                        string r = Trimmed(item, "rating");
                        // Only the exact string "0" counts as unrated. The value is already
                        // trimmed, so " 0" is caught too.
                        if (string.IsNullOrEmpty(r) || r == "0") return null; // unrated
                        return r;
                    }
                default:
                    // Reached only for names a caller adds through a custom allowlist; it reads
                    // the item key of the same name.
                    return Trimmed(item, facet);
            }
        }

        /// <summary>
        /// Takes the first four characters when they're all digits and form a value of 1000 or
        /// more. "19875" gives "1987"; "987" and "0999" give null.
        /// </summary>
        private static string ValidYear(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            // Accept "YYYY" or "YYYY-..." prefixes; reconstruct exactly the first 4 digits to avoid
            // bucketing on weird suffixes the source might emit.
            int ix = 0, n = 0;
            while (ix < s.Length && ix < 4 && s[ix] >= '0' && s[ix] <= '9')
            {
                n = n * 10 + (s[ix] - '0');
                ix++;
            }
            if (ix < 4 || n < 1000) return null;
            return n.ToString();
        }

        /// <summary>
        /// Whitespace-only values count as missing, the same as an absent key or a null value.
        /// </summary>
        private static string Trimmed(IDictionary<string, object> item, string key)
        {
            if (!item.TryGetValue(key, out object raw) || raw == null) return null;
            string s = raw.ToString();
            if (string.IsNullOrEmpty(s)) return null;
            s = s.Trim();
            return s.Length == 0 ? null : s;
        }
    }
}
