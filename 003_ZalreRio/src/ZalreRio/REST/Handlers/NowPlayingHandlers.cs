/*
 * Serves the now-playing HTTP routes by reading the current track's state through IMusicBeeApi and
 * writing JSON, image files or raw bytes through ResponseHelper. Each public method handles one
 * route and shares only the injected API, the settings, an optional cue resolver and one static
 * logger, so no request state carries over between calls. Every image sent from disk is first
 * passed through PathSecurity.ValidateImagePath, and GetImageContentType picks its MIME type from
 * the file extension. Most handlers wrap their work in a try block that turns an unexpected
 * exception into a 500 reply; GetLyrics, GetPosition, IsSoundtrack and the URL and
 * downloaded-lyrics lookups have no catch of their own.
 */
using System;
using System.Net;
using System.IO;
using System.Web;
using ZalreRio.Core;

namespace ZalreRio.REST.Handlers
{
    /// <summary>
    /// Handles /nowplaying endpoints and related plugin configuration endpoints
    /// </summary>
    public class NowPlayingHandlers
    {
        /// <summary>
        /// All player, library and artwork state is read through this API; the constructor
        /// guarantees it is never null.
        /// </summary>
        private readonly IMusicBeeApi _api;
        /// <summary>
        /// Read on each request rather than copied in the constructor; it supplies the localOnly
        /// default for picture lists and the lyrics fallback options.
        /// </summary>
        private readonly HubSettings _settings;
        /// <summary>
        /// Optional; when null, GetPosition skips cue lookup and its three cue fields stay null.
        /// </summary>
        private readonly CueTrackResolver _cueResolver;

        /// <summary>
        /// The API and settings are required and throw ArgumentNullException when missing, while
        /// the cue resolver may be omitted.
        /// </summary>
        public NowPlayingHandlers(IMusicBeeApi api, HubSettings settings, CueTrackResolver cueResolver = null)
        {
            // Fails at construction so handlers never need their own null checks on the API.
            _api = api ?? throw new ArgumentNullException(nameof(api));
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _cueResolver = cueResolver;
        }

