using System;
using System.Collections.Generic;
using System.Reflection;

namespace ZalreRio.Core.Search
{
    /// <summary>
    /// QoL-2: per-query top hit — scores the candidates in every type bucket and picks the
    /// global max. Computed at search time from the candidates already in hand; no app
    /// coupling means unit tests can run headless.
    ///
    /// Score formula:
    ///   <code>score = matchScore(name, query) × typeMultiplier</code>
    /// where matchScore ∈ {exact=1.0, startswith=0.7, contains=0.5, otherwise=0.3} and the
    /// type multiplier comes from <see cref="TypeBias"/>. Ties are broken by play count.
    /// </summary>
    public static class TopHitChooser
    {
        /// <summary>
        /// Same weights as TypeBias's own property defaults, so new TypeBias() behaves identically.
        /// </summary>
        public static readonly TypeBias DefaultBias = new TypeBias
        {
            Artist = 1.5,
            Album = 1.3,
            Playlist = 1.2,
            Track = 1.0
        };

        /// <summary>
        /// Score every item in every non-empty bucket and return the global winner. Pure function
        /// of input — no I/O, no shared state, safe to call from any thread.
        /// </summary>
        /// <param name="query">User query. Empty returns null (no notion of "best match").</param>
        /// <param name="bucketItems">Bucket-name → projected item list. Buckets that are null,
        /// empty or of an unknown type are skipped.</param>
        /// <param name="bias">Type weighting. Pass null to use <see cref="DefaultBias"/>.</param>
        public static TopHit Pick(string query, IDictionary<string, IReadOnlyList<object>> bucketItems, TypeBias bias)
        {
            // The query is lowered once here; Score lowers only the candidate names.
            if (string.IsNullOrEmpty(query) || bucketItems == null) return null;
            bias = bias ?? DefaultBias;
            string qLower = query.ToLowerInvariant();

            TopHit best = null;
            // seq numbers items across all buckets in bucketItems' enumeration order, so "earlier"
            // for tie-breaks depends on that order.
            int bestPlays = -1;
            int bestSeed = int.MaxValue;
            int seq = 0;

            foreach (var kv in bucketItems)
            {
                string bucket = kv.Key;
                var items = kv.Value;
                if (items == null || items.Count == 0) continue;

                double mult = MultiplierFor(bucket, bias);
                // A bias weight of zero or less excludes that bucket entirely, just like an
                // unknown bucket name.
                if (mult <= 0) continue;

                foreach (var item in items)
                {
                    if (item == null) continue;
                    string primaryName = ExtractPrimaryName(bucket, item);
                    // Items without a primary name never win. If no item has one, Pick returns
                    // null.
                    if (string.IsNullOrEmpty(primaryName)) continue;

                    var (matchScore, tier) = Score(primaryName, qLower);
                    double score = matchScore * mult;
                    int plays = ExtractPlayCount(bucket, item);

                    // Scores within 1e-9 count as tied, so floating error from the multiplication
                    // can't decide the winner. A tie then goes to more plays; with equal plays the
                    // item seen first stays. Example: an artist starting with the query
                    // (0.7×1.5=1.05) beats an exact track match (1.0×1.0=1.0).
                    bool beats = false;
                    if (best == null) beats = true;
                    else if (score > best.Score + 1e-9) beats = true;
                    else if (Math.Abs(score - best.Score) < 1e-9)
                    {
                        // Tie-break: more plays wins, then earlier insertion (seed order).
                        if (plays > bestPlays) beats = true;
                        else if (plays == bestPlays && seq < bestSeed) beats = true;
                    }

                    if (beats)
                    {
                        best = new TopHit
                        {
                            Type = SingularType(bucket),
                            Score = Math.Round(score, 3),
                            Item = item,
                            Reason = ReasonFor(bucket, tier, plays)
                        };
                        bestPlays = plays;
                        bestSeed = seq;
                    }
                    seq++;
                }
            }
            return best;
        }

        private enum MatchTier { None = 0, Contains = 1, StartsWith = 2, Exact = 3 }

        private static (double score, MatchTier tier) Score(string primaryName, string qLower)
        {
            // Lowercase with the invariant culture to keep behaviour stable on test and in production.
            // The caller already lowercases the query; primaryName gets a per-item ToLowerInvariant — for
            // typical 5–20 candidate sets the cost is negligible.
            string nameLower = primaryName.ToLowerInvariant();
            // Tiers are checked strictest first, using ordinal comparison after invariant
            // lowering. A name that doesn't contain the query still scores 0.3, so every named
            // item competes. For example, an unmatched artist scores 0.45 and still beats an
            // unmatched track at 0.3.
            if (nameLower == qLower) return (1.0, MatchTier.Exact);
            if (nameLower.StartsWith(qLower, StringComparison.Ordinal)) return (0.7, MatchTier.StartsWith);
            if (nameLower.IndexOf(qLower, StringComparison.Ordinal) >= 0) return (0.5, MatchTier.Contains);
            return (0.3, MatchTier.None);
        }

