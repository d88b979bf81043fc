/*
 * Delivers a charm event along a route picked from the charm's ResolvedKind and reports the
 * outcome. Page charms get a frame post, proc charms a socket send with fallback to their
 * endpoint, endpoint charms a URL post; other kinds fail. URL posts need an absolute http or https
 * endpoint whose host passes NetworkPolicy.IsPrivateOrLoopbackHost, and send the event as compact
 * JSON within CallbackTimeoutMs. Every outcome is logged.
 */
using System;
using System.Text.Json;

namespace ZalreRio.Core
{
    public sealed class CharmEvent
    {
        public string CharmId { get; set; }
        public string Event { get; set; }
        public string Placement { get; set; }
        public int EntryIndex { get; set; }
        public string EntryLabel { get; set; }
        /// <summary>
        /// Stamped at construction in round-trip UTC format.
        /// </summary>
        public string AtUtc { get; set; } = DateTime.UtcNow.ToString("o");
    }

    public sealed class DeliveryResult
    {
        public string Route;
        public bool Delivered;
        public string Why;
    }

    public static class CharmCallbacks
    {
        public const int CallbackTimeoutMs = 2000;
        public const string ActivatedVerb = "activated";
        public const string ActivatedEvent = "CharmActivated";

        /// <summary>
        /// All arguments must be non-null, and kinds compare case-sensitively. A page post counts
        /// as delivered without a result from the transport; a null kind falls to the unknown
        /// branch with an empty name in Why.
        /// </summary>
        public static DeliveryResult Deliver(CharmManifest charm, CharmEvent ev, ICharmTransport t)
        {
            if (charm == null) throw new ArgumentNullException("charm");
            if (ev == null) throw new ArgumentNullException("ev");
            if (t == null) throw new ArgumentNullException("t");

            string kind = charm.ResolvedKind;
            DeliveryResult r;
            if (kind == "page")
            {
                t.PostToFrame(charm.Id, ev);
                r = new DeliveryResult { Route = "frame", Delivered = true };
            }
            else if (kind == "proc")
            {
                // The socket is tried first; only a false return falls back to the declared
                // endpoint, and with none the event is dropped with a reason.
                if (t.SendToCharm(charm.Id, ActivatedEvent, ev))
                    r = new DeliveryResult { Route = "socket", Delivered = true };
                else if (!string.IsNullOrEmpty(charm.Endpoint))
                    r = ToUrl(charm, ev, t);
                else
                    r = new DeliveryResult { Route = "none", Delivered = false,
                        Why = "charm '" + charm.Id + "' is not connected and declared no endpoint" };
            }
            else if (kind == "endpoint")
            {
                r = ToUrl(charm, ev, t);
            }
            else
            {
                r = new DeliveryResult { Route = "none", Delivered = false, Why = "unknown kind '" + kind + "'" };
            }

            if (r.Delivered)
                _log.Info("Delivered {Event} to {Charm} via {Route}", ev.Event, charm.Id, r.Route);
            else
                _log.Warn("Could not deliver {Event} to {Charm}: {Why}", ev.Event, charm.Id, r.Why);
            return r;
        }

        /// <summary>
        /// Each rejection returns Delivered false with a reason and sends nothing. A false from
        /// PostToUrl is reported as a timeout.
        /// </summary>
        private static DeliveryResult ToUrl(CharmManifest charm, CharmEvent ev, ICharmTransport t)
        {
            Uri url;
            if (string.IsNullOrEmpty(charm.Endpoint) || !Uri.TryCreate(charm.Endpoint, UriKind.Absolute, out url))
                return new DeliveryResult { Route = "none", Delivered = false, Why = "no valid endpoint declared" };
            if (!string.Equals(url.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(url.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
                return new DeliveryResult { Route = "none", Delivered = false,
                    Why = "endpoint scheme '" + url.Scheme + "' is not http or https" };
            if (!PRIVIVIK.NetworkPolicy.IsPrivateOrLoopbackHost(url.Host))
                return new DeliveryResult { Route = "none", Delivered = false,
                    Why = "endpoint '" + url.Host + "' is not LAN-scoped" };

            bool ok = t.PostToUrl(url.ToString(), JsonSerializer.Serialize(ev, JsonOptions.Compact), CallbackTimeoutMs);
            return new DeliveryResult { Route = "url", Delivered = ok,
                Why = ok ? null : "endpoint did not answer within " + CallbackTimeoutMs + "ms" };
        }

        private static readonly Logger _log = HubLogger.GetLogger("CharmCallbacks");
    }
}