        /// <summary>
        /// GET /nowplaying/artwork
        /// Returns the current track's artwork as a JPEG image
        /// </summary>
        public void GetArtwork(HttpListenerResponse response)
        {
            // An empty file URL means nothing is playing; when present it is the key every later
            // artwork step looks up.
            string fileUrl = _api.NowPlaying_GetFileUrl();
            if (string.IsNullOrEmpty(fileUrl))
            {
                ResponseHelper.SendError(response, 404, "NOT_FOUND", "No track playing");
                return;
            }

            // The try covers all four steps, so a failure in any of them, such as a malformed
            // base64 payload in step 2, becomes a 500 instead of leaving the response unsent.
            try
            {
                // Step 1: cached embedded art
                if (_api.Library_GetArtworkEx(fileUrl, 0,
                    true, out var locations, out var pictureUrl, out var imageData))
                {
                    _log.Debug("ArtworkEx: locations={Loc} pictureUrl={Url} imageData={Len}",
                        locations, pictureUrl ?? "(null)", imageData?.Length ?? 0);

                    // Within step 1, embedded bytes win over pictureUrl; if ArtworkEx returns true
                    // but yields neither usable bytes nor a valid file, control falls through to
                    // step 2.
                    if (imageData != null && imageData.Length > 0)
                    {
                        _log.Debug("Serving embedded artwork ({Len} bytes)", imageData.Length);
                        ResponseHelper.SendBinary(response, imageData, "image/jpeg");
                        return;
                    }

                    // The path must both exist and pass validation; failing either one drops to
                    // step 2 rather than returning an error.
                    if (!string.IsNullOrEmpty(pictureUrl) && File.Exists(pictureUrl)
                        && PathSecurity.ValidateImagePath(pictureUrl, "now playing artwork"))
                    {
                        _log.Debug("Serving pictureUrl artwork: {Path}", pictureUrl);
                        ResponseHelper.SendFile(response, pictureUrl, GetImageContentType(pictureUrl));
                        return;
                    }
                }
                else
                {
                    // A false return only logs and moves on; it is not treated as an error.
                    _log.Debug("ArtworkEx returned false for {File}", fileUrl);
                }

                // Step 2: current version artwork (e.g. Classical album covers)
                string artworkUrl = _api.NowPlaying_GetArtwork();
                _log.Debug("NowPlaying_GetArtwork: {Path}", artworkUrl ?? "(null)");
                // The returned string takes one of two forms: an inline base64 payload or a file
                // path.
                if (!string.IsNullOrEmpty(artworkUrl))
                {
                    // Substring(7) removes exactly the seven characters of the "base64:" prefix;
                    // the decoded bytes are always labelled image/jpeg whatever their real format.
                    if (artworkUrl.StartsWith("base64:"))
                    {
                        var bytes = Convert.FromBase64String(artworkUrl.Substring(7));
                        ResponseHelper.SendBinary(response, bytes, "image/jpeg");
                        return;
                    }
                    // A path that does not exist or fails validation falls through to folder art.
                    if (File.Exists(artworkUrl)
                        && PathSecurity.ValidateImagePath(artworkUrl, "now playing artwork"))
                    {
                        ResponseHelper.SendFile(response, artworkUrl, GetImageContentType(artworkUrl));
                        return;
                    }
                }

                // Step 3: folder art (cover.jpg, folder.jpg, etc.)
                string folderArt = FolderArtwork.Find(fileUrl);
                // A null result means no folder image was found; a found image must still pass
                // validation before it is served.
                if (folderArt != null && PathSecurity.ValidateImagePath(folderArt, "folder artwork"))
                {
                    _log.Debug("Serving folder artwork: {Path}", folderArt);
                    ResponseHelper.SendFile(response, folderArt, GetImageContentType(folderArt));
                    return;
                }

                // Step 4: podcast subscription artwork (matched by enclosure URL)
                if (fileUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                {
                    // Reached only for file URLs beginning with "http" in any case, which also
                    // covers https streams; a null or empty result falls through to the final 404.
                    byte[] podcastArt = PodcastArtwork.Find(_api, fileUrl);
                    if (podcastArt != null && podcastArt.Length > 0)
                    {
                        _log.Debug("Serving podcast subscription artwork ({Len} bytes) for {File}",
                            podcastArt.Length, fileUrl);
                        ResponseHelper.SendBinary(response, podcastArt, "image/jpeg");
                        return;
                    }
                }

                // Reached only when all four steps find nothing usable.
                _log.Debug("No artwork found for {File}", fileUrl);
                ResponseHelper.SendError(response, 404, "NOT_FOUND", "No artwork available");
            }
            catch (Exception ex)
            {
                _log.Warn(ex, "/nowplaying handler failed");
                ResponseHelper.SendError(response, 500, "INTERNAL_ERROR", "Internal server error", ex);
            }
        }

        /// <summary>
        /// GET /nowplaying/lyrics
        /// Returns the current track's lyrics as plain text. If MusicBee's
        /// lyrics-lookup plugin returns nothing AND LyricsFallbackEnabled, falls
        /// back to the track's comment metadata.
        /// </summary>
        public void GetLyrics(HttpListenerResponse response)
        {
            // no-store keeps clients from reusing lyrics from an earlier track after the track
            // changes.
            response.Headers["Cache-Control"] = "no-store";

            string fileUrl = _api.NowPlaying_GetFileUrl();
            if (string.IsNullOrEmpty(fileUrl))
            {
                ResponseHelper.SendError(response, 404, "NOT_FOUND", "No track playing");
                return;
            }

            // Non-empty lyrics take the first branch and always report available=true; the comment
            // fallback below runs only when lyrics are null or empty.
            string lyrics = _api.NowPlaying_GetLyrics();
            if (!string.IsNullOrEmpty(lyrics))
            {
                // Lyrics-first: also include the comment field as a separate
                // displayable string so controller-grade clients can show a
                // second tab without requiring a second round trip. Pre-0.5.0.7
                // callers ignore unknown JSON fields.
                LyricsFallbackSettings fb = _settings.LyricsFallback;
                string comment = null;
                // The comment is attached only when fallback settings exist, are enabled and the
                // API-level disable flag is off; a null LyricsFallback skips it silently.
                if (fb != null && fb.Enabled && !_settings.ApiDisableLyricsFallback)
                {
                    string rawComment = _api.Library_GetFileTag(fileUrl, MetaDataType.Comment);
                    if (!string.IsNullOrWhiteSpace(rawComment))
                    {
                        // Truncation example: MaxDisplayChars=5 and comment "Hello world" gives
                        // Substring "Hello", TrimEnd, then "Hello…"; a limit of zero or less
                        // disables truncation.
                        if (fb.MaxDisplayChars > 0 && rawComment.Length > fb.MaxDisplayChars)
                            rawComment = rawComment.Substring(0, fb.MaxDisplayChars).TrimEnd() + "…";
                        comment = rawComment;
                    }
                }

                // The two reply shapes differ: with a comment the origin is in lyricsSource plus
                // commentText, and without one it is in source.
                if (comment != null)
                    ResponseHelper.SendSuccess(response, new
                    {
                        available = true,
                        text = lyrics,
                        lyricsSource = "lyrics",
                        commentText = comment
                    });
                else
                    ResponseHelper.SendSuccess(response, new { available = true, text = lyrics, source = "lyrics" });
                return;
            }

            // Fallback path: reached only when the lyrics lookup returned nothing, and guarded by
            // the same three conditions as the attached comment above.
            LyricsFallbackSettings fallback = _settings.LyricsFallback;
            if (fallback != null && fallback.Enabled && !_settings.ApiDisableLyricsFallback)
            {
                string comment = _api.Library_GetFileTag(fileUrl, MetaDataType.Comment);
                if (!string.IsNullOrWhiteSpace(comment))
                {
                    // Same truncation rule as above: cut to MaxDisplayChars, trim trailing
                    // whitespace, then append an ellipsis.
                    if (fallback.MaxDisplayChars > 0 && comment.Length > fallback.MaxDisplayChars)
                        comment = comment.Substring(0, fallback.MaxDisplayChars).TrimEnd() + "…";
                    // An empty or missing Label falls back to "from comment" so clients always get
                    // a caption.
                    ResponseHelper.SendSuccess(response, new { available = true, text = comment, source = "comment", label = string.IsNullOrEmpty(fallback.Label) ? "from comment" : fallback.Label });
                    return;
                }
            }

            // No lyrics and no usable comment still give a success reply, with available=false and
            // a null text, not a 404.
            ResponseHelper.SendSuccess(response, new { available = false, text = (string)null });
        }

        /// <summary>
        /// GET /nowplaying/position
        /// Returns current playback position and duration in milliseconds
        /// </summary>
        public void GetPosition(HttpListenerResponse response)
        {
            // Position changes constantly, so no-store stops clients or proxies from serving a
            // stale value.
            response.Headers["Cache-Control"] = "no-store";
            // Both values are sent as the API returns them, with no check that a track is playing.
            int positionMs = _api.Player_GetPosition();
            int durationMs = _api.NowPlaying_GetDuration();

            int? cueTrackNumber = null;
            string cueTrackTitle = null;
            int? cueTrackStartMs = null;
            // Cue lookup runs only when a resolver was injected; otherwise the cue fields stay
            // null.
            if (_cueResolver != null)
            {
                var fileUrl = _api.NowPlaying_GetFileUrl();
                // The TrackNo tag must parse as a plain integer: "3" gives tn=3, while "3/12" or
                // an empty tag fails and leaves the cue fields null.
                if (int.TryParse(_api.NowPlaying_GetFileTag(MetaDataType.TrackNo), out int tn))
                {
                    var startMs = _cueResolver.GetTrackStartMs(fileUrl, tn);
                    // Only a non-negative start is taken as a match; then the number, start and
                    // title are filled together, so they are either all set or all null.
                    if (startMs >= 0)
                    {
                        cueTrackNumber = tn;
                        cueTrackStartMs = startMs;
                        cueTrackTitle = _api.NowPlaying_GetFileTag(MetaDataType.TrackTitle);
                    }
                }
            }

            ResponseHelper.SendSuccess(response, new
            {
                positionMs = positionMs,
                durationMs = durationMs,
                cueTrackNumber,
                cueTrackTitle,
                cueTrackStartMs
            });
        }

        /// <summary>
        /// GET /nowplaying/file?type=Url|Path|Folder|Extension|KindDisplay|Size|Duration|BitRate|SampleRate|Channels|KeyCode|Edited|MediaType|SigCalcError
        /// Returns current track file property (file as stored on disk)
        /// </summary>
        public void GetFileProperty(HttpListenerRequest request, HttpListenerResponse response)
        {
            // File properties describe the playing track, so they are never cached.
            response.Headers["Cache-Control"] = "no-store";
            try
            {
                var query = HttpUtility.ParseQueryString(request.Url.Query);
                // A missing type parameter defaults to Url.
                string typeStr = query["type"] ?? "Url";

                // Parsing ignores case, and Enum.TryParse also accepts numeric strings, so "2"
                // maps to the member with value 2; an unparseable name gets a 400 that lists every
                // valid name.
                if (!Enum.TryParse<FilePropertyType>(typeStr, true, out var type))
                {
                    ResponseHelper.SendError(response, 400, "INVALID_REQUEST", $"Invalid property type. Valid: {string.Join(", ", Enum.GetNames(typeof(FilePropertyType)))}");
                    return;
                }

                string value = _api.NowPlaying_GetFileProperty(type);
                // type.ToString() echoes the canonical enum name, not the spelling the client
                // sent.
                ResponseHelper.SendSuccess(response, new { type = type.ToString(), value = value });
            }
            catch (Exception ex)
            {
                _log.Warn(ex, "/nowplaying handler failed");
                ResponseHelper.SendError(response, 500, "INTERNAL_ERROR", "Internal server error", ex);
            }
        }

        /// <summary>
        /// GET /nowplaying/tag?field=TrackTitle|ArtistName|AlbumTitle|Year|Genre|Comment|Rating|...
        /// Returns current track metadata field (as stored in DB, can be edited by user)
        /// </summary>
        public void GetTag(HttpListenerRequest request, HttpListenerResponse response)
        {
            response.Headers["Cache-Control"] = "no-store";
            try
            {
                var query = HttpUtility.ParseQueryString(request.Url.Query);
                // A missing field parameter defaults to TrackTitle.
                string fieldStr = query["field"] ?? "TrackTitle";

                // Case-insensitive like the file-property route, but the 400 message here does not
                // list the valid names.
                if (!Enum.TryParse<MetaDataType>(fieldStr, true, out var field))
                {
                    ResponseHelper.SendError(response, 400, "INVALID_REQUEST", "Invalid metadata field");
                    return;
                }

                // Reads the tag of the playing track as stored in the library database, not
                // directly from the file.
                string value = _api.NowPlaying_GetFileTag(field);
                ResponseHelper.SendSuccess(response, new { field = field.ToString(), value = value });
            }
            catch (Exception ex)
            {
                _log.Warn(ex, "/nowplaying handler failed");
                ResponseHelper.SendError(response, 500, "INTERNAL_ERROR", "Internal server error", ex);
            }
        }

        /// <summary>
        /// GET /nowplaying/artwork/url
        /// Returns the full path to the current track's artwork image
        /// </summary>
        public void GetArtworkUrl(HttpListenerResponse response)
        {
            // The API's value is returned as is, even when null or empty; this route has no 404
            // case and no catch.
            string url = _api.NowPlaying_GetArtworkUrl();
            ResponseHelper.SendSuccess(response, new { url = url });
        }

        /// <summary>
        /// GET /nowplaying/artwork/downloaded
        /// Returns the full path to the most recently downloaded artwork
        /// </summary>
        public void GetDownloadedArtwork(HttpListenerResponse response)
        {
            string artworkPath = _api.NowPlaying_GetDownloadedArtwork();

            // An empty path gives a 404 before any file system access.
            if (string.IsNullOrEmpty(artworkPath))
            {
                ResponseHelper.SendError(response, 404, "NOT_FOUND", "No downloaded artwork available");
                return;
            }

            try
            {
                // Here existence is checked before validation, so a missing file reports "Artwork
                // file not found" and an invalid one reports "Artwork not available".
                if (File.Exists(artworkPath))
                {
                    if (!PathSecurity.ValidateImagePath(artworkPath, "downloaded artwork"))
                    {
                        ResponseHelper.SendError(response, 404, "NOT_FOUND", "Artwork not available");
                        return;
                    }
                    string contentType = GetImageContentType(artworkPath);
                    ResponseHelper.SendFile(response, artworkPath, contentType);
                }
                else
                {
                    ResponseHelper.SendError(response, 404, "NOT_FOUND", "Artwork file not found");
                }
            }
            catch (Exception ex)
            {
                _log.Warn(ex, "/nowplaying handler failed");
                ResponseHelper.SendError(response, 500, "INTERNAL_ERROR", "Internal server error", ex);
            }
        }

        /// <summary>
        /// GET /nowplaying/artwork/downloaded/url
        /// Returns the full path to the most recently downloaded artwork as JSON
        /// </summary>
        public void GetDownloadedArtworkUrl(HttpListenerResponse response)
        {
            // Returns the API's string unchecked, like GetArtworkUrl.
            string url = _api.NowPlaying_GetDownloadedArtworkUrl();
            ResponseHelper.SendSuccess(response, new { url = url });
        }

        /// <summary>
        /// GET /nowplaying/lyrics/downloaded
        /// Returns the lyrics downloaded via NowPlaying_DownloadLyrics
        /// </summary>
        public void GetDownloadedLyrics(HttpListenerResponse response)
        {
            string lyrics = _api.NowPlaying_GetDownloadedLyrics();
            // available is derived from the text being non-empty; text is passed through even when
            // it is null.
            ResponseHelper.SendSuccess(response, new { available = !string.IsNullOrEmpty(lyrics), text = lyrics });
        }

        /// <summary>
        /// GET /nowplaying/artist-picture?fadingPercent=0
        /// Returns an artist picture from Artwork plugin
        /// fadingPercent: 0=no fading, 1-100=different levels of transparency
        /// </summary>
        public void GetArtistPicture(HttpListenerRequest request, HttpListenerResponse response)
        {
            try
            {
                var query = HttpUtility.ParseQueryString(request.Url.Query);
                // int.TryParse sets the out value to 0 on failure, so a missing or non-numeric
                // fadingPercent means no fading.
                int fadingPercent = 0;
                int.TryParse(query["fadingPercent"], out fadingPercent);

                // The parsed value is passed on as is, without limiting it to 0–100.
                string imagePath = _api.NowPlaying_GetArtistPicture(fadingPercent);

                // Null, empty and missing files all give the same 404 before path validation runs.
                if (string.IsNullOrEmpty(imagePath) || !File.Exists(imagePath))
                {
                    ResponseHelper.SendError(response, 404, "NOT_FOUND", "No artist picture available");
                    return;
                }

                if (!PathSecurity.ValidateImagePath(imagePath, "now playing artist picture"))
                {
                    ResponseHelper.SendError(response, 404, "NOT_FOUND", "Artist picture not available");
                    return;
                }

                string contentType = GetImageContentType(imagePath);
                ResponseHelper.SendFile(response, imagePath, contentType);
            }
            catch (Exception ex)
            {
                _log.Warn(ex, "/nowplaying handler failed");
                ResponseHelper.SendError(response, 500, "INTERNAL_ERROR", "Internal server error", ex);
            }
        }

        /// <summary>
        /// GET /nowplaying/artist-thumbnail
        /// Returns the artist picture thumbnail from Artwork plugin (smaller version)
        /// </summary>
        public void GetArtistThumbnail(HttpListenerResponse response)
        {
            try
            {
                // Same flow as GetArtistPicture without the fading parameter: existence check,
                // then validation, then send.
                string imagePath = _api.NowPlaying_GetArtistPictureThumb();

                if (string.IsNullOrEmpty(imagePath) || !File.Exists(imagePath))
                {
                    ResponseHelper.SendError(response, 404, "NOT_FOUND", "No artist thumbnail available");
                    return;
                }

                if (!PathSecurity.ValidateImagePath(imagePath, "now playing artist thumbnail"))
                {
                    ResponseHelper.SendError(response, 404, "NOT_FOUND", "Artist thumbnail not available");
                    return;
                }

                string contentType = GetImageContentType(imagePath);
                ResponseHelper.SendFile(response, imagePath, contentType);
            }
            catch (Exception ex)
            {
                _log.Warn(ex, "/nowplaying handler failed");
                ResponseHelper.SendError(response, 500, "INTERNAL_ERROR", "Internal server error", ex);
            }
        }

        /// <summary>
        /// GET /nowplaying/artist-pictures?localOnly=true
        /// Returns the list of all available artist picture URLs and pagination info
        /// </summary>
        public void GetArtistPictureUrls(HttpListenerRequest request, HttpListenerResponse response)
        {
            try
            {
                var query = HttpUtility.ParseQueryString(request.Url.Query);
                // An absent or unparseable localOnly keeps the settings default; only "true" or
                // "false" (in any case) override it.
                bool localOnly = _settings.OnlyShowLocalImages; // Default from settings
                if (bool.TryParse(query["localOnly"], out var localOnlyParsed))
                {
                    localOnly = localOnlyParsed;
                }

                string[] urls;
                // The list is fetched fresh on each call; a null result becomes an empty array so
                // count is 0 and pictures is empty.
                _api.NowPlaying_GetArtistPictureUrls(localOnly, out urls);

                urls = urls ?? new string[0];
                object[] urlsWithIndexes = new object[urls.Length];

                // Each entry points to the by-index route rather than the raw path, so clients
                // never see local file paths; "?localOnly=false" is appended only when localOnly
                // is false.
                for (int i = 0; i < urls.Length; i++)
                {
                    urlsWithIndexes[i] = new
                    {
                        index = i,
                        url = $"/nowplaying/artist-pictures/{i}{(localOnly ? "" : "?localOnly=false")}"
                    };
                }

                ResponseHelper.SendSuccess(response, new
                {
                    localOnly = localOnly,
                    count = urls.Length,
                    pictures = urlsWithIndexes
                });
            }
            catch (Exception ex)
            {
                _log.Warn(ex, "/nowplaying handler failed");
                ResponseHelper.SendError(response, 500, "INTERNAL_ERROR", "Internal server error", ex);
            }
        }

        /// <summary>
        /// GET /nowplaying/artist-pictures/{index}?localOnly=true
        /// Returns a specific artist picture by index
        /// </summary>
        public void GetArtistPictureByIndex(string indexStr, HttpListenerRequest request, HttpListenerResponse response)
        {
            try
            {
                // Non-numeric and negative indexes both give a 400 before MusicBee is queried.
                if (!int.TryParse(indexStr, out int index) || index < 0)
                {
                    ResponseHelper.SendError(response, 400, "INVALID_REQUEST", "Index must be a non-negative integer");
                    return;
                }

                // Cheap pre-check: don't touch MusicBee if nothing is playing.
                if (string.IsNullOrEmpty(_api.NowPlaying_GetFileUrl()))
                {
                    ResponseHelper.SendError(response, 404, "NOT_FOUND", "No track playing");
                    return;
                }

                // localOnly follows the same default and override rules as the list route.
                var query = HttpUtility.ParseQueryString(request.Url.Query);
                bool localOnly = _settings.OnlyShowLocalImages; // Default from settings
                if (bool.TryParse(query["localOnly"], out var localOnlyParsed))
                {
                    localOnly = localOnlyParsed;
                }

                _log.Debug("GetArtistPictureByIndex: index={Index} localOnly={LocalOnly}", index, localOnly);

                // Get all artist pictures
                _api.NowPlaying_GetArtistPictureUrls(localOnly, out string[] urls);

                // Null and empty lists both give a 404.
                if (urls == null || urls.Length == 0)
                {
                    ResponseHelper.SendError(response, 404, "NOT_FOUND", "No artist pictures available");
                    return;
                }

                // Range example: with 3 pictures, index 3 fails with "Index 3 out of range (0-2)".
                if (index >= urls.Length)
                {
                    ResponseHelper.SendError(response, 404, "NOT_FOUND", $"Index {index} out of range (0-{urls.Length - 1})");
                    return;
                }

                string imagePath = urls[index];

                // MusicBee sometimes returns a remote URL (e.g. MusicBrainz) despite
                // localOnly=true. Proxy it instead of rejecting so clients can display
                // the artwork regardless of source.
                if (imagePath.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                    imagePath.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        // 16777216 bytes is 16 × 1024 × 1024, the 16 MiB named in the error
                        // message; the deadline comes from BoundedHttp.
                        var downloaded = BoundedHttp.DownloadImage(imagePath, 16777216L, BoundedHttp.ArtistPictureDeadline);
                        // Size is checked before timeout, so a download that is both too large and
                        // late reports ARTWORK_TOO_LARGE.
                        if (downloaded.TooLarge)
                        {
                            _log.Warn("Artist picture exceeds {MaxBytes} bytes: {Url}", 16777216L, imagePath);
                            ResponseHelper.SendError(response, 502, "ARTWORK_TOO_LARGE", "Artist picture exceeds 16 MiB");
                            return;
                        }
                        if (downloaded.TimedOut)
                        {
                            _log.Warn("Artist picture download timed out after {Seconds}s: {Url}", BoundedHttp.ArtistPictureDeadline.TotalSeconds, imagePath);
                            ResponseHelper.SendError(response, 502, "PROXY_ERROR", "Artist picture download timed out");
                            return;
                        }
                        // The one-hour cache header is set only after both checks pass, so error
                        // replies are not cached.
                        response.Headers["Cache-Control"] = "max-age=3600";
                        ResponseHelper.SendBinary(response, downloaded.Bytes, downloaded.ContentType);
                        _log.Trace("Proxied artist picture {Index}: {Url}", index, imagePath);
                    }
                    catch (Exception proxyEx)
                    {
                        // Any proxy failure is reported as 502 here, so the outer catch and its
                        // 500 are never reached from the remote branch.
                        _log.Warn("Failed to proxy artist picture URL: {Url} — {Error}", imagePath, proxyEx.Message);
                        ResponseHelper.SendError(response, 502, "PROXY_ERROR", "Failed to fetch remote picture");
                    }
                    // The remote branch always returns here, so remote URLs never reach path
                    // validation or the file existence check.
                    return;
                }

                // Local paths are validated before the existence check, so a rejected path reports
                // "Picture not available" even when the file exists.
                if (!PathSecurity.ValidateImagePath(imagePath, "now playing artist picture by index"))
                {
                    ResponseHelper.SendError(response, 404, "NOT_FOUND", "Picture not available");
                    return;
                }
                if (!File.Exists(imagePath))
                {
                    ResponseHelper.SendError(response, 404, "NOT_FOUND", "Picture file not found");
                    return;
                }

                string contentType = GetImageContentType(imagePath);
                // Force JPEG for known image types without extension
                if (contentType == "application/octet-stream")
                    contentType = "image/jpeg";

                // Successful local replies carry the same one-hour cache header as proxied ones.
                response.Headers["Cache-Control"] = "max-age=3600";
                ResponseHelper.SendFile(response, imagePath, contentType);
                _log.Trace("Served artist picture {Index}: {Path}", index, Path.GetFileName(imagePath));
            }
            catch (Exception ex)
            {
                // Only the exception message is logged here, unlike the other handlers, which pass
                // the whole exception to Warn.
                _log.Error("GetArtistPictureByIndex error: {Error}", ex.Message);
                ResponseHelper.SendError(response, 500, "INTERNAL_ERROR", "Internal server error", ex);
            }
        }

