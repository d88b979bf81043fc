using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ZalreRio.Core.Slices
{
    public sealed class SliceValue
    {
        public string Value;            // "1998", "2010s", "5", "Rock", "Unrated"
        public int Albums;
        public List<AlbumIndex.AlbumEntry> Preview;
    }

    public sealed class SliceMore
    {
        public string Value;
        public int Albums;
    }

    public sealed class SliceResult
    {
        public string By;
        public int Total;
        public List<SliceValue> Values = new List<SliceValue>();
        public List<SliceMore> More = new List<SliceMore>();
    }

    /// <summary>
    /// Fold an album list into ranked value buckets. The top-N buckets carry
    /// a preview of their albums (newest added first); the rest go into a
    /// "more" tail with counts only. Membership per value is computed once
    /// over the album list.
    /// </summary>
    public static class SliceAggregator
    {
        public static readonly string[] Fields = new[] { "genre", "year", "decade", "rating", "mood" };
        public const string UnknownYear = "Unknown";
        public const string Unrated = "Unrated";
        public const string NoMood = "No mood data";

        public static SliceResult Compute(
            IReadOnlyList<AlbumIndex.AlbumEntry> albums,
            string by,
            int topN,
            int preview,
            Func<string, string> moodChannelOf)  // track url -> mood channel; null = none
        {
            // Array.IndexOf uses case-sensitive equality, so "Genre" is rejected here even though
            // bucket keys ignore case.
            if (Array.IndexOf(Fields, by) < 0)
                throw new ArgumentException("unknown slice field: " + by, "by");
            var r = new SliceResult { By = by };
            // The field is validated first, so an empty list still throws for a bad field. A valid
            // field with no albums gives Total 0 and empty lists.
            if (albums == null || albums.Count == 0) return r;

            // Keys that differ only in case merge, for example "rock" and "Rock". The bucket keeps
            // the spelling seen first.
            var groups = new Dictionary<string, List<AlbumIndex.AlbumEntry>>(StringComparer.OrdinalIgnoreCase);
            string missing = MissingBucketFor(by);
            foreach (var a in albums)
            {
                if (a == null) continue;
                foreach (var raw in ValuesOf(a, by, moodChannelOf))
                {
                    // Genre has no missing bucket, so a null genre entry is dropped instead of
                    // counted.
                    string v = raw ?? missing;
                    if (v == null) continue;
                    List<AlbumIndex.AlbumEntry> list;
                    if (!groups.TryGetValue(v, out list)) groups[v] = list = new List<AlbumIndex.AlbumEntry>();
                    list.Add(a);
                }
            }

            // The missing bucket always ranks after every real value, whatever its count. Ties in
            // count fall back to name order.
            var ranked = groups.Select(kv => new { Value = kv.Key, List = kv.Value })
                .OrderBy(x => string.Equals(x.Value, missing, StringComparison.OrdinalIgnoreCase) ? 1 : 0)
                .ThenByDescending(x => x.List.Count)
                .ThenBy(x => x.Value, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Total counts every bucket, including those that go to More.
            r.Total = ranked.Count;
            // A topN of zero or less still gives one previewed bucket.
            int cap = Math.Max(1, topN);
            for (int i = 0; i < ranked.Count; i++)
            {
                var g = ranked[i];
                if (i < cap)
                {
                    // Preview: newest added first, then by name; unparseable
                    // dates sort last.
                    var prev = g.List.OrderByDescending(AddedTicks)
                        .ThenBy(a => a.Name, StringComparer.OrdinalIgnoreCase);
                    r.Values.Add(new SliceValue
                    {
                        Value = g.Value,
                        Albums = g.List.Count,
                        Preview = preview > 0 ? prev.Take(preview).ToList() : prev.ToList()
                    });
                }
                else
                {
                    r.More.Add(new SliceMore { Value = g.Value, Albums = g.List.Count });
                }
            }
            return r;
        }

        private static long AddedTicks(AlbumIndex.AlbumEntry a)
        {
            return DateAddedParser.Ticks(a == null ? null : a.DateAdded);
        }

        /// <summary>
        /// The star value a slice buckets by: the album's own rating when
        /// positive; otherwise, with rated tracks, the rounded track average;
        /// nothing rated → null ("Unrated").
        /// </summary>
        public static int? EffectiveRating(AlbumIndex.AlbumEntry a)
        {
            if (a == null) return null;
            if (a.RatingStars.HasValue && a.RatingStars.Value > 0) return a.RatingStars.Value;
            // Halves round up, so a sum of 7 over 2 tracks gives 3.5, which becomes 4. Banker's
            // rounding would turn 2.5 into 2, but this gives 3.
            if (a.RatedTrackCount > 0) return (int)Math.Round(a.RatedTrackSum / a.RatedTrackCount, MidpointRounding.AwayFromZero);
            return null;
        }

        /// <summary>
        /// The album's majority mood channel across its tracks, via the
        /// caller's track → channel map. A tie goes to the alphabetically
        /// first channel; no mood data → null ("No mood data").
        /// </summary>
        public static string MajorityMood(AlbumIndex.AlbumEntry a, Func<string, string> moodChannelOf)
        {
            if (a == null || moodChannelOf == null || a.TrackUrls == null) return null;
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var t in a.TrackUrls)
            {
                string ch = moodChannelOf(t);
                if (string.IsNullOrEmpty(ch)) continue;
                int n;
                counts[ch] = counts.TryGetValue(ch, out n) ? n + 1 : 1;
            }
            if (counts.Count == 0) return null;
            // Ties go to the case-insensitive alphabetical first. For example, 2 "calm" and 2
            // "Bright" gives "Bright".
            return counts.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase).First().Key;
        }

        private static string MissingBucketFor(string by)
        {
            switch (by)
            {
                case "year":
                case "decade": return UnknownYear;
                case "rating": return Unrated;
                case "mood": return NoMood;
                default: return null;
            }
        }

        /// <summary>
        /// The slice field's value(s) for one album (genre may be several =
        /// one album in several value groups). Missing values are yielded as
        /// null → counted into the per-field missing bucket.
        /// year/decade come from the Year metadata; rating the album-level
        /// effective star; mood the majority mood channel.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<string> ValuesOf(AlbumIndex.AlbumEntry a, string by, Func<string, string> moodChannelOf)
        {
            var v = new System.Collections.Generic.List<string>();
            switch (by)
            {
                case "genre":
                    // An album with several genres adds one to each of those groups.
                    if (a.Genres != null && a.Genres.Count > 0) foreach (var g in a.Genres) v.Add(g);
                    break;
                case "year":
                {
                    int? y = YearOf(a);
                    v.Add(y == null ? null : y.Value.ToString(CultureInfo.InvariantCulture));
                    break;
                }
                case "decade":
                {
                    int? y = YearOf(a);
                    // Integer division drops the last digit, so 1998 becomes 1990 and the key is
                    // "1990s".
                    v.Add(y == null ? null : ((y.Value / 10) * 10).ToString(CultureInfo.InvariantCulture) + "s");
                    break;
                }
                case "rating":
                {
                    int? r = EffectiveRating(a);
                    v.Add(r == null ? null : r.Value.ToString(CultureInfo.InvariantCulture));
                    break;
                }
                case "mood":
                    v.Add(MajorityMood(a, moodChannelOf));
                    break;
            }
            return v;
        }

        private static int? YearOf(AlbumIndex.AlbumEntry a)
        {
            var y = a.Year;
            if (string.IsNullOrWhiteSpace(y) || y.Length < 4) return null;
            int n;
            // Only the first four characters count, so "1998-05-01" gives 1998. NumberStyles.None
            // rejects signs and spaces, so " 998" and "-998" give null.
            if (!int.TryParse(y.Substring(0, 4), NumberStyles.None, CultureInfo.InvariantCulture, out n)) return null;
            // "0000" parses as 0 and falls into Unknown.
            return n > 0 ? (int?)n : null;
        }
    }
}
