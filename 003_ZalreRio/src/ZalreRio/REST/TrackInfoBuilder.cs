/*
 * Turns MusicBee library and now-playing metadata into flat string-keyed dictionaries for JSON
 * responses, reading every field through the injected IMusicBeeApi so tests can substitute a fake
 * host. Each builder first checks the shared static Cache under a key prefixed by row kind
 * ("basic:", "extended:", "queue:", "playlist:"), so rows of different shapes for the same file
 * never satisfy one another. On a miss it reads each tag or property, replaces null with an empty
 * string, converts duration through ParseDuration, and stores the finished row before returning
 * it. WithDateAdded extends a basic row without touching the cache.
 */
using System;
using System.Collections.Generic;
using ZalreRio.Core;
using ZalreRio.Core.Slices;

namespace ZalreRio.REST
{
    /// <summary>
    /// Builds rich track/queue/playlist dictionaries via an injected <see cref="IMusicBeeApi"/>.
    /// Owns its <see cref="Cache"/>.
    /// </summary>
    public static class TrackInfoBuilder
    {
        /// <summary>
        /// One logger is shared by every builder; the calls below log at Debug level only.
        /// </summary>
        private static readonly Logger _logger = HubLogger.GetLogger("TrackInfoBuilder");
        /// <summary>
        /// Public and static, so every caller in the process reads and writes one cache through
        /// these four key shapes.
        /// </summary>
        public static readonly TrackMetadataCache Cache = new TrackMetadataCache();

        /// <summary>Basic track info (title, artist, album, duration, …, year); cached.</summary>
        public static Dictionary<string, object> GetBasicInfo(IMusicBeeApi api, string fileUrl)
        {
            if (api == null) throw new ArgumentNullException(nameof(api));
            // An empty string is refused here as well as null, because a "basic:" key with no URL
            // could not name a file.
            if (string.IsNullOrEmpty(fileUrl)) throw new ArgumentNullException(nameof(fileUrl));

            // The "basic:" prefix keeps this row apart from the extended row for the same URL,
            // which has more fields.
            string cacheKey = "basic:" + fileUrl;
            if (Cache.TryGet(cacheKey, out var cached)) return cached;

            _logger.Debug("GetBasicInfo: {Url}", fileUrl);

            string title = api.Library_GetFileTag(fileUrl, MetaDataType.TrackTitle) ?? "";
            string artist = api.Library_GetFileTag(fileUrl, MetaDataType.Artist) ?? "";
            string album = api.Library_GetFileTag(fileUrl, MetaDataType.Album) ?? "";
            string genre = api.Library_GetFileTag(fileUrl, MetaDataType.Genre) ?? "";
            // Duration is not coalesced to "" here because ParseDuration already returns 0 for
            // null or empty input.
            string durationStr = api.Library_GetFileProperty(fileUrl, FilePropertyType.Duration);
            string kind = api.Library_GetFileProperty(fileUrl, FilePropertyType.Kind) ?? "";
            string trackNo = api.Library_GetFileTag(fileUrl, MetaDataType.TrackNo) ?? "";
            string discNo = api.Library_GetFileTag(fileUrl, MetaDataType.DiscNo) ?? "";
            string rating = api.Library_GetFileTag(fileUrl, MetaDataType.Rating) ?? "";
            string loved = api.Library_GetFileTag(fileUrl, MetaDataType.RatingLove) ?? "";
            string playCountStr = api.Library_GetFileProperty(fileUrl, FilePropertyType.PlayCount);
            // A missing or non-numeric play count becomes 0 so the field is always an int; for
            // example, null or "n/a" gives 0.
            int playCount = int.TryParse(playCountStr, out int pc) ? pc : 0;
            string albumArtist = api.Library_GetFileTag(fileUrl, MetaDataType.AlbumArtist) ?? "";
            string year = api.Library_GetFileTag(fileUrl, MetaDataType.Year) ?? "";
            string sortAlbumArtist = api.Library_GetFileTag(fileUrl, MetaDataType.SortAlbumArtist) ?? "";

            _logger.Debug("GetBasicInfo result: {Artist} - {Title} [{Album}] ({Year}) {Duration}",
                artist, title, album, year, durationStr ?? "(null)");

            var result = new Dictionary<string, object>
            {
                { "url", fileUrl },
                { "title", title },
                { "artist", artist },
                { "album", album },
                { "genre", genre },
                { "duration", ParseDuration(durationStr) },
                { "kind", kind },
                { "trackNo", trackNo },
                { "discNo", discNo },
                { "rating", rating },
                { "loved", loved },
                { "playCount", playCount },
                { "albumArtist", albumArtist },
                { "year", year },
                { "sortAlbumArtist", sortAlbumArtist },
            };

            // Only a fully built row is stored, so a later hit returns every field listed above.
            Cache.Set(cacheKey, result);
            return result;
        }

