using System;
using System.Collections.Generic;
using PRIVIVIK;

namespace ZalreRio.Core
{
    // A frozen read of the displayed queue.
    // Undo needs the row identity, not just the paths.
    public sealed class QueueUndoSnapshot
    {
        public IReadOnlyList<int> Indices { get; private set; }
        public IReadOnlyList<string> Urls { get; private set; }
        public string NowPlayingUrl { get; private set; }

        // A short failure reason when the snapshot could not be taken.
        // A partial read must not be saved: a gap would be baked into the title list and every later row
        // after it would pair with the wrong track.
        public static bool TryRead(IMusicBeeApi api, out QueueUndoSnapshot snapshot, out string reason)
        {
            snapshot = null;
            reason = null;
            try
            {
                var currentIndex = api.NowPlayingList_GetCurrentIndex();
                var nowPlayingUrl = api.NowPlaying_GetFileUrl();

                var indices = new List<int>();
                var urls = new List<string>();
                var seen = new HashSet<int>();
                // Offset passed to GetNextIndex, starting one row past the current track.
                var guard = 1;
                while (true)
                {
                    var next = api.NowPlayingList_GetNextIndex(guard);
                    // Stops at the end, on wrapping back to the playing row, or on any repeated
                    // row, so a cycling list cannot loop forever.
                    if (next < 0 || (currentIndex >= 0 && next == currentIndex) || !seen.Add(next))
                        break;

                    var url = api.NowPlayingList_GetListFileUrl(next);
                    if (string.IsNullOrEmpty(url))
                    {
                        reason = "Queue row " + next + " could not be read";
                        return false;
                    }
                    indices.Add(next);
                    urls.Add(url);
                    guard++;
                }

                // Playback is re-read after the walk. If it moved, the rows may mix two queue
                // states, so the snapshot is discarded.
                if (api.NowPlayingList_GetCurrentIndex() != currentIndex
                    || !PathComparer.Instance.Equals(nowPlayingUrl, api.NowPlaying_GetFileUrl()))
                {
                    reason = "Playback changed while reading the queue";
                    return false;
                }

                snapshot = new QueueUndoSnapshot { Indices = indices.AsReadOnly(), Urls = urls.AsReadOnly(), NowPlayingUrl = nowPlayingUrl };
                return true;
            }
            catch (Exception ex)
            {
                // Any API exception is reported as a reason rather than thrown.
                reason = "Queue read failed: " + ex.Message;
                return false;
            }
        }
    }
}
