using System;
using System.Collections.Generic;
using System.Linq;
using PRIVIVIK;

namespace ZalreRio.Core
{
    /// <summary>
    /// Picks what the dice play — and holds the MusicBee calls that play it.
    ///
    /// Pick is pure (no API, no clock) and returns the SAME album object the caller handed
    /// in.
    /// </summary>
    public static class DiceRoll
    {
        /// <summary>
        /// MusicBee's own SmartPlaylist condition syntax: any track with ≥1 play.
        /// </summary>
        internal const string HeardQuery =
            "<Source Type=\"1\"><Conditions CombineMethod=\"All\"><Condition Field=\"FilePlayCount\" Comparison=\"GreaterThan\" Value=\"0\"/></Conditions></Source>";

        /// <param name="avoidName">The album name last played — avoided unless it is the only album left in the pool. Null for no recency.</param>
        /// <param name="heard">Paths to leave out: an album holding any of them is not in the pool. An empty pool gives <b>null</b>.</param>
        public static AlbumIndex.AlbumEntry Pick(
            IReadOnlyList<AlbumIndex.AlbumEntry> albums, Random rng,
            string avoidName = null, ISet<string> heard = null)
        {
            if (albums == null || rng == null) return null;
            // A catalog row with nowhere to play is in no pool.
            var pool = albums.Where(a => UrlsFor(a).Length > 0).ToList();
            // One heard track takes its whole album out of the pool.
            if (heard != null) pool = pool.Where(a => !UrlsFor(a).Any(heard.Contains)).ToList();
            if (pool.Count == 0) return null;
            // The name match ignores case, so every album with that name is avoided, as long as
            // another album remains.
            if (!string.IsNullOrEmpty(avoidName) && pool.Count > 1)
            {
                var ops = pool.Where(a => !string.Equals(a.Name, avoidName, StringComparison.OrdinalIgnoreCase)).ToList();
                if (ops.Count > 0) pool = ops;
            }
            // Next(count) gives an index in [0, count), so each pool entry is equally likely.
            return pool[rng.Next(pool.Count)];
        }

        public struct Outcome
        {
            public AlbumIndex.AlbumEntry Album;
            /// <summary>The files played — all of the album's, in order (a track roll: the one).</summary>
            public string[] Urls;
            public bool Played;
        }

        /// <summary>
        /// The ALBUM dice: picks an album and plays it. Only on a successful play does
        /// <paramref name="lastAlbum"/> become the album's name.
        /// </summary>
        public static Outcome RollAlbum(
            IReadOnlyList<AlbumIndex.AlbumEntry> albums, IMusicBeeApi api,
            ref string lastAlbum, ISet<string> heard = null, Func<string[], bool> start = null, Random rng = null)
        {
            var o = new Outcome();
            var pick = Pick(albums, rng ?? new Random(), lastAlbum, heard);
            if (pick == null) return o;
            o.Album = pick;
            o.Urls = UrlsFor(pick);
            o.Played = start != null ? start(o.Urls) : PlayReplacing(api, o.Urls);
            // A failed play leaves lastAlbum as it was, so the next roll still avoids the earlier
            // album.
            if (o.Played) lastAlbum = pick.Name;
            return o;
        }

        /// <summary>
        /// The TRACK dice's roll: pool = the LIBRARY's files minus heard; pick a random
        /// file, avoiding the last one played and the one playing now, a single survivor
        /// beating that; play it on its own. ONLY on a successful play does
        /// <paramref name="lastTrack"/> become the track. No file left: nothing is played.
        /// </summary>
        public static Outcome RollTrack(
            IReadOnlyList<AlbumIndex.AlbumEntry> albums, IMusicBeeApi api,
            ref string lastTrack, ISet<string> heard = null, Func<string[], bool> start = null, Random rng = null)
        {
            var o = new Outcome();
            // Pool = the LIBRARY's files minus heard — never the playing album's.
            var pool = PlayableTracks(albums, heard);
            if (pool.Count == 0) return o;
            var avoid = new HashSet<string>(PathComparer.Instance);
            if (!string.IsNullOrEmpty(lastTrack)) avoid.Add(lastTrack);
            // A failing now-playing query is ignored; the roll then avoids only lastTrack.
            try { var now = api != null ? api.NowPlaying_GetFileUrl() : null; if (!string.IsNullOrEmpty(now)) avoid.Add(now); } catch { }
            var pick = PickTrack(pool, rng ?? new Random(), avoid);
            if (pick == null) return o;
            o.Urls = new[] { pick };
            // This is null when no album lists the picked path.
            o.Album = AlbumOf(albums, pick);
            o.Played = start != null ? start(o.Urls) : PlayReplacing(api, o.Urls);
            if (o.Played) lastTrack = pick;
            return o;
        }