        /// <summary>
        /// Copies a <see cref="GetBasicInfo"/> row with dateAdded (fetched only when missing) and
        /// its sortable dateAddedSort key.
        /// </summary>
        public static Dictionary<string, object> WithDateAdded(IMusicBeeApi api, Dictionary<string, object> row)
        {
            if (row == null) return null;
            // The row is copied before any key is added, so the caller's dictionary is left
            // unchanged even when it came from Cache.
            var result = new Dictionary<string, object>(row);
            // An extended row already carries dateAdded, so no second host call is made for one; a
            // basic row has none and triggers the lookup.
            if (!result.ContainsKey("dateAdded"))
            {
                string url = result.TryGetValue("url", out var u) ? u as string : null;
                // With no URL or no api the value falls back to "", so the key exists on every row
                // this method returns.
                result["dateAdded"] = (!string.IsNullOrEmpty(url) && api != null)
                    ? api.Library_GetFileProperty(url, FilePropertyType.DateAdded) ?? ""
                    : "";
            }
            // The sort key is recomputed on every call, even when dateAdded was already present,
            // so it always matches the dateAdded value in the copy.
            result["dateAddedSort"] = DateAddedParser.ToSortable(result["dateAdded"] as string);
            return result;
        }

        /// <summary>Extended track info — superset of <see cref="GetBasicInfo"/>, cached.</summary>
        public static Dictionary<string, object> GetExtendedInfo(IMusicBeeApi api, string fileUrl)
        {
            if (api == null) throw new ArgumentNullException(nameof(api));
            if (string.IsNullOrEmpty(fileUrl)) throw new ArgumentNullException(nameof(fileUrl));

            // This key differs from GetBasicInfo's, so an extended row and a basic row for one
            // file are cached side by side.
            string cacheKey = "extended:" + fileUrl;
            if (Cache.TryGet(cacheKey, out var cached)) return cached;

            // Unlike the basic row, this one also carries composer, bitrate, format, sampleRate,
            // dateAdded and lastPlayed, each defaulting to "" when the host returns null.
            var result = new Dictionary<string, object>
            {
                { "url", fileUrl },
                { "title", api.Library_GetFileTag(fileUrl, MetaDataType.TrackTitle) ?? "" },
                { "artist", api.Library_GetFileTag(fileUrl, MetaDataType.Artist) ?? "" },
                { "album", api.Library_GetFileTag(fileUrl, MetaDataType.Album) ?? "" },
                { "duration", ParseDuration(api.Library_GetFileProperty(fileUrl, FilePropertyType.Duration)) },
                { "kind", api.Library_GetFileProperty(fileUrl, FilePropertyType.Kind) ?? "" },
                { "loved", api.Library_GetFileTag(fileUrl, MetaDataType.RatingLove) ?? "" },
                { "albumArtist", api.Library_GetFileTag(fileUrl, MetaDataType.AlbumArtist) ?? "" },
                { "sortAlbumArtist", api.Library_GetFileTag(fileUrl, MetaDataType.SortAlbumArtist) ?? "" },
                { "genre", api.Library_GetFileTag(fileUrl, MetaDataType.Genre) ?? "" },
                { "year", api.Library_GetFileTag(fileUrl, MetaDataType.Year) ?? "" },
                { "trackNo", api.Library_GetFileTag(fileUrl, MetaDataType.TrackNo) ?? "" },
                { "discNo", api.Library_GetFileTag(fileUrl, MetaDataType.DiscNo) ?? "" },
                { "rating", api.Library_GetFileTag(fileUrl, MetaDataType.Rating) ?? "" },
                { "composer", api.Library_GetFileTag(fileUrl, MetaDataType.Composer) ?? "" },
                { "bitrate", api.Library_GetFileProperty(fileUrl, FilePropertyType.Bitrate) ?? "" },
                { "format", api.Library_GetFileProperty(fileUrl, FilePropertyType.Format) ?? "" },
                { "sampleRate", api.Library_GetFileProperty(fileUrl, FilePropertyType.SampleRate) ?? "" },
                { "playCount", int.TryParse(
                    api.Library_GetFileProperty(fileUrl, FilePropertyType.PlayCount), out int pc) ? pc : 0 },
                { "dateAdded", api.Library_GetFileProperty(fileUrl, FilePropertyType.DateAdded) ?? "" },
                { "lastPlayed", api.Library_GetFileProperty(fileUrl, FilePropertyType.LastPlayed) ?? "" },
            };

            Cache.Set(cacheKey, result);
            return result;
        }

