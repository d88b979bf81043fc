using ZalreRio.REST;

namespace ZalreRio.Core
{
    // The REST + WebSocket server's part of the hub.
    public sealed partial class HubController
    {
        private RestServer _server;
        public RestServer Server => _server;

        partial void StartServer()
        {
            _server = new RestServer(Settings, MusicBee, UiContext);
            _server.Broadcaster.ClientCountChanged += count => ClientCountChanged?.Invoke(count);
            _server.Start();
        }

        partial void StopServer()
        {
            _server?.Stop();
            _server = null;
        }

        partial void BroadcastEvent(string eventName, object data) => _server?.Broadcaster.BroadcastEvent(eventName, data);

        partial void CountClients(ref int count) => count = _server?.Broadcaster.ConnectedClientCount ?? 0;
    }
}
