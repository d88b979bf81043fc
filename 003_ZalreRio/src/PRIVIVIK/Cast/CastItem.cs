using System;
using System.Collections.Generic;

namespace PRIVIVIK.Cast
{
    /// <summary>
    /// One thing we ask the receiver to play.  `Url` is the source itself.
    /// </summary>
    public sealed class CastItem
    {
        /// <summary>
        /// This name is appended to StreamUrl's query. Each enqueued occurrence therefore gets its
        /// own receiver-visible URL.
        /// </summary>
        internal const string ReceiverOccurrenceParameter = "mbxOccurrence";
        internal const string ReceiverOccurrencePlaceholder = "00000000000000000000000000000000";

        public string Url { get; set; }

        /// <summary>
        /// Tell the receiver to seek this far in before playing it.
        /// </summary>
        public long CueStartMs { get; set; }
        public int CueTrack { get; set; }

        public string Title { get; set; }
        public string Artist { get; set; }
        public string Album { get; set; }
        public string ArtworkUrl { get; set; }

        public string ContentType { get; set; }

        /// <summary>
        /// Declared duration for the native receiver queue.
        /// </summary>
        public long DurationMs { get; set; }

        internal long? ReceiverPlaybackDurationMs { get; set; }

        internal bool ReceiverQueueMetadataKnown { get; set; }

        /// <summary>
        /// The URL the app serves for this occurrence. The occurrence token is
        /// part of the actual Cast source identity even when the source URL
        /// and cue range are unchanged.
        /// </summary>
        public string StreamUrl { get; set; }

        /// <summary>Lowercase 32-digit hex token that marks this enqueued instance.</summary>
        public string ReceiverOccurrenceToken { get; set; }

        public void NewReceiverOccurrence()
        {
            // Guid "N" format gives 32 lowercase hex digits, so a freshly minted token always
            // passes ValidReceiverOccurrenceToken.
            ReceiverOccurrenceToken = Guid.NewGuid().ToString("N");
            StreamUrl = WithStreamQueryParameter(StreamUrl, ReceiverOccurrenceParameter, ReceiverOccurrenceToken);
        }

        /// <summary>
        /// A valid existing token is kept, so a re-sent occurrence keeps its identity. A new one is
        /// minted only when the token is missing or malformed. Either way StreamUrl carries the
        /// token afterwards.
        /// </summary>
        public void EnsureReceiverOccurrence()
        {
            if (!ValidReceiverOccurrenceToken(ReceiverOccurrenceToken))
            {
                NewReceiverOccurrence();
                return;
            }
            StreamUrl = WithStreamQueryParameter(StreamUrl, ReceiverOccurrenceParameter, ReceiverOccurrenceToken);
        }

        private static bool ValidReceiverOccurrenceToken(string value)
        {
            // Uppercase hex is rejected, matching what Guid "N" produces.
            if (value == null || value.Length != 32) return false;
            foreach (var c in value)
                if ((c < '0' || c > '9') && (c < 'a' || c > 'f')) return false;
            return true;
        }

        /// <summary>
        /// Adds this install's newest occurrence token as a real stream-query
        /// parameter. Receiver queue metadata exposes the source URL, so this is
        /// the receiver-owned signal that separates every enqueued instance.
        /// </summary>
        public static string WithStreamQueryParameter(string streamUrl, string name, string value)
        {
            // The fragment is split off first so the parameter lands before '#'. Example:
            // "a/b?x=1#t" with n=v becomes "a/b?x=1&n=v#t".
            var input = streamUrl ?? "";
            var fragmentIndex = input.IndexOf('#');
            var fragment = fragmentIndex < 0 ? "" : input.Substring(fragmentIndex);
            var withoutFragment = fragmentIndex < 0 ? input : input.Substring(0, fragmentIndex);
            var queryIndex = withoutFragment.IndexOf('?');
            var path = queryIndex < 0 ? withoutFragment : withoutFragment.Substring(0, queryIndex);
            var fields = new List<string>();
            var occurrences = 0;
            var desired = false;

            if (queryIndex >= 0)
            {
                foreach (var field in withoutFragment.Substring(queryIndex + 1).Split('&'))
                {
                    var separator = field.IndexOf('=');
                    var key = separator < 0 ? field : field.Substring(0, separator);
                    // Every copy of the name is dropped and re-added once at the end. Empty fields
                    // left by "&&" are dropped too.
                    if (key == name)
                    {
                        occurrences++;
                        desired = separator >= 0 && field.Substring(separator + 1) == value;
                    }
                    else if (field.Length > 0)
                    {
                        fields.Add(field);
                    }
                }
            }

            // The input comes back untouched only when exactly one copy already holds this value.
            if (occurrences == 1 && desired) return input;
            fields.Add(name + "=" + value);
            // A null or empty streamUrl yields just "?name=value".
            return path + "?" + string.Join("&", fields) + fragment;
        }

        /// <summary>
        /// Receiver queue itemId for this entry, filled in after it's enqueued
        /// so that status can be matched back to items.
        /// </summary>
        public int? ReceiverItemId { get; set; }

        /// <summary>
        /// Controller-only identity of the submitted and identity-verified
        /// occurrence. The receiver protocol never carries it.
        /// </summary>
        internal long? ControllerOccurrenceId { get; set; }

        /// <summary>The library index of the song this occurrence plays (controller's own map).</summary>
        public int? MbIndex { get; set; }

        /// <summary>
        /// Key is source plus cue start, not the occurrence. Two enqueued copies of the same cue
        /// share a Key, such as "u|0".
        /// </summary>
        public string Key => KeyOf(Url, CueStartMs);
        public static string KeyOf(string url, long cueStartMs) => url + "|" + cueStartMs;
    }
}
