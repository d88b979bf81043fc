/*
 * Keeps the latest probe outcome for each track url in separate head and tail maps. Record
 * overwrites any earlier entry, TryGet reads one back, and All yields the head values followed by
 * the tail values.
 */
using System.Collections.Generic;
using System.Linq;
using ZalreRio.Core;

namespace ZalreRio.Core.Edges
{
    /// <summary>
    /// What the head/tail probe recorded for each track, keyed by url.
    /// </summary>
    public sealed class EdgeProbes
    {
        /// <summary>
        /// Keys use PRIVIVIK.PathComparer, not default string equality.
        /// </summary>
        private readonly Dictionary<string, EdgeProbe> _head = new Dictionary<string, EdgeProbe>(PRIVIVIK.PathComparer.Instance);
        private readonly Dictionary<string, EdgeProbe> _tail = new Dictionary<string, EdgeProbe>(PRIVIVIK.PathComparer.Instance);

        public void Record(string url, TrackEdge edge, EdgeProbe probe)
        {
            // Null or empty urls are dropped, so TryGet never finds them.
            if (string.IsNullOrEmpty(url)) return;
            (edge == TrackEdge.Tail ? _tail : _head)[url] = probe;
        }

        public bool TryGet(string url, TrackEdge edge, out EdgeProbe probe)
        {
            // An empty url returns false with NoData. A miss leaves whatever TryGetValue writes.
            probe = EdgeProbe.NoData;
            return !string.IsNullOrEmpty(url) && (edge == TrackEdge.Tail ? _tail : _head).TryGetValue(url, out probe);
        }

        public IEnumerable<EdgeProbe> All() { return _head.Values.Concat(_tail.Values); }

        /// <summary>which row source an edge probe degrades to</summary>
        public static string SourceOf(EdgeProbe probe)
        {
            // Only Applied maps to "edge". Present, Building and every other probe fall back to
            // "whole".
            return probe == EdgeProbe.Applied ? "edge" : "whole";
        }
    }
}