        /// <summary>The album a path belongs to, PathComparer-matched — null if none of them claim it.</summary>
        public static AlbumIndex.AlbumEntry AlbumOf(IReadOnlyList<AlbumIndex.AlbumEntry> albums, string url)
        {
            if (albums == null || string.IsNullOrEmpty(url)) return null;
            foreach (var a in albums)
                foreach (var u in UrlsFor(a))
                    if (PathComparer.Instance.Equals(u, url)) return a;
            return null;
        }

        /// <summary>The library's tracks to roll from — every index album's URLs, minus heard.</summary>
        public static List<string> PlayableTracks(IReadOnlyList<AlbumIndex.AlbumEntry> albums, ISet<string> heard = null)
        {
            var pool = new List<string>();
            if (albums == null) return pool;
            foreach (var a in albums)
                foreach (var u in UrlsFor(a))
                    if (heard == null || !heard.Contains(u)) pool.Add(u);
            return pool;
        }

        /// <summary>
        /// The track selection, pure (injected rng, explicit avoid set).
        /// <paramref name="avoid"/> is applied only when it leaves a pick, so a
        /// one-track library repeats rather than failing. Returns null for an empty pool.
        /// </summary>
        public static string PickTrack(IReadOnlyList<string> tracks, Random rng, ISet<string> avoid = null)
        {
            if (tracks == null || rng == null || tracks.Count == 0) return null;
            IReadOnlyList<string> pool = tracks;
            // With tracks {a, b} and avoid {a, b}, no candidate is left, so the pick comes from
            // both.
            if (avoid != null && avoid.Count > 0)
            {
                var cand = new List<string>(tracks.Count);
                foreach (var t in tracks) if (!avoid.Contains(t)) cand.Add(t);
                if (cand.Count > 0) pool = cand;
            }
            return pool[rng.Next(pool.Count)];
        }

        /// <summary>
        /// Which files were ever played, by the SmartPlaylist-condition query
        /// <see cref="HeardQuery"/> over the library.
        ///
        /// null = unavailable (no API, or the query failed).
        /// </summary>
        public static ISet<string> HeardFiles(IMusicBeeApi api)
        {
            if (api == null) return null;
            string[] got;
            if (!CursorLock.QueryFilesEx(api, HeardQuery, out got)) return null;
            // A successful query returning null gives an empty set, which means nothing was heard;
            // that differs from null, which means unavailable.
            return new HashSet<string>(got ?? new string[0], PathComparer.Instance);
        }

        /// <summary>An album's flingable queue: its non-empty TrackUrls in order — the album's FirstTrackUrl as the single track when TrackUrls yields none.</summary>
        public static string[] UrlsFor(AlbumIndex.AlbumEntry album)
        {
            if (album == null) return new string[0];
            if (album.TrackUrls != null)
            {
                var urls = album.TrackUrls.Where(u => !string.IsNullOrEmpty(u)).ToArray();
                if (urls.Length > 0) return urls;
            }
            return string.IsNullOrEmpty(album.FirstTrackUrl)
                ? new string[0] : new[] { album.FirstTrackUrl };
        }

        /// <summary>
        /// The player's "play this, and nothing else" move, spelled once. The now-playing list is cleared
        /// when the first file is already in it; the first file is played now, the rest are queued last in order,
        /// and PlayPause only starts playback — never stops it.
        /// </summary>
        public static bool PlayReplacing(IMusicBeeApi api, string[] urls)
        {
            if (api == null || urls == null || urls.Length == 0) return false;
            string[] inList;
            // If the query fails or returns null, the list is not cleared.
            if (CursorLock.NowPlayingListQueryFilesEx(api, "", out inList) && inList != null
                && inList.Any(h => PathComparer.Instance.Equals(h, urls[0])))
                api.NowPlayingList_Clear();
            // When PlayNow fails, nothing is queued and the call reports failure.
            if (!api.NowPlayingList_PlayNow(urls[0])) return false;
            // The result rests on PlayNow alone; the queueing result is not checked.
            if (urls.Length > 1) api.NowPlayingList_QueueFilesLast(urls.Skip(1).ToArray());
            // PlayPause toggles, so it is called only when playback is not already running.
            if (api.Player_GetPlayState() != PlayState.Playing) api.Player_PlayPause();
            return true;
        }
    }
}
