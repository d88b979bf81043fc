namespace ZalreRio.WebSocket
{
    /// <summary>
    /// WebSocket message envelope for real-time communication.
    /// Tüm WS mesajları bu format içinde akar.
    /// </summary>
    public class WebSocketMessage
    {
        public string Event { get; set; }
        public object Data { get; set; }
        public string Timestamp { get; set; }

        /// <summary>
        /// Event and Data stay null here until they are assigned.
        /// </summary>
        public WebSocketMessage()
        {
            // Stamped once at construction, not at send time, so a message built early and sent
            // later carries its creation time. The round-trip "o" format keeps the UTC offset and
            // fractional seconds, which lets the text parse back exactly and sort in time order.
            Timestamp = System.DateTime.UtcNow.ToString("o");
        }

        /// <summary>
        /// Chains to the parameterless constructor so messages built with an event and data always
        /// get a Timestamp as well.
        /// </summary>
        public WebSocketMessage(string eventType, object data) : this()
        {
            Event = eventType;
            Data = data;
        }
    }

    /// <summary>
    /// Client->Server subscription mesajı.
    /// </summary>
    public class SubscriptionMessage
    {
        public string[] Subscribe { get; set; }
        public string[] Unsubscribe { get; set; }
        public string Bind { get; set; }
    }

    /// <summary>
    /// playStateChanged event data.
    /// </summary>
    public class PlayStateChangedData
    {
        public string State { get; set; }
    }

    /// <summary>
    /// volumeChanged event data.
    /// </summary>
    public class VolumeChangedData
    {
        public float Volume { get; set; }
        public bool Muted { get; set; }
    }

    /// <summary>
    /// positionChanged event data.
    /// </summary>
    public class PositionChangedData
    {
        public int Position { get; set; }
        public int Duration { get; set; }
    }

    /// <summary>
    /// queueChanged event data.
    /// </summary>
    public class QueueChangedData
    {
        public string Action { get; set; }
        public int Index { get; set; }
        public int TotalTracks { get; set; }
    }

    /// <summary>
    /// shuffleChanged event data.
    /// </summary>
    public class ShuffleChangedData
    {
        public bool Enabled { get; set; }
    }

    /// <summary>
    /// repeatChanged event data.
    /// </summary>
    public class RepeatChangedData
    {
        public string Mode { get; set; }
    }

    /// <summary>
    /// metadataChanged event data.
    /// </summary>
    public class MetadataChangedData
    {
        public string FileUrl { get; set; }
        public int Rating { get; set; }
        public string Love { get; set; }
    }

    /// <summary>
    /// Reaction event data.
    /// </summary>
    public class ReactionData
    {
        public string Emoji { get; set; }
        public string Type { get; set; }
        public string Nickname { get; set; }
        public string TrackTitle { get; set; }
        public string TrackArtist { get; set; }
    }

    /// <summary>
    /// Taste profile update event data.
    /// </summary>
    public class TasteChangedData
    {
        public object Profile { get; set; }
    }
}
