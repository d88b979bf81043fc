namespace ZalreRio.Core
{
    /// <summary>Pushes named events to the hub's WebSocket clients.</summary>
    public interface IEventBroadcaster
    {
        void BroadcastEvent(string eventName, object data);

        int ConnectedClientCount { get; }
    }
}
