/*
 * Turns receiver JSON replies into typed values. Parse reads the first entry of a MEDIA_STATUS
 * "status" array into a CastMediaStatus. ParseItemIds, ParseItems and ParseQueueMetadata read
 * QUEUE_ITEM_IDS and QUEUE_ITEMS replies. Each returns null when the expected array, or the reply
 * type where one is checked, is missing. Absent or mistyped fields fall back to defaults through
 * the Str, Int and Dbl helpers, while malformed JSON text still throws from JsonDocument.Parse.
 * ReadMedia and ReadItems serve both status and queue parsing, so a media object decodes the same
 * way in both, with second-based times turned into milliseconds by Milliseconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace PRIVIVIK.Cast
{
    /// <summary>The receiver's current media status — what's playing and for how long.</summary>
    public sealed class CastMediaStatus
    {
        public string PlayerState { get; set; }       // PLAYING / PAUSED / BUFFERING / IDLE
        public int CurrentItemId { get; set; }
        public double CurrentTimeSeconds { get; set; }
        public double PlaybackRate { get; set; } = 1;
        public string IdleReason { get; set; }        // FINISHED / INTERRUPTED / CANCELLED / ERROR
        public string ContentId { get; set; }
        public CastItem MediaItem { get; set; }        // full decoded media when the status carries it
        public int MediaSessionId { get; set; }
        public int? SupportedMediaCommands { get; set; }
        public bool HasMediaInformation { get; set; }
        public double? DurationSeconds { get; set; }
        /// <summary>
        /// Every receiver queue entry, in order (itemId, media url) — the full
        /// picture a MEDIA_STATUS push carries.
        /// </summary>
        public List<Tuple<int, string>> Items { get; set; }

        // Receiver volume (the MEDIA_STATUS "volume" object).  Level is 0..1.
        public double VolumeLevel { get; set; }
        public bool Muted { get; set; }

        /// <summary>
        /// Returns null when "status" is absent, not an array or empty, so callers must tell "no
        /// status" apart from a status with default fields.
        /// </summary>
        public static CastMediaStatus Parse(string json)
        {
            using var doc = JsonDocument.Parse(json);
            var final = doc.RootElement;
            if (!final.TryGetProperty("status", out var arr)
                || arr.ValueKind != JsonValueKind.Array || arr.GetArrayLength() == 0)
                return null;
            // Only the first status entry is read; any further entries in the array are ignored.
            var s = arr[0];
            var st = new CastMediaStatus
            {
                PlayerState = Str(s, "playerState"),
                IdleReason = Str(s, "idleReason"),
                CurrentItemId = Int(s, "currentItemId"),
                MediaSessionId = Int(s, "mediaSessionId"),
                CurrentTimeSeconds = Dbl(s, "currentTime"),
                PlaybackRate = Rate(s),
                SupportedMediaCommands = Commands(s)
            };
            // This is true whenever a "media" property exists, even a JSON null, while ContentId
            // and MediaItem are filled only when it is an object.
            st.HasMediaInformation = s.TryGetProperty("media", out var media);
            if (st.HasMediaInformation && media.ValueKind == JsonValueKind.Object)
            {
                st.ContentId = Str(media, "contentId");
                st.MediaItem = ReadMedia(media);
                // The upper bound keeps seconds convertible to milliseconds inside a long; a
                // negative, non-number or missing duration leaves DurationSeconds null.
                if (media.TryGetProperty("duration", out var d)
                    && d.ValueKind == JsonValueKind.Number
                    && d.TryGetDouble(out var duration)
                    && duration >= 0 && duration < long.MaxValue / 1000.0)
                {
                    st.DurationSeconds = duration;
                }
            }
            // Without a volume object, VolumeLevel stays 0 and Muted stays false.
            if (s.TryGetProperty("volume", out var v) && v.ValueKind == JsonValueKind.Object)
            {
                st.VolumeLevel = Dbl(v, "level");
                // Only the JSON literal true mutes; a string "true" or a number gives false.
                st.Muted = v.TryGetProperty("muted", out var m) && m.ValueKind == JsonValueKind.True;
            }
            // Items stays null when no items array is sent, which differs from an empty array
            // giving an empty list.
            if (s.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
                st.Items = ReadItems(items);
            return st;
        }

        /// <summary>Queue item ids from an app-protocol QUEUE_ITEM_IDS reply.</summary>
        public static List<int> ParseItemIds(string json)
        {
            using var doc = JsonDocument.Parse(json);
            var r = doc.RootElement;
            // Any other reply type, or a missing or non-array itemIds, gives null rather than an
            // empty list.
            if (Str(r, "type") != "QUEUE_ITEM_IDS"
                || !r.TryGetProperty("itemIds", out var arr)
                || arr.ValueKind != JsonValueKind.Array)
                return null;
            var ids = new List<int>();
            foreach (var id in arr.EnumerateArray())
                if (id.ValueKind == JsonValueKind.Number) ids.Add((int)id.GetDouble());
            return ids;
        }

        /// <summary>Queue entries (itemId + media url) from an app-protocol QUEUE_ITEMS reply.</summary>
        public static List<Tuple<int, string>> ParseItems(string json)
        {
            using var doc = JsonDocument.Parse(json);
            var r = doc.RootElement;
            // Reads the same reply shape as ParseQueueMetadata but keeps only itemId and contentId
            // pairs.
            if (Str(r, "type") != "QUEUE_ITEMS"
                || !r.TryGetProperty("items", out var arr)
                || arr.ValueKind != JsonValueKind.Array)
                return null;
            return ReadItems(arr);
        }

        /// <summary>
        /// Builds one CastItem per queue entry, in receiver order, carrying receiver item id, cue
        /// start and playback duration.
        /// </summary>
        internal static List<CastItem> ParseQueueMetadata(string json)
        {
            using var doc = JsonDocument.Parse(json);
            var reply = doc.RootElement;
            if (Str(reply, "type") != "QUEUE_ITEMS"
                || !reply.TryGetProperty("items", out var arr)
                || arr.ValueKind != JsonValueKind.Array)
                return null;

            var items = new List<CastItem>();
            foreach (var receiverItem in arr.EnumerateArray())
            {
                // An entry without a media object still yields an empty CastItem, so the list
                // keeps one item per receiver entry.
                var item = receiverItem.TryGetProperty("media", out var media)
                    && media.ValueKind == JsonValueKind.Object
                    ? ReadMedia(media)
                    : new CastItem();
                item.ReceiverItemId = Int(receiverItem, "itemId");
                // startTime is in seconds, so 12.5 becomes 12500 ms; a missing or invalid value
                // gives 0.
                item.CueStartMs = Milliseconds(receiverItem, "startTime") ?? 0;
                item.ReceiverPlaybackDurationMs = Milliseconds(receiverItem, "playbackDuration");
                // playbackDuration overrides the media duration when present: media duration 240 s
                // with playbackDuration 30 s gives DurationMs 30000.
                item.DurationMs = item.ReceiverPlaybackDurationMs ?? item.DurationMs;
                // Known only when media carried a contentId string, since StreamUrl is copied from
                // it in ReadMedia.
                item.ReceiverQueueMetadataKnown = !string.IsNullOrEmpty(item.StreamUrl);
                items.Add(item);
            }
            return items;
        }

        /// <summary>
        /// Url and StreamUrl both start as contentId, so the stream URL as the receiver holds it is
        /// kept alongside the source URL.
        /// </summary>
        private static CastItem ReadMedia(JsonElement media)
        {
            var item = new CastItem
            {
                Url = Str(media, "contentId"),
                StreamUrl = Str(media, "contentId"),
                ContentType = Str(media, "contentType"),
                DurationMs = Milliseconds(media, "duration") ?? 0
            };
            if (media.TryGetProperty("metadata", out var md) && md.ValueKind == JsonValueKind.Object)
            {
                item.Title = Str(md, "title");
                item.Artist = Str(md, "artist");
                item.Album = Str(md, "albumName");
                // Artwork is a display URL, not part of the occurrence identity.
                if (md.TryGetProperty("images", out var images)
                    && images.ValueKind == JsonValueKind.Array)
                {
                    // The first absolute http or https image wins; relative URLs, other schemes
                    // and non-object entries are passed over.
                    foreach (var image in images.EnumerateArray())
                    {
                        if (image.ValueKind != JsonValueKind.Object) continue;
                        var artwork = Str(image, "url");
                        if (Uri.TryCreate(artwork, UriKind.Absolute, out var artworkUri)
                            && (artworkUri.Scheme == Uri.UriSchemeHttp
                                || artworkUri.Scheme == Uri.UriSchemeHttps))
                        {
                            item.ArtworkUrl = artwork;
                            break;
                        }
                    }
                }
            }
            return item;
        }

        /// <summary>
        /// Returns null rather than 0 for absent, non-number, negative or overflowing values, so
        /// callers choose their own default with ??.
        /// </summary>
        private static long? Milliseconds(JsonElement parent, string key)
        {
            if (!parent.TryGetProperty(key, out var value)
                || value.ValueKind != JsonValueKind.Number
                || !value.TryGetDouble(out var seconds)
                || seconds < 0
                || seconds >= long.MaxValue / 1000.0)
            {
                return null;
            }
            // The cast truncates toward zero, so 1.2345 s becomes 1234 ms.
            return (long)(seconds * 1000);
        }

        /// <summary>
        /// Every entry is listed even without media, giving a null url, and an entry lacking itemId
        /// gets 0.
        /// </summary>
        private static List<Tuple<int, string>> ReadItems(JsonElement items)
        {
            var list = new List<Tuple<int, string>>();
            foreach (var it in items.EnumerateArray())
            {
                string url = it.TryGetProperty("media", out var m)
                             && m.ValueKind == JsonValueKind.Object
                                 ? Str(m, "contentId") : null;
                list.Add(Tuple.Create(Int(it, "itemId"), url));
            }
            return list;
        }

        static string Str(JsonElement e, string k)
            => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        /// <summary>
        /// A missing or non-number field gives 0, and a fractional number is truncated.
        /// </summary>
        static int Int(JsonElement e, string k)
            => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? (int)v.GetDouble() : 0;
        static double Dbl(JsonElement e, string k)
            => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : 0;
        /// <summary>
        /// Three outcomes: an absent property gives null, a present but negative, non-integer or
        /// non-number value gives 0, and a valid int gives itself.
        /// </summary>
        static int? Commands(JsonElement e)
            => e.TryGetProperty("supportedMediaCommands", out var v)
               ? v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) && n >= 0
                   ? n
                   : 0
               : null;
        /// <summary>
        /// A missing, non-number, negative or infinite rate falls back to 1; a rate of 0 is kept.
        /// </summary>
        static double Rate(JsonElement e)
        {
            if (!e.TryGetProperty("playbackRate", out var v)
                || v.ValueKind != JsonValueKind.Number
                || !v.TryGetDouble(out var rate)
                || rate < 0 || double.IsInfinity(rate))
            {
                return 1;
            }
            return rate;
        }
    }
}
