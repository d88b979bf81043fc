/*
 * Holds read-only snapshots of a native cast queue. A source row pairs a raw URL with a raw track
 * number, and an observation bundles rows, play order, offset, queue version and current index
 * with a window of items. Input lists are copied at construction and Items returns fresh copies on
 * every read, so later edits on either side leave the observation unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PRIVIVIK.Cast
{
    /// <summary>
    /// One row of a queue observation: the raw stream URL and raw track number.
    /// </summary>
    public sealed class NativeCastQueueSource
    {
        public NativeCastQueueSource(string rawUrl, string rawTrackNo)
        {
            RawUrl     = rawUrl;
            RawTrackNo = rawTrackNo;
        }

        public string RawUrl     { get; }
        public string RawTrackNo { get; }
    }

    /// <summary>
    /// A window of a native queue together with its metadata. Items are copied on the way
    /// in and on the way out, so the observation cannot be changed after construction.
    /// </summary>
    public sealed class NativeCastQueueObservation
    {
        private readonly CastItem[] _items;

        public NativeCastQueueObservation(string observation, long? queueVersion,
                                          int currentIndex,
                                          IReadOnlyList<NativeCastQueueSource> rows,
                                          IReadOnlyList<int> playOrder, int offset,
                                          IReadOnlyList<CastItem> items)
        {
            Observation  = observation;
            QueueVersion = queueVersion;
            CurrentIndex = currentIndex;
            // A null rows or playOrder list throws ArgumentNullException. ToArray copies the list,
            // so later changes to the caller's list do not reach this object.
            Rows         = Array.AsReadOnly((rows ?? throw new ArgumentNullException(nameof(rows))).ToArray());
            PlayOrder    = Array.AsReadOnly((playOrder ?? throw new ArgumentNullException(nameof(playOrder))).ToArray());
            Offset       = offset;
            // A null entry in items makes CopyItem throw ArgumentException, so the stored window
            // never holds a null item.
            _items       = (items ?? throw new ArgumentNullException(nameof(items))).Select(CopyItem).ToArray();
        }

        public string Observation { get; }
        public long?  QueueVersion { get; }
        public int    CurrentIndex { get; }
        public IReadOnlyList<NativeCastQueueSource> Rows { get; }
        public IReadOnlyList<int> PlayOrder { get; }
        public int Offset { get; }
        /// <summary>
        /// Each read builds a new array of new CastItem objects, so two reads return different
        /// instances and changing one cannot alter the stored items.
        /// </summary>
        public IReadOnlyList<CastItem> Items { get { return Array.AsReadOnly(_items.Select(CopyItem).ToArray()); } }

        private static CastItem CopyItem(CastItem item)
        {
            if (item == null) throw new ArgumentException("A hydrated window cannot contain a null item.", nameof(item));
            return new CastItem
            {
                Url = item.Url,
                CueStartMs = item.CueStartMs,
                CueTrack = item.CueTrack,
                Title = item.Title,
                Artist = item.Artist,
                Album = item.Album,
                ArtworkUrl = item.ArtworkUrl,
                ContentType = item.ContentType,
                DurationMs = item.DurationMs,
                StreamUrl = item.StreamUrl,
                ReceiverItemId = item.ReceiverItemId,
                ReceiverOccurrenceToken = item.ReceiverOccurrenceToken,
                MbIndex = item.MbIndex
            };
        }
    }
}
