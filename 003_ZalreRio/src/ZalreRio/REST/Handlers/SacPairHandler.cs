using System;
using System.Collections.Generic;
using System.Net;
using PRIVIVIK;
using ZalreRio.Core;

namespace ZalreRio.REST.Handlers
{
    /// <summary>
    /// The HTTP arrival of SAC pairing: a peer offers the pairing code and, if it is right and
    /// the window is open, is given the secret.
    /// </summary>
    public class SacPairHandler
    {
        private static readonly Logger _logger = HubLogger.GetLogger("SAC");

        private readonly SacPairing _pairing;
        private readonly HubSettings _settings;

        public SacPairHandler(SacPairing pairing, HubSettings settings)
        {
            _pairing = pairing;
            _settings = settings;
        }

        /// <summary>Open the window; returns the code to show the operator. Dialog side.</summary>
        public string Arm(DateTimeOffset now)
        {
            return _pairing.Arm(now);
        }

        /// <summary>Dialog convenience: clock read at the call site.</summary>
        public string Arm() { return _pairing.Arm(DateTimeOffset.UtcNow); }

        public void Cancel() { _pairing.Cancel(); }

        public PairState State() { return _pairing.State(DateTimeOffset.UtcNow); }

        /// <summary>
        /// The body is {"token": "..."}. On success the peer is recorded and the secret is
        /// returned together with this hub's id.
        /// </summary>
        public void HandlePair(HttpListenerRequest request, HttpListenerResponse response)
        {
            string peer = PeerOf(request);
            string code = ReadToken(request);
            // With no settings the hub id is null, and that null is both stored in the peer record
            // and returned to the peer.
            string hubId = _settings != null ? _settings.HubId : null;

            byte[] secret;
            // The outcome alone picks the response. The secret is only read in the Ok branch.
            PairOutcome outcome = _pairing.Redeem(code, DateTimeOffset.UtcNow, out secret, peer);
            // Logged before the switch, so every attempt leaves one Warn line whatever its
            // outcome. The code and the secret are passed in, but neither is ever part of the
            // text.
            _logger.Warn("{Line}", LogLine(peer, outcome, code, secret));

            switch (outcome)
            {
                case PairOutcome.Ok:
                    // This resync and the peer record both happen before the response, so the peer
                    // gets the secret only after both calls have returned. The port falls back to
                    // 0 when there are no settings.
                    AutoPairRules.ResyncAutoPairedShell(null, hubId, _settings != null ? _settings.RestPort : 0, null);
                    SacSecret.WritePeer(hubId,
                        new SacPeerRecord { HubId = hubId, Host = peer, Port = 0, Mode = "token", PairedUtc = DateTime.UtcNow.ToString("o") },
                        null);
                    ResponseHelper.SendSuccess(response, new
                    {
                        secret = SacStore.ToBase64Url(secret),
                        hubId = hubId
                    });
                    break;
                case PairOutcome.Refused:
                    ResponseHelper.SendError(response, 403, "SAC_PAIRING_REFUSED",
                        "That is not the pairing code, or too many have been tried.");
                    break;
                case PairOutcome.Unavailable:
                    ResponseHelper.SendError(response, 500, "SAC_PAIRING_UNAVAILABLE",
                        "This hub has nowhere per-user to keep a secret, so it cannot pair.");
                    break;
                // Any outcome other than the three named ones is reported as a closed window with
                // 403.
                default:
                    ResponseHelper.SendError(response, 403, "SAC_PAIRING_CLOSED",
                        "No pairing window is open. Arm one in the ZalreRio settings dialog on the hub's machine.");
                    break;
            }
        }

        /// <summary>
        /// The line written for an attempt, whatever it had. It names where the arrival came
        /// from, and it never contains the code that was offered.
        /// </summary>
        public static string LogLine(string peer, PairOutcome outcome, string code, byte[] secret)
        {
            string who = string.IsNullOrEmpty(peer) ? "(unknown address)" : peer;
            switch (outcome)
            {
                case PairOutcome.Ok:
                    return "SAC pairing redeemed by " + who + "; this hub is now paired with it, and the secret is going back now.";
                case PairOutcome.Refused:
                    return "SAC pairing attempt from " + who + " refused: wrong code, or the attempt budget is spent.";
                case PairOutcome.Unavailable:
                    return "SAC pairing attempt from " + who + " could not be completed: no per-user directory to keep a secret in. The window is still open.";
                default:
                    return "SAC pairing attempt from " + who + " refused: no pairing window is open.";
            }
        }

        /// <summary>The peer's address for the log line. Never throws; null when unknown.</summary>
        private static string PeerOf(HttpListenerRequest request)
        {
            // Any failure reading the remote endpoint gives null, which LogLine shows as an
            // unknown address.
            try
            {
                IPEndPoint endpoint = request != null ? request.RemoteEndPoint : null;
                return endpoint != null && endpoint.Address != null ? endpoint.Address.ToString() : null;
            }
            catch { return null; }
        }

        private static string ReadToken(HttpListenerRequest request)
        {
            // A missing, malformed or unreadable body gives a null code rather than an exception,
            // and Redeem still decides the outcome.
            try
            {
                Dictionary<string, object> body =
                    ResponseHelper.ReadJson<Dictionary<string, object>>(request);
                object value;
                if (body == null || !body.TryGetValue("token", out value)) return null;
                return ResponseHelper.ToStr(value);
            }
            catch { return null; }
        }
    }
}