        /// <summary>Basic info for a current-queue track by now-playing index, cached.</summary>
        public static Dictionary<string, object> GetQueueTrackInfo(IMusicBeeApi api, int index, string fileUrl)
        {
            // Unlike the other builders, fileUrl may be null or empty here, because a queue slot
            // can come back without a URL.
            if (api == null) throw new ArgumentNullException(nameof(api));

            // Both index and URL are in the key, so if a different track moves into the same queue
            // position the lookup misses and fresh tags are read.
            string cacheKey = $"queue:{index}:{fileUrl ?? ""}";
            if (Cache.TryGet(cacheKey, out var cached)) return cached;

            _logger.Debug("GetQueueTrackInfo: index={Index} url={Url}", index, fileUrl ?? "(null)");

            // The placeholder row is returned without being cached, so the slot is read again on
            // the next request.
            if (string.IsNullOrEmpty(fileUrl))
            {
                _logger.Debug("GetQueueTrackInfo: empty fileUrl at index={Index}, returning empty", index);
                return new Dictionary<string, object>
                {
                    { "index", index }, { "url", "" }, { "title", "" }, { "artist", "" }, { "album", "" }, { "duration", 0 },
                };
            }

            // Tags are read by queue position from the now-playing list, not by URL; the URL is
            // used only in the cache key and the output.
            string title = api.NowPlayingList_GetFileTag(index, MetaDataType.TrackTitle) ?? "";
            string artist = api.NowPlayingList_GetFileTag(index, MetaDataType.Artist) ?? "";
            string album = api.NowPlayingList_GetFileTag(index, MetaDataType.Album) ?? "";
            string durationStr = api.NowPlayingList_GetFileProperty(index, FilePropertyType.Duration);

            _logger.Debug("GetQueueTrackInfo result: {Artist} - {Title} [{Album}] {Duration}",
                artist, title, album, durationStr ?? "(null)");

            var result = new Dictionary<string, object>
            {
                { "index", index },
                { "url", fileUrl },
                { "title", title },
                { "artist", artist },
                { "album", album },
                { "duration", ParseDuration(durationStr) },
            };

            // Only rows with a URL reach this store, so a hit always comes from a real track.
            Cache.Set(cacheKey, result);
            return result;
        }

        /// <summary>Basic info for a playlist track by tracklist index + url, cached.</summary>
        public static Dictionary<string, object> GetPlaylistTrackInfo(IMusicBeeApi api, int index, string fileUrl)
        {
            if (api == null) throw new ArgumentNullException(nameof(api));
            if (string.IsNullOrEmpty(fileUrl)) throw new ArgumentNullException(nameof(fileUrl));

            // The index is part of the key, so the same file at two positions in a tracklist gets
            // two cache entries, each holding its own index value.
            string cacheKey = $"playlist:{index}:{fileUrl}";
            if (Cache.TryGet(cacheKey, out var cached)) return cached;

            _logger.Debug("GetPlaylistTrackInfo: index={Index} url={Url}", index, fileUrl);

            // Tags are read from the library by URL; the index is used only in the key and the
            // output row.
            string title = api.Library_GetFileTag(fileUrl, MetaDataType.TrackTitle) ?? "";
            string artist = api.Library_GetFileTag(fileUrl, MetaDataType.Artist) ?? "";
            string album = api.Library_GetFileTag(fileUrl, MetaDataType.Album) ?? "";
            string durationStr = api.Library_GetFileProperty(fileUrl, FilePropertyType.Duration);

            _logger.Debug("GetPlaylistTrackInfo result: {Artist} - {Title} [{Album}] {Duration}",
                artist, title, album, durationStr ?? "(null)");

            var result = new Dictionary<string, object>
            {
                { "index", index },
                { "url", fileUrl },
                { "title", title },
                { "artist", artist },
                { "album", album },
                { "duration", ParseDuration(durationStr) },
            };

            Cache.Set(cacheKey, result);
            return result;
        }

        /// <summary>"m:ss" / "h:mm:ss" → milliseconds; numeric strings pass through. 0 on anything else.</summary>
        public static int ParseDuration(string durationStr)
        {
            // Null or empty input gives 0, which is the duration used when the host reports
            // nothing.
            if (string.IsNullOrEmpty(durationStr)) return 0;
            // A plain integer string is taken to be milliseconds already and returned unchanged;
            // "225000" gives 225000.
            if (int.TryParse(durationStr, out int ms)) return ms;

            string[] parts = durationStr.Split(':');
            // Two parts are minutes and seconds: "3:45" gives (3*60 + 45) * 1000 = 225000.
            if (parts.Length == 2 && int.TryParse(parts[0], out int mins) && int.TryParse(parts[1], out int secs))
                return (mins * 60 + secs) * 1000;
            // Three parts are hours, minutes and seconds: "1:02:03" gives (3600 + 120 + 3) * 1000
            // = 3723000.
            if (parts.Length == 3
                && int.TryParse(parts[0], out int hrs) && int.TryParse(parts[1], out int m) && int.TryParse(parts[2], out int s))
                return (hrs * 3600 + m * 60 + s) * 1000;

            // Any other shape, such as "3:45.5" where "45.5" does not parse as an int, or a single
            // colon-free non-number, falls through to 0.
            return 0;
        }
    }
}