        /// <summary>
        /// GET /nowplaying/is-soundtrack
        /// Returns whether MusicBee considers the playing track OST content
        /// </summary>
        public void IsSoundtrack(HttpListenerResponse response)
        {
            // Soundtrack status depends on the current track, so it is never cached.
            response.Headers["Cache-Control"] = "no-store";
            bool isSoundtrack = _api.NowPlaying_IsSoundtrack();
            ResponseHelper.SendSuccess(response, new { isSoundtrack = isSoundtrack });
        }

        /// <summary>
        /// GET /nowplaying/soundtrack-pictures?localOnly=true
        /// Performer-origin artwork (movie stills / production coverage). Empty
        /// array if no picture set; gate visibility on isSoundtrack from
        /// /nowplaying/is-soundtrack (the underlying SOUNDTRACKZZZ API field is
        /// ambiguous between "OST content" and "supplementary video" semantics).
        /// </summary>
        public void GetSoundtrackPictureUrls(HttpListenerRequest request, HttpListenerResponse response)
        {
            try
            {
                var query = HttpUtility.ParseQueryString(request.Url.Query);
                // Same localOnly default and override rules as the artist picture routes.
                bool localOnly = _settings.OnlyShowLocalImages;
                if (bool.TryParse(query["localOnly"], out var localOnlyParsed))
                {
                    localOnly = localOnlyParsed;
                }

                _api.NowPlaying_GetSoundtrackPictureUrls(localOnly, out string[] urls);
                // Unlike the artist picture list, raw URLs are returned directly, with no by-index
                // proxy route; a null result becomes an empty array.
                urls = urls ?? new string[0];

                ResponseHelper.SendSuccess(response, new
                {
                    localOnly = localOnly,
                    count = urls.Length,
                    urls = urls
                });
            }
            catch (Exception ex)
            {
                _log.Warn(ex, "/nowplaying handler failed");
                ResponseHelper.SendError(response, 500, "INTERNAL_ERROR", "Internal server error", ex);
            }
        }

