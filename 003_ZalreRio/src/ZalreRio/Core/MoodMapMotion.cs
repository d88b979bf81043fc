using System;
using System.Collections.Generic;

namespace ZalreRio.Core
{
    /// <summary>
    /// The two routes that make the map read as this music going somewhere: where it already has been, and
    /// the tracks it has decided to play next. Everything else the map draws is the library at rest, and on its
    /// own does not say the music is moving.
    /// </summary>
    /// <remarks>
    /// Pure, like <see cref="MoodMapBuilder"/>, whose <see cref="MoodMapData"/> it uses for position rather than
    /// asking again for it. It owns no clock and no history of its own: the recently played list and the queue
    /// ahead are the caller's.
    /// </remarks>
    public static class MoodMapMotion
    {
        /// <summary>How many queued tracks to draw after now.</summary>
        public const int AheadMax = 5;

        /// <summary>
        /// A copy of the point's url and position.
        /// </summary>
        public struct PlotPoint
        {
            public string Url;
            public double Valence;
            public double Arousal;
        }

        /// <summary>
        /// What is in motion this frame, by reference into the map for position. Everything empty
        /// is the correct result for a stopped radio, and the map's own expression of that is the absence: this
        /// still returns, it does not decide not to be asked.
        /// </summary>
        public sealed class Route
        {
            public PlotPoint? Now;
            public List<PlotPoint> Trail = new List<PlotPoint>();
            public List<PlotPoint> Ahead = new List<PlotPoint>();
        }

        /// <summary>
        /// <paramref name="recentlyPlayed"/> is most recent LAST, matching the radio engine. Only the tracks the
        /// map can place (those with a mood point) survive: a track without one was not plotted, so there is
        /// nothing in the map for a trail through it to follow. The current track is appended to the trail
        /// unless it already is the trail's last entry.
        /// Ahead is radio order, nearest first, capped here rather than at the queue.
        /// </summary>
        public static Route Resolve(MoodMapData map, IReadOnlyList<string> recentlyPlayed,
            bool radioRunning, IReadOnlyList<string> ahead, string nowUrl)
        {
            var route = new Route();
            if (map == null || map.Points == null) return route;

            // Matched case-insensitively, as in the hit test. When a url is plotted twice, the
            // first point wins.
            var byUrl = new Dictionary<string, PlotPoint>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in map.Points)
            {
                if (string.IsNullOrEmpty(p.Url) || byUrl.ContainsKey(p.Url)) continue;
                byUrl[p.Url] = new PlotPoint { Url = p.Url, Valence = p.Valence, Arousal = p.Arousal };
            }

            // Now is set whether or not the radio runs. Only the trail depends on it.
            if (!string.IsNullOrEmpty(nowUrl) && byUrl.TryGetValue(nowUrl, out var now))
            {
                route.Now = now;
            }

            // A stopped radio draws no trail, even with a history.
            if (radioRunning && recentlyPlayed != null)
            {
                foreach (var url in recentlyPlayed)
                {
                    // Entries with no point are skipped, so the trail joins the placed neighbours
                    // on either side. Repeats are kept.
                    if (url != null && byUrl.TryGetValue(url, out var p)) route.Trail.Add(p);
                }
                if (route.Now.HasValue)
                {
                    // Compared with the last placed entry, so if the last played track has no
                    // point, the check is against the one before it.
                    var last = route.Trail.Count > 0 ? route.Trail[route.Trail.Count - 1].Url : null;
                    if (last == null || !string.Equals(last, route.Now.Value.Url, StringComparison.OrdinalIgnoreCase))
                    {
                        route.Trail.Add(route.Now.Value);
                    }
                }
            }

            if (ahead != null)
            {
                // The cap counts queue entries, not placed ones: five entries with two unplaced
                // give three points.
                for (var i = 0; i < ahead.Count && i < AheadMax; i++)
                {
                    if (ahead[i] != null && byUrl.TryGetValue(ahead[i], out var p)) route.Ahead.Add(p);
                }
            }

            return route;
        }
    }
}
