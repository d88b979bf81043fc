/*
 * Holds plain fields describing an edge analysis file and its index: header strings, per-status
 * track counts, the lookup state and a reason. It has no behaviour, so whoever builds it fills the
 * fields directly.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;

namespace ZalreRio.Core.Edges {
    /// <summary>Coverage summary of the edge analysis file and its index.</summary>
    public sealed class EdgeCoverage {
        public bool Present;
        public string Contract, ProducerVersion, Extractor, GeneratedUtc;
        public string Path;
        public int FileTrackCount;
        public int Indexed, Hydrated;
        public int HeadOk, TailOk, ShortContext, Unavailable, Failed, Malformed;
        public int Total, WithEdges;
        public EdgeLookup State;
        public string Source;
        public string Reason;
    }
}
