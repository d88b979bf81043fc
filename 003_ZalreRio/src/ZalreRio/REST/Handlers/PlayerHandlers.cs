/*
 * Serves player and library HTTP routes on top of the MusicBee API. Status and pause read or
 * toggle the player, report-play turns a remote listen into a play or skip count, GetFile and
 * GetArtwork describe one library file, and Stream sends a file's bytes. ReportPlay, GetFile,
 * GetArtwork and Stream each check through IsLibraryFile that the library knows the url, and
 * answer not-found otherwise. Stream can swap the file for a converted copy from a TranscodeCache,
 * which TryConvert creates on first use and keeps in the instance. It then hands the chosen path
 * to SendRange, which honours a single Range header parsed by TryParseRange.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using PRIVIVIK;
using ZalreRio.Core;

namespace ZalreRio.REST.Handlers
{
    /// <summary>
    /// The player and library routes the Shell's Cast host calls: /player/status|pause|report-play,
    /// /library/file/{url}[/artwork], and /stream/{url}, the file's bytes (with ranges) or, with
    /// ?compat=1, its converted copy from the transcode cache.
    /// </summary>
    public sealed class PlayerHandlers
    {
        private static readonly Logger _log = HubLogger.GetLogger("Player");
        private readonly IMusicBeeApi _api;
        private readonly HubSettings _settings;
        private readonly AccessControl _access;
        /// <summary>
        /// Created by the first conversion and reused afterwards, so its folder, size limit and
        /// ffmpeg path all come from that first call.
        /// </summary>
        private TranscodeCache _transcodes;

        public PlayerHandlers(IMusicBeeApi api, HubSettings settings, AccessControl access)
        {
            // The API and settings are required. Access may be null, and Stream then skips the
            // party access check.
            _api = api ?? throw new ArgumentNullException(nameof(api));
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _access = access;
        }

        public void GetStatus(HttpListenerRequest request, HttpListenerResponse response)
        {
            // The url tells whether a track is loaded: with none, duration is 0 and title and
            // artist are null.
            string url = _api.NowPlaying_GetFileUrl();
            // Volume is scaled to a whole percentage, so 0.456 rounds to 46.
            ResponseHelper.SendSuccess(response, new
            {
                state = _api.Player_GetPlayState().ToString().ToLowerInvariant(),
                position = _api.Player_GetPosition(),
                duration = string.IsNullOrEmpty(url) ? 0 : _api.NowPlaying_GetDuration(),
                volume = (int)Math.Round(_api.Player_GetVolume() * 100),
                muted = _api.Player_GetMute(),
                fileUrl = url,
                title = string.IsNullOrEmpty(url) ? null : _api.NowPlaying_GetFileTag(MetaDataType.TrackTitle),
                artist = string.IsNullOrEmpty(url) ? null : _api.NowPlaying_GetFileTag(MetaDataType.Artist)
            });
        }

        /// <summary>Pauses when playing; paused or stopped stays as it is.</summary>
        public void Pause(HttpListenerRequest request, HttpListenerResponse response)
        {
            // Player_PlayPause is only called in the Playing state, so a paused player is never
            // resumed; changed carries that call's result.
            bool changed = _api.Player_GetPlayState() == PlayState.Playing && _api.Player_PlayPause();
            ResponseHelper.SendSuccess(response, new { changed, state = _api.Player_GetPlayState().ToString().ToLowerInvariant() });
        }

        /// <summary>
        /// A play heard elsewhere (Cast, Listen Here) counts in MusicBee: a play once half the track or four
        /// minutes was heard, else a skip when it was abandoned. Both kill switches refuse it.
        /// </summary>
        public void ReportPlay(HttpListenerRequest request, HttpListenerResponse response)
        {
            // Either setting refuses the report with 403 before the body is read.
            if (_settings.ApiDisablePlayReporting || _settings.ApiDisablePlayCountUpdates)
            {
                ResponseHelper.SendError(response, 403, "PLAY_REPORTING_DISABLED", "Play reporting is turned off on this hub.");
                return;
            }
            var body = ResponseHelper.ReadJson<Dictionary<string, object>>(request);
            string url = body != null && body.TryGetValue("url", out var u) ? ResponseHelper.ToStr(u) : null;
            if (string.IsNullOrEmpty(url)) { ResponseHelper.SendError(response, 400, "INVALID_REQUEST", "url is required"); return; }
            if (!IsLibraryFile(url)) { ResponseHelper.SendNotFound(response, "/library/file/" + url); return; }
            // Missing numbers default to 0, and abandoned defaults to false.
            double position = body.TryGetValue("positionMs", out var p) ? ResponseHelper.ToDouble(p) : 0;
            double duration = body.TryGetValue("durationMs", out var d) ? ResponseHelper.ToDouble(d) : 0;
            bool abandoned = body.TryGetValue("abandoned", out var a) && ResponseHelper.ToBool(a);
            var counted = CountAs(position, duration, abandoned);
            // A NoChange result is never sent to MusicBee, so recorded is false for it.
            bool recorded = counted != PlayStatisticType.NoChange && _api.Player_UpdatePlayStatistics(url, counted, false);
            ResponseHelper.SendSuccess(response, new { recorded, counted = counted == PlayStatisticType.IncreasePlayCount ? "play" : counted == PlayStatisticType.IncreaseSkipCount ? "skip" : "none" });
        }

        internal static PlayStatisticType CountAs(double positionMs, double durationMs, bool abandoned)
        {
            // Four minutes is 240000 ms. Example: 100000 of 180000 ms is past half and counts as a
            // play, while 60000 of 600000 is neither and gives a skip only when abandoned. With a
            // duration of 0, only the four-minute rule applies.
            bool heard = positionMs >= 240000 || (durationMs > 0 && positionMs >= durationMs / 2);
            if (heard) return PlayStatisticType.IncreasePlayCount;
            return abandoned ? PlayStatisticType.IncreaseSkipCount : PlayStatisticType.NoChange;
        }

        /// <summary>A file MusicBee's library knows (it has a kind); path-like urls only.</summary>
        private bool IsLibraryFile(string url)
            => !string.IsNullOrEmpty(url) && !string.IsNullOrEmpty(_api.Library_GetFileProperty(url, FilePropertyType.Kind));

        public void GetFile(string param, HttpListenerRequest request, HttpListenerResponse response)
        {
            // The route parameter arrives percent-encoded and is decoded into the library url
            // before the lookup.
            string url = Uri.UnescapeDataString(param);
            if (!IsLibraryFile(url)) { ResponseHelper.SendNotFound(response, "/library/file/" + param); return; }
            ResponseHelper.SendSuccess(response, new
            {
                url,
                title = _api.Library_GetFileTag(url, MetaDataType.TrackTitle),
                artist = _api.Library_GetFileTag(url, MetaDataType.Artist),
                album = _api.Library_GetFileTag(url, MetaDataType.Album),
                albumArtist = _api.Library_GetFileTag(url, MetaDataType.AlbumArtist),
                genre = _api.Library_GetFileTag(url, MetaDataType.Genre),
                year = _api.Library_GetFileTag(url, MetaDataType.Year),
                trackNo = _api.Library_GetFileTag(url, MetaDataType.TrackNo),
                duration = DurationMs(_api.Library_GetFileProperty(url, FilePropertyType.Duration)),
                kind = _api.Library_GetFileProperty(url, FilePropertyType.Kind),
                format = _api.Library_GetFileProperty(url, FilePropertyType.Format)
            });
        }

        /// <summary>MusicBee's duration property ("m:ss" or "h:mm:ss") in milliseconds; 0 when unreadable.</summary>
        internal static long DurationMs(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return 0;
            var parts = text.Trim().Split(':');
            double total = 0;
            foreach (var part in parts)
            {
                if (!double.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out double n)) return 0;
                // Each field multiplies the running total by 60, so "1:02:03" gives (1*60+2)*60+3
                // = 3723 s = 3723000 ms. Any non-numeric part makes the whole result 0.
                total = total * 60 + n;
            }
            return (long)(total * 1000);
        }

        public void GetArtwork(string param, HttpListenerRequest request, HttpListenerResponse response)
        {
            string url = Uri.UnescapeDataString(param);
            if (!IsLibraryFile(url)) { ResponseHelper.SendNotFound(response, "/library/file/" + param); return; }
            // Picture bytes returned by MusicBee are preferred; otherwise the picture path it
            // reports is served from disk when that file exists.
            if (_api.Library_GetArtworkEx(url, 0, true, out _, out string pictureUrl, out byte[] data) && data != null && data.Length > 0)
            {
                ResponseHelper.SendBinary(response, data, ImageType(data));
                return;
            }
            if (!string.IsNullOrEmpty(pictureUrl) && File.Exists(pictureUrl))
            {
                ResponseHelper.SendFile(response, pictureUrl, MediaTypes.ContentTypeFor(pictureUrl));
                return;
            }
            ResponseHelper.SendError(response, 404, "NO_ARTWORK", "This file has no artwork.");
        }

        private static string ImageType(byte[] data)
        {
            // The type is sniffed from leading bytes: 0x89 'P' for PNG, "GI" for GIF, and "WE" at
            // offset 8 of a RIFF header for WebP. Anything else is labelled JPEG.
            if (data.Length > 3 && data[0] == 0x89 && data[1] == (byte)'P') return "image/png";
            if (data.Length > 2 && data[0] == (byte)'G' && data[1] == (byte)'I') return "image/gif";
            if (data.Length > 11 && data[8] == (byte)'W' && data[9] == (byte)'E') return "image/webp";
            return "image/jpeg";
        }

        /// <summary>GET /stream/{url}[?compat=1]: the file's bytes, or its converted copy (503 TRANSCODE_FAILED when that fails).</summary>
        public void Stream(string param, HttpListenerRequest request, HttpListenerResponse response)
        {
            // When the party access check fails, the method returns without sending anything
            // further.
            if (_access != null && !_access.CheckStreamPartyAccess(response)) return;
            string url = Uri.UnescapeDataString(param);
            // The decoded url must be both a library file and an existing local file before any
            // bytes are sent.
            if (!IsLibraryFile(url) || !File.Exists(url)) { ResponseHelper.SendNotFound(response, "/stream/" + param); return; }
            string path = url;
            string kind = _api.Library_GetFileProperty(url, FilePropertyType.Kind);
            // Conversion happens only when the client asks with compat=1 and the file needs it by
            // path or by codec kind; otherwise the original file is streamed, even with compat=1.
            if (request.QueryString["compat"] == "1" && (PathValidator.NeedsTranscode(url) || TranscodeEligibility.NeedsByCodec(kind)))
            {
                if (!TryConvert(url, out path, out string reason))
                {
                    _log.Warn("Conversion of {Url} failed: {Reason}", url, reason);
                    ResponseHelper.SendError(response, 503, "TRANSCODE_FAILED", "The file could not be converted: " + reason);
                    return;
                }
            }
            // Client Management shows the stream and can end it.
            var lease = ClientRequestActivity.LeaseOf(request);
            // Converted is true when a cache copy replaces the file, and FileBytes is the size of
            // the file actually served.
            lease?.SetStream(new ClientStreamInfo { OriginalFile = url, Title = _api.Library_GetFileTag(url, MetaDataType.TrackTitle),
                ContentType = MediaTypes.ContentTypeFor(path), Converted = path != url, FileBytes = new FileInfo(path).Length });
            // Registering response.Abort as the stop action lets the lease cut the transfer in the
            // middle of the copy.
            lease?.RegisterStop(response.Abort);
            SendRange(request, response, path, MediaTypes.ContentTypeFor(path));
        }

        private bool TryConvert(string source, out string converted, out string reason)
        {
            converted = null;
            var options = _settings.Transcode;
            // Each refusal fills reason, which Stream logs and puts in its 503 message.
            if (options == null || !options.Enabled) { reason = "conversion is turned off"; return false; }
            var (ffmpeg, why) = TranscodeModes.ResolveFfmpeg(_settings, _api);
            if (ffmpeg == null) { reason = why; return false; }
            if (_transcodes == null)
            {
                string dir = !string.IsNullOrWhiteSpace(options.CacheDir) ? options.CacheDir
                    : Path.Combine(Path.GetDirectoryName(_settings.SettingsPath ?? "") ?? ".", "transcode");
                // The cache is given RunFfmpeg, bound to the resolved ffmpeg path, as the function
                // that writes a converted dst from src with a codec.
                _transcodes = new TranscodeCache(dir, options.CacheLimitMb,
                    (string src, string dst, string codec, out string r) => RunFfmpeg(ffmpeg, src, dst, codec, out r));
            }
            return _transcodes.TryGetOrProduce(source, options.Format, out converted, out reason);
        }

        // TranscodeModes' command: map the tags, encode the audio into the cache file.
        private static bool RunFfmpeg(string ffmpeg, string src, string dst, string codec, out string reason)
        {
            var psi = new ProcessStartInfo(ffmpeg,
                "-hide_banner -loglevel error -i \"" + src + "\" -map_metadata 0 -c:a " + codec + " -compression_level 0 -y \"" + dst + "\"")
            { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true };
            using (var p = Process.Start(psi))
            {
                // Standard error is read to its end before the wait, so ffmpeg cannot stall on a
                // full pipe. The wait then allows 600000 ms, ten minutes, before the process is
                // killed.
                string err = p.StandardError.ReadToEnd();
                if (!p.WaitForExit(600000)) { try { p.Kill(); } catch (Exception) { } reason = "ffmpeg timed out"; return false; }
                reason = p.ExitCode == 0 ? null : "ffmpeg exit " + p.ExitCode + ": " + err.Trim();
                // Success needs both a zero exit code and the output file on disk; a nonzero exit
                // puts the trimmed stderr into reason.
                return p.ExitCode == 0 && File.Exists(dst);
            }
        }

        /// <summary>Serves a file whole (200) or one byte range of it (206); a range outside the file is 416.</summary>
        internal static void SendRange(HttpListenerRequest request, HttpListenerResponse response, string path, string contentType)
        {
            // FileShare.ReadWrite lets the file be streamed while another process still has it
            // open for writing.
            using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                long length = file.Length;
                response.AddHeader("Accept-Ranges", "bytes");
                response.ContentType = contentType;
                // Without a Range header, the whole file is sent with 200, from 0 to length - 1.
                long start = 0, end = length - 1;
                string range = request.Headers["Range"];
                bool? satisfiable = string.IsNullOrEmpty(range) ? null : TryParseRange(range, length, out start, out end);
                if (satisfiable != null)
                {
                    if (satisfiable == false)
                    {
                        response.AddHeader("Content-Range", "bytes */" + length);
                        ResponseHelper.SendError(response, 416, "RANGE_NOT_SATISFIABLE", "The range is outside the file.");
                        return;
                    }
                    response.StatusCode = 206;
                    response.AddHeader("Content-Range", "bytes " + start + "-" + end + "/" + length);
                }
                // The body length is end - start + 1, so 0-499 is 500 bytes; a HEAD request stops
                // once the headers are set.
                response.ContentLength64 = end - start + 1;
                if (request.HttpMethod == "HEAD") return;
                file.Position = start;
                // The range is copied in 81920-byte chunks, never more than is left; a read
                // returning 0 ends the loop early.
                var buffer = new byte[81920];
                long left = end - start + 1;
                while (left > 0)
                {
                    int n = file.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
                    if (n <= 0) break;
                    ClientRequestActivity.Write(response, buffer, 0, n);
                    left -= n;
                }
            }
            // The output stream is closed after the file handle is released, which ends the
            // response.
            response.OutputStream.Close();
        }

        /// <summary>
        /// One "bytes=a-b", "bytes=a-" or "bytes=-n" range within a file of <paramref name="length"/> bytes:
        /// true with its bounds, false when it lies outside the file, null when it is not one byte range
        /// (other units, several ranges, bad syntax), which the whole file answers.
        /// </summary>
        internal static bool? TryParseRange(string header, long length, out long start, out long end)
        {
            start = 0; end = length - 1;
            // Several ranges, or a unit other than bytes, return null so that the whole file is
            // served.
            if (!header.StartsWith("bytes=", StringComparison.OrdinalIgnoreCase) || header.IndexOf(',') >= 0) return null;
            string spec = header.Substring(6).Trim();
            int dash = spec.IndexOf('-');
            if (dash < 0) return null;
            string a = spec.Substring(0, dash).Trim(), b = spec.Substring(dash + 1).Trim();
            long first = 0, last = 0;
            if ((a.Length > 0 && !long.TryParse(a, NumberStyles.None, CultureInfo.InvariantCulture, out first))
                || (b.Length > 0 && !long.TryParse(b, NumberStyles.None, CultureInfo.InvariantCulture, out last))
                || (a.Length == 0 && b.Length == 0) || (a.Length > 0 && b.Length > 0 && last < first))
                return null;
            if (a.Length == 0)
            {
                // Suffix form: "bytes=-500" on a 2000-byte file gives 1500-1999. A suffix larger
                // than the file starts at 0, and a zero suffix or an empty file is unsatisfiable.
                if (last == 0 || length == 0) return false;
                start = Math.Max(0, length - last);
                return true;
            }
            // A start at or past the end is unsatisfiable. An end past the file is clamped, so
            // "bytes=1000-9999" on 2000 bytes gives 1000-1999, and "bytes=1000-" runs to the last
            // byte.
            if (first >= length) return false;
            start = first;
            if (b.Length > 0) end = Math.Min(last, length - 1);
            return true;
        }
    }
}