        private static double MultiplierFor(string bucket, TypeBias bias)
        {
            // Bucket names match case-insensitively, and only these four plural names carry
            // weight.
            switch (bucket?.ToLowerInvariant())
            {
                case "artists":   return bias.Artist;
                case "albums":    return bias.Album;
                case "playlists": return bias.Playlist;
                case "tracks":    return bias.Track;
                default:          return 0; // unknown bucket — skip
            }
        }

        private static string SingularType(string bucket)
        {
            switch (bucket?.ToLowerInvariant())
            {
                case "artists":   return "artist";
                case "albums":    return "album";
                case "playlists": return "playlist";
                case "tracks":    return "track";
                // Unknown bucket names pass through unchanged.
                default:          return bucket ?? "";
            }
        }

        private static string ReasonFor(string bucket, MatchTier tier, int playCount)
        {
            string t = SingularType(bucket);
            switch (tier)
            {
                case MatchTier.Exact:      return "exact " + t + " name match";
                case MatchTier.StartsWith: return t + " name starts with query";
                case MatchTier.Contains:
                    // The "top-played" wording needs only a positive play count, not a comparison
                    // with other tracks.
                    if (string.Equals(bucket, "tracks", StringComparison.OrdinalIgnoreCase) && playCount > 0)
                        return "top-played track containing query";
                    return t + " name contains query";
                default:                   return t + " matched secondary field";
            }
        }

        /// <summary>
        /// Per-type primary-name extractor. Tries a sensible set of field names — different
        /// item shapes surface the canonical label under different keys (artist.name vs album.album
        /// vs playlist.name vs song.title vs song.name).
        /// </summary>
        private static string ExtractPrimaryName(string bucket, object item)
        {
            switch (bucket?.ToLowerInvariant())
            {
                case "artists":   return ToStr(GetField(item, "name"));
                // Albums prefer the "album" key and fall back to "name".
                case "albums":    return ToStr(GetField(item, "album", "name"));
                case "playlists": return ToStr(GetField(item, "name"));
                case "tracks":    return ToStr(GetField(item, "title", "name"));
                default:          return ToStr(GetField(item, "name", "title"));
            }
        }

        private static int ExtractPlayCount(string bucket, object item)
        {
            // Dictionary-shaped rows expose the play count as a key; any other shape falls back to
            // reflection-based property lookup — same GetField bridge as the primary-name extractor.
            var v = GetField(item, "playCount", "PlayCount");
            if (v == null) return 0;
            // Values that can't convert to int, or that overflow it, count as zero plays.
            try { return Convert.ToInt32(v); } catch { return 0; }
        }

        // ---- name-extraction shims ----

        private static object GetField(object item, params string[] candidateNames)
        {
            if (item == null) return null;

            if (item is IDictionary<string, object> dict)
            {
                foreach (var nm in candidateNames)
                {
                    // For each candidate name, the exact key is tried first, then a
                    // case-insensitive scan. An earlier candidate name in any casing therefore
                    // wins over a later name.
                    if (dict.TryGetValue(nm, out var v) && v != null) return v;
                    // Case-insensitive fallback for keys that came out with different casing.
                    foreach (var kv in dict)
                    {
                        if (kv.Value != null && string.Equals(kv.Key, nm, StringComparison.OrdinalIgnoreCase))
                            return kv.Value;
                    }
                }
                return null;
            }

            Type t = item.GetType();
            foreach (var nm in candidateNames)
            {
                // For non-dictionary items, public instance properties are matched
                // case-insensitively. A null value falls through to the next candidate name.
                var p = t.GetProperty(nm, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (p != null && p.CanRead)
                {
                    var v = p.GetValue(item);
                    if (v != null) return v;
                }
            }
            return null;
        }

        /// <summary>
        /// Null becomes "", which Pick treats as a missing name.
        /// </summary>
        private static string ToStr(object o) => o == null ? "" : o.ToString();
    }

    public sealed class TypeBias
    {
        /// <summary>Artist lifts highest because artist-named queries usually mean "the
        /// artist page" — it wins even when no exact name match exists.</summary>
        public double Artist { get; set; } = 1.5;
        public double Album { get; set; } = 1.3;
        public double Playlist { get; set; } = 1.2;
        public double Track { get; set; } = 1.0;
    }

    public sealed class TopHit
    {
        public string Type { get; set; }
        public double Score { get; set; }
        public object Item { get; set; }
        public string Reason { get; set; }
    }
}