        /// <summary>
        /// GET /nowplaying/spectrum
        /// Returns spectrum analyzer frequency data (FFT), 512 values
        /// </summary>
        public void GetSpectrumData(HttpListenerResponse response)
        {
            try
            {
                // The buffer is always 512 floats and all of them are serialized; size reports the
                // count the API returned, so clients should read only that many values.
                const int DATA_SIZE = 512;
                float[] data = new float[DATA_SIZE];

                // The API fills the supplied buffer in place and returns a count.
                int actualSize = _api.NowPlaying_GetSpectrumData(data);

                ResponseHelper.SendSuccess(response, new
                {
                    size = actualSize,
                    data = data
                });
            }
            catch (Exception ex)
            {
                _log.Warn(ex, "/nowplaying handler failed");
                ResponseHelper.SendError(response, 500, "INTERNAL_ERROR", "Internal server error", ex);
            }
        }

        /// <summary>
        /// GET /nowplaying/soundgraph
        /// Returns overall track visualization (waveform)
        /// </summary>
        public void GetSoundGraph(HttpListenerResponse response)
        {
            try
            {
                const int DATA_SIZE = 512;
                float[] data = new float[DATA_SIZE];

                // data is sent even when available is false, in which case it holds whatever the
                // API left in the buffer, starting from all zeros.
                bool available = _api.NowPlaying_GetSoundGraph(data);

                ResponseHelper.SendSuccess(response, new
                {
                    available = available,
                    data = data
                });
            }
            catch (Exception ex)
            {
                _log.Warn(ex, "/nowplaying handler failed");
                ResponseHelper.SendError(response, 500, "INTERNAL_ERROR", "Internal server error", ex);
            }
        }

