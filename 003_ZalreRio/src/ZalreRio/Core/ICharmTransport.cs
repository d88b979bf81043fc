namespace ZalreRio.Core
{
    /// <summary>The ways a charm event reaches a charm (see <see cref="CharmCallbacks.Deliver"/>).</summary>
    public interface ICharmTransport
    {
        /// <summary>Posts the JSON body to the charm's endpoint; false when it did not answer within the timeout.</summary>
        bool PostToUrl(string url, string json, int timeoutMs);

        /// <summary>Posts the event to the page charm's frame.</summary>
        void PostToFrame(string charmId, CharmEvent ev);

        /// <summary>Sends the event over the charm's own connection; false when it is not connected.</summary>
        bool SendToCharm(string charmId, string eventName, CharmEvent ev);
    }
}
