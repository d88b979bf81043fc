using System.Collections.Generic;

namespace ZalreRio.Core
{
    /// <summary>
    /// The queue's read path: where playback goes next, walked through
    /// MusicBee's own next-track directive rather than assuming the list is
    /// a line.
    /// </summary>
    public static class QueueAhead
    {
        /// <summary>
        /// The upcoming window: up to max entries, each an
        /// (NPL row index, url) pair, in true play order.
        /// </summary>
        public static List<(int Index, string Url)> Upcoming(IMusicBeeApi api, int max)
        {
            var result = new List<(int Index, string Url)>();
            // A null api or a max of zero or less returns an empty window.
            if (api == null || max <= 0) return result;
            var seen = new HashSet<int>();
            for (int offset = 1; offset <= max; offset++)
            {
                int index;
                // A failed read ends the window with what was gathered so far, just like reaching
                // the end of the queue.
                try { index = api.NowPlayingList_GetNextIndex(offset); }
                catch { break; }
                if (index < 0) break;
                // Without this check a cyclic order would repeat rows until max.
                if (!seen.Add(index)) break; // the order started repeating
                string url;
                try { url = api.NowPlayingList_GetListFileUrl(index); }
                catch { break; }
                // An empty url ends the walk, so later rows are not reported even if they are
                // readable.
                if (string.IsNullOrEmpty(url)) break;
                result.Add((index, url));
            }
            return result;
        }

        /// <summary>
        /// Every reachable NPL row index, as a set for membership tests.
        /// </summary>
        public static ISet<int> UpcomingIndexSet(IMusicBeeApi api, int max)
        {
            return new HashSet<int>(UpcomingIndexOrder(api, max));
        }

        /// <summary>
        /// Every reachable NPL row index, in the native next-directive order,
        /// walked through NowPlayingList_GetNextIndex so a shuffled queue
        /// keeps its shuffled order.
        /// </summary>
        public static List<int> UpcomingIndexOrder(IMusicBeeApi api, int max)
        {
            // The success flag is dropped here: after a failed read this returns the rows read
            // before it.
            WalkIndexOrder(api, max, null, out var result, out _);
            return result;
        }

        /// <summary>
        /// Native play order bounded by the physical list length. A negative
        /// index or a repeated row ends the walk normally; an out-of-range
        /// row, a failed call, or a walk that never halts report a reason.
        /// </summary>
        internal static bool TryUpcomingIndexOrder(
            IMusicBeeApi api, int physicalCount, out List<int> order, out string reason)
        {
            order = null;
            // int.MaxValue is excluded because physicalCount + 1 would overflow int.
            if (physicalCount < 0 || physicalCount == int.MaxValue)
            {
                reason = "Native queue length cannot be bounded";
                return false;
            }

            // At most physicalCount distinct rows can be visited; one extra
            // offset observes the halt.
            if (!WalkIndexOrder(api, physicalCount + 1, physicalCount,
                    out var walked, out reason))
                return false;

            order = walked;
            return true;
        }

        private static bool WalkIndexOrder(IMusicBeeApi api, int max,
            int? physicalCount, out List<int> order, out string reason)
        {
            order = new List<int>();
            reason = null;
            if (api == null) { reason = "Native queue API is unavailable"; return false; }

            var seen = new HashSet<int>();
            // offset is a long so that offset <= max cannot wrap around when max is int.MaxValue.
            // The cast below is exact because offset never exceeds max.
            for (long offset = 1; offset <= max; offset++)
            {
                int index;
                try
                {
                    index = api.NowPlayingList_GetNextIndex((int)offset);
                }
                catch
                {
                    reason = "Native play order could not be read";
                    return false;
                }

                // A negative index is a normal halt, and the rows gathered so far are the complete
                // order.
                if (index < 0) return true;
                if (physicalCount.HasValue
                    && index >= physicalCount.Value)
                {
                    reason = "Native play order names a row outside the physical list";
                    return false;
                }
                // A repeated row means the order has closed on itself, which is also a normal
                // halt.
                if (!seen.Add(index))
                    return true;

                order.Add(index);
            }

            // For an unbounded walk, stopping at max counts as success.
            if (!physicalCount.HasValue)
                return true;

            reason = "Native play order did not complete";
            return false;
        }

        /// <summary>
        /// Just the urls of the upcoming window.
        /// </summary>
        public static List<string> UpcomingUrls(IMusicBeeApi api, int max)
        {
            var pairs = Upcoming(api, max);
            var urls = new List<string>(pairs.Count);
            foreach (var pair in pairs) urls.Add(pair.Url);
            return urls;
        }
    }
}