        /// <summary>
        /// GET /nowplaying/soundgraph/ex
        /// Returns per-channel full-track peak waveforms (one array per audio channel)
        /// </summary>
        public void GetSoundGraphEx(HttpListenerResponse response)
        {
            try
            {
                const int DATA_SIZE = 512;
                // Separate 512-float left and right buffers are filled in place by one call and
                // returned side by side.
                float[] left = new float[DATA_SIZE];
                float[] right = new float[DATA_SIZE];

                bool available = _api.NowPlaying_GetSoundGraphEx(left, right);

                ResponseHelper.SendSuccess(response, new
                {
                    available = available,
                    left = left,
                    right = right
                });
            }
            catch (Exception ex)
            {
                _log.Warn(ex, "/nowplaying handler failed");
                ResponseHelper.SendError(response, 500, "INTERNAL_ERROR", "Internal server error", ex);
            }
        }

        /// <summary>
        /// GET /nowplaying/peak
        /// Returns level meter values (peak VU) for current and next track
        /// </summary>
        public void GetPeak(HttpListenerResponse response)
        {
            try
            {
                // Each buffer holds two floats and starts at zero, so a track whose call fails
                // still sends [0,0] when the other call succeeds.
                float[] curPeak = new float[2];
                float[] nextPeak = new float[2];

                // The boolean argument picks the current track (false) or the next track (true).
                bool hasCur = _api.NowPlaying_GetPeak(curPeak, false);
                bool hasNext = _api.NowPlaying_GetPeak(nextPeak, true);

                // A 404 is sent only when both calls fail; one success is enough for a 200 with
                // both arrays.
                if (!hasCur && !hasNext)
                {
                    ResponseHelper.SendError(response, 404, "NOT_FOUND", "No track is playing");
                    return;
                }

                ResponseHelper.SendSuccess(response, new
                {
                    current = curPeak,
                    next = nextPeak
                });
            }
            catch (NotSupportedException ex)
            {
                // This catch must come before the general catch below, as C# rejects a specific
                // catch after a broader one; unsupported peak reading becomes a 501 carrying the
                // exception's message.
                ResponseHelper.SendError(response, 501, "NOT_SUPPORTED", ex.Message);
            }
            catch (Exception ex)
            {
                _log.Warn(ex, "/nowplaying handler failed");
                ResponseHelper.SendError(response, 500, "INTERNAL_ERROR", "Internal server error", ex);
            }
        }

        /// <summary>
        /// Maps a file extension to a MIME type for SendFile; callers pass only non-empty paths
        /// they have already checked.
        /// </summary>
        private string GetImageContentType(string path)
        {
            // Lowercasing makes the match case-insensitive, so "COVER.PNG" gives image/png; a path
            // without an extension yields an empty string and reaches the default.
            string ext = Path.GetExtension(path).ToLowerInvariant();
            switch (ext)
            {
                case ".jpg":
                case ".jpeg":
                    return "image/jpeg";
                case ".png":
                    return "image/png";
                case ".gif":
                    return "image/gif";
                case ".bmp":
                    return "image/bmp";
                case ".webp":
                    return "image/webp";
                default:
                    // Unknown and missing extensions are served as JPEG rather than rejected.
                    return "image/jpeg"; // Default assumption
            }
        }
        /// <summary>
        /// Static, so every instance and every handler here, including the non-artwork ones, logs
        /// under the "Artwork" logger name.
        /// </summary>
        private static readonly ZalreRio.Core.Logger _log = ZalreRio.Core.HubLogger.GetLogger("Artwork");
    }
}
