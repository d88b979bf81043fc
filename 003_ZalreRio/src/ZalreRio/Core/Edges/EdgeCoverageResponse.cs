/*
 * Flattens an EdgeCoverage snapshot into a response object. Its counts and metadata are copied one
 * to one, and the caller's active flag and key mode are added. The state enum becomes its
 * lowercase name, and the notice depends on where the coverage came from and on the edges switch.
 */
using System.Text.Json.Serialization;
using ZalreRio.Core.Store;

namespace ZalreRio.Core.Edges
{
    internal sealed class EdgeCoverageResponse
    {
        public bool Present { get; set; }
        public string State { get; set; }
        public string Path { get; set; }
        public string Contract { get; set; }
        public string ProducerVersion { get; set; }
        public string Extractor { get; set; }
        public string GeneratedUtc { get; set; }
        public int FileTrackCount { get; set; }
        public int Indexed { get; set; }
        public int Total { get; set; }
        public int WithEdges { get; set; }
        public int Hydrated { get; set; }
        public int HeadOk { get; set; }
        public int TailOk { get; set; }
        public int ShortContext { get; set; }
        public int Unavailable { get; set; }
        public int Failed { get; set; }
        public int Malformed { get; set; }
        public bool Active { get; set; }
        public string KeyMode { get; set; }

        public string Source { get; set; }
        public string Reason { get; set; }
        /// <summary>
        /// JsonIgnoreCondition.Never keeps Notice in the serialized output even when it is null,
        /// whatever the serializer's ignore-null setting.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.Never)] public System.Collections.Generic.Dictionary<string, object> Notice { get; set; }

        /// <summary>
        /// c must be non-null, since its members are read with no check. edgesOn defaults to true.
        /// </summary>
        internal static EdgeCoverageResponse From(EdgeCoverage c, bool active, string keyMode, bool edgesOn = true)
        {
            // The notice is built from null when the source is "store" or edges are off, and
            // otherwise from the companion notice for the current state.
            return new EdgeCoverageResponse
            {
                Present = c.Present,
                State = c.State.ToString().ToLowerInvariant(),
                Path = c.Path,
                Contract = c.Contract,
                ProducerVersion = c.ProducerVersion,
                Extractor = c.Extractor,
                GeneratedUtc = c.GeneratedUtc,
                FileTrackCount = c.FileTrackCount,
                Indexed = c.Indexed,
                Total = c.Total,
                WithEdges = c.WithEdges,
                Hydrated = c.Hydrated,
                HeadOk = c.HeadOk,
                TailOk = c.TailOk,
                ShortContext = c.ShortContext,
                Unavailable = c.Unavailable,
                Failed = c.Failed,
                Malformed = c.Malformed,
                Active = active,
                KeyMode = keyMode,
                Source = c.Source,
                Reason = c.Reason,
                Notice = StoreStatusView.Notice(c.Source == "store" || !edgesOn
                    ? null : StoreNotices.ForCompanion(c.State, null)),
            };
        }
    }
}
