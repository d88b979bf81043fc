using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using PRIVIVIK.Cast;

namespace ZalreRio.Core
{
    /// <summary>
    /// Applies one predicted append, removal or move (NativeCastQueueProjection) to MusicBee's
    /// now-playing list as a single native transaction and confirms the list it turned into.
    /// </summary>
    internal static class NativeQueueProjection
    {
        /// <summary>True when a move puts its rows straight after the playing row.</summary>
        public static bool LandsOnPlayingRow(NativeCastQueueProjection projection)
        {
            return projection?.MoveIndices != null && projection.Expected.CurrentIndex >= 0
                && projection.NativeDestinationIndex == projection.Expected.CurrentIndex;
        }

        /// <summary>True when the rows moved after the playing row are also the next ones to play, in order.</summary>
        public static bool RequeueKeepsPlayOrder(NativeCastQueueProjection projection)
        {
            int count = projection.MoveIndices.Count;
            return projection.PlayOrderAfter.Take(count)
                .SequenceEqual(Enumerable.Range(projection.CurrentIndexAfter + 1, count));
        }

        public static NativeQueueTransactionResult Move(SynchronizationContext ui, IMusicBeeApi api,
            NativeQueueSnapshot expected, Func<long> readVersion, NativeCastQueueProjection projection,
            Action<string> log, Func<bool> canStart)
        {
            int[] indices = projection.MoveIndices.ToArray();
            if (LandsOnPlayingRow(projection))
            {
                // MusicBee cannot move rows to just after the playing row: remove them and queue their files next.
                string[] files = indices.Select(i => expected.Files[i]).ToArray();
                return Apply(ui, api, expected, readVersion, projection, () =>
                {
                    bool removed = indices.OrderByDescending(i => i).All(api.NowPlayingList_RemoveAt);
                    return removed && api.NowPlayingList_QueueFilesNext(files);
                }, log, canStart, "NowPlayingList_MoveFiles");
            }
            return Apply(ui, api, expected, readVersion, projection,
                () => api.NowPlayingList_MoveFiles(indices, projection.NativeDestinationIndex + 1),
                log, canStart, "NowPlayingList_MoveFiles");
        }

        public static NativeQueueTransactionResult Append(SynchronizationContext ui, IMusicBeeApi api,
            NativeQueueSnapshot expected, Func<long> readVersion, IReadOnlyList<NativeCastQueueSource> rows,
            Action<string> log, Func<bool> canStart)
        {
            var projection = NativeCastQueueProjection.Append(Observe(expected, "expected"), rows);
            string[] files = rows.Select(r => r.RawUrl).ToArray();
            return Apply(ui, api, expected, readVersion, projection,
                () => api.NowPlayingList_QueueFilesLast(files), log, canStart, "NowPlayingList_QueueFilesLast");
        }

        public static NativeQueueTransactionResult Remove(SynchronizationContext ui, IMusicBeeApi api,
            NativeQueueSnapshot expected, Func<long> readVersion, int index,
            Action<string> log, Func<bool> canStart)
        {
            var projection = NativeCastQueueProjection.Remove(Observe(expected, "expected"), index);
            return Apply(ui, api, expected, readVersion, projection,
                () => api.NowPlayingList_RemoveAt(index), log, canStart, "NowPlayingList_RemoveAt");
        }

        private static NativeQueueTransactionResult Apply(SynchronizationContext ui, IMusicBeeApi api,
            NativeQueueSnapshot expected, Func<long> readVersion, NativeCastQueueProjection projection,
            Func<bool> write, Action<string> log, Func<bool> canStart, string operation)
        {
            var result = NativeQueueTransaction.Run(ui, api, expected, readVersion, write,
                actual => projection.MatchesResult(Observe(actual, "actual")), log, 15000, canStart, operation);
            // A write that ran but left another list than predicted has an unknown outcome.
            return result.Outcome == NativeQueueTransactionOutcome.Divergent
                ? new NativeQueueTransactionResult(NativeQueueTransactionOutcome.Unknown, result.Observation)
                : result;
        }

        private static NativeCastQueueObservation Observe(NativeQueueSnapshot snapshot, string token)
        {
            return new NativeCastQueueObservation(token, snapshot.QueueVersion, snapshot.CurrentIndex,
                snapshot.Files.Select((url, i) => new NativeCastQueueSource(url,
                    snapshot.RawTrackNumbers?[i])).ToArray(), snapshot.PlayOrder, 0, Array.Empty<CastItem>());
        }
    }
}
