using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalreRio.Core
{
    /// <summary>
    /// The pure half of the mood map. It takes the library plus a lookup for each track's position and returns the
    /// chips, genre totals and plotted points, and nothing else, so the part that decides correctness does not depend
    /// on a database.
    /// </summary>
    /// <remarks>
    /// The map is a model, not the library. A track with no reading has no point and is simply not drawn. A track
    /// with no genre appears on the map and under no genre chip, so the genre chips cannot ever add up to the
    /// all-music total further down the screen, and the difference is blank genre rather than anything missing.
    /// </remarks>
    public static class MoodMapBuilder
    {
        /// <summary>
        /// A file tagged "Psytrance;Trance" is one track playing two genres, the same track the set block counts once.
        /// It is split on ';' and '/', because a pill that leads nowhere is worse than a smaller number, and a track
        /// heard twice is an unexplainable disagreement with the set block.
        /// </summary>
        private static readonly char[] Separators = new[] { ';', '/' };

        /// <summary>The genres on one track, in tag order, empty when it has none.</summary>
        public static List<string> SplitGenres(string genre)
        {
            // A null, empty or all-blank tag gives an empty list, so the track lands on the map
            // under no chip.
            var tokens = new List<string>();
            if (string.IsNullOrWhiteSpace(genre)) return tokens;

            // Case-insensitive, so "House;house" is one genre on this track, kept in the spelling
            // seen first, and the track counts once toward it.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var raw in genre.Split(Separators))
            {
                var one = raw.Trim();
                // Drops the empty pieces that ";;" or a trailing '/' leave behind.
                if (one.Length > 0 && seen.Add(one))
                {
                    tokens.Add(one);
                }
            }
            return tokens;
        }

        /// <summary>
        /// Everything the Home map draws.
        /// </summary>
        /// <param name="libraryUrls">
        /// Urls in the order the library should come back in. A point's <see cref="MoodMapPoint.GenreIndex"/> is an
        /// index into the genre list this returns, so the list and the points must agree.
        /// </param>
        /// <param name="lookup">Url to (valence, arousal, genre), the genre being the raw tag.</param>
        /// <param name="channels">The mood channels, in their canonical order. Empty or null is valid and <c>Moods</c> is then empty.</param>
        /// <param name="moodMatch">A point and a channel to that channel's similarity, the same one that drives playback.</param>
        /// <param name="moodMatchMin">The channels' own floor, 0.5 by default. A point only counts for a channel whose similarity is above it.</param>
        public static MoodMapData Build(
            IReadOnlyList<string> libraryUrls,
            Func<string, (double V, double A, string Genre)?> lookup,
            IReadOnlyList<MoodChannel> channels = null,
            Func<(double V, double A), MoodChannel, double> moodMatch = null,
            double moodMatchMin = 0.5)
        {
            // Counts every url passed, including empty ones and ones with no reading, so Count can
            // only be at most this total.
            var data = new MoodMapData { LibraryCount = libraryUrls == null ? 0 : libraryUrls.Count };
            if (libraryUrls == null || lookup == null) return data;

            // Channels are used only when a matcher comes with them. Null entries are dropped
            // before anything is added, so Moods, MoodCounts and MoodIndex all index the same
            // filtered list.
            var moodChannels = channels != null && moodMatch != null
                ? channels.Where(c => c != null).ToList()
                : new List<MoodChannel>();
            foreach (var ch in moodChannels)
            {
                data.Moods.Add(new MoodMapMood { Name = ch.Name, Emoji = ch.Emoji });
                data.MoodCounts.Add(0);
            }

            // Counts per genre, in first-appearance order of the library. One pass: the library is the library, and a
            // per-genre requery would be a pass over the same rows for every one of them.
            var counts = new Dictionary<string, Dictionary<string, int>>(StringComparer.OrdinalIgnoreCase);
            // Kept in library order, so Points come out in the order the urls came in.
            var hits = new List<(string Url, double V, double A, List<string> Genres)>(libraryUrls.Count);

            foreach (var url in libraryUrls)
            {
                if (string.IsNullOrEmpty(url)) continue;
                var read = lookup(url);
                if (read == null) continue;

                var genres = SplitGenres(read.Value.Genre);
                foreach (var token in genres)
                {
                    Dictionary<string, int> spellings;
                    if (!counts.TryGetValue(token, out spellings))
                    {
                        // The outer key ignores case and the inner one does not, so each exact
                        // spelling is counted apart. For example, "House" three times and "HOUSE"
                        // once give a total of 4, shown as "House".
                        counts[token] = spellings = new Dictionary<string, int>(StringComparer.Ordinal);
                    }
                    spellings.TryGetValue(token, out var taken);
                    spellings[token] = taken + 1;
                }

                hits.Add((url, read.Value.V, read.Value.A, genres));
            }

            // Aggregate case-insensitively, keep the most common spelling: "House" and "HOUSE" are one chip, and the
            // chip shows the way the user's own library usually writes it. Most first, so the strip reads biggest-first.
            var ranked = counts
                .Select(kv => new
                {
                    Key = kv.Key,
                    Total = kv.Value.Values.Sum(),
                    Display = kv.Value.OrderByDescending(f => f.Value)
                                      .ThenBy(f => f.Key, StringComparer.Ordinal)
                                      .First().Key
                })
                .OrderByDescending(g => g.Total)
                .ThenBy(g => g.Display, StringComparer.OrdinalIgnoreCase)
                .ToList();

            var index = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < ranked.Count; i++)
            {
                // Every token went into counts, so the lookup on any spelling of it below always
                // succeeds.
                index[ranked[i].Key] = i;
                data.Genres.Add(ranked[i].Display);
                data.GenreCounts.Add(ranked[i].Total);
            }

            for (var h = 0; h < hits.Count; h++)
            {
                var hit = hits[h];
                var best = -1;
                // The score starts at the floor and the comparison is strict, so a similarity
                // exactly at the floor matches nothing. A tie between channels goes to the earlier
                // one.
                var bestScore = moodMatchMin;
                for (var i = 0; i < moodChannels.Count; i++)
                {
                    var sim = moodMatch((hit.V, hit.A), moodChannels[i]);
                    if (sim > bestScore)
                    {
                        bestScore = sim;
                        best = i;
                    }
                }
                // A track counts toward at most one mood, the best one.
                if (best >= 0) data.MoodCounts[best]++;

                data.Points.Add(new MoodMapPoint
                {
                    Url = hit.Url,
                    Valence = Math.Round(hit.V, 4),
                    Arousal = Math.Round(hit.A, 4),
                    // A genre-less track gets the same treatment as a scoreless one: on the map, under no chip.
                    GenreIndex = hit.Genres.Count == 0 ? -1 : hit.Genres.Min(g => index[g]),
                    MoodIndex = best
                });
            }

            return data;
        }
    }
}
