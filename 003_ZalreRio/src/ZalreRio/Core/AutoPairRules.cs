using PRIVIVIK;

namespace ZalreRio.Core
{
    /// <summary>The Shell on this computer, paired automatically ("auto" peer record): it reads this hub's key file itself.</summary>
    public static class AutoPairRules
    {
        /// <summary>
        /// Brings an auto-paired peer record (<paramref name="peer"/>, or the one on file) up to the hub's current REST
        /// port, so the local Shell finds the hub where it listens. True when the record was rewritten.
        /// </summary>
        public static bool ResyncAutoPairedShell(string root, string hubId, int restPort, SacPeerRecord peer)
        {
            if (string.IsNullOrEmpty(hubId)) return false;
            peer = peer ?? SacSecret.ReadPeer(hubId, root);
            if (peer == null || !string.Equals((peer.Mode ?? "").Trim(), SacPairingViewModel.ModeAuto, System.StringComparison.OrdinalIgnoreCase)
                || restPort <= 0 || peer.Port == restPort)
                return false;
            peer.Port = restPort;
            SacSecret.WritePeer(hubId, peer, root);
            return true;
        }
    }
}
