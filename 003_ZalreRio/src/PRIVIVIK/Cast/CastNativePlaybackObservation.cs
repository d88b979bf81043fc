/*
 * Immutable record of one receiver report about a queue entry: session id, item id, observation
 * text, physical index and source URL, set once through an internal constructor, so only code
 * inside the assembly can create one.
 */
namespace PRIVIVIK.Cast
{
    /// <summary>What the receiver reported about one queue entry in a session.</summary>
    public sealed class CastNativePlaybackObservation
    {
        public string SessionId { get; }
        public int ItemId { get; }
        public string Observation { get; }
        public int PhysicalIndex { get; }
        public string SourceUrl { get; }

        internal CastNativePlaybackObservation(string sessionId, int itemId, string observation, int physicalIndex, string sourceUrl)
        {
            SessionId = sessionId;
            ItemId = itemId;
            Observation = observation;
            PhysicalIndex = physicalIndex;
            SourceUrl = sourceUrl;
        }
    }
}
