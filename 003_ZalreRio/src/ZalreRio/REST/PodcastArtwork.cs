/*
 * Finds artwork bytes for a podcast episode by scanning the host's subscriptions for one whose
 * episode list holds the URL, compared ignoring case. Any exception is logged at debug level and,
 * like no match, gives null.
 */
using ZalreRio.Core;
using System;

namespace ZalreRio.REST
{
    /// <summary>
    /// Locates artwork for a podcast episode by walking the host's subscriptions
    /// and comparing episode URLs.
    /// </summary>
    internal static class PodcastArtwork
    {
        private static readonly Logger _log = HubLogger.GetLogger("PodcastArtwork");

        public static byte[] Find(IMusicBeeApi api, string episodeUrl)
        {
            if (string.IsNullOrEmpty(episodeUrl)) return null;
            try
            {
                // The boolean results of these host calls are ignored; only a null out array skips
                // a step.
                api.Podcasts_QuerySubscriptions("", out var subs);
                if (subs == null) return null;
                foreach (var sub in subs)
                {
                    if (!sub.StartsWith("http", StringComparison.OrdinalIgnoreCase)) continue;
                    api.Podcasts_GetSubscriptionEpisodes(sub, out var urls);
                    if (urls == null) continue;
                    for (int i = 0; i < urls.Length; i++)
                    {
                        if (!string.Equals(urls[i], episodeUrl, StringComparison.OrdinalIgnoreCase)) continue;
                        api.Podcasts_GetSubscriptionArtwork(sub, 0, out var art);
                        // Empty artwork stops the search in this subscription, and the outer loop
                        // moves to the next subscription.
                        if (art != null && art.Length > 0) return art;
                        break;
                    }
                }
            }
            catch (Exception ex) { _log.Debug("Podcast artwork lookup failed: {Err}", ex.Message); }
            return null;
        }
    }
}
