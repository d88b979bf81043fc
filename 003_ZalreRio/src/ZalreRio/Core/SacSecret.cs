using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using PRIVIVIK;

namespace ZalreRio.Core
{
    /// <summary>
    /// The file this hub holds its SAC secret in.
    ///
    /// A missing or damaged key file reads as no secret; a damaged one is warned about once.
    ///
    /// <see cref="Rotate"/> mints one by writing one file; <see cref="Unpair"/> deletes it
    /// together with the peer record.
    /// </summary>
    public static class SacSecret
    {
        private static readonly Logger _logger = HubLogger.GetLogger("SAC");

        /// <summary>Per key file, so the damaged warning is once per file per process.</summary>
        private static readonly SacWarnLatch _damagedWarned = new SacWarnLatch();

        /// <summary>1 once the missing-LOCALAPPDATA notice has been logged this process.</summary>
        private static int _noRootWarned;

        /// <summary>
        /// Resolve the root to write under. An explicit root is used as given;
        /// otherwise the per-user default, which is absent when the machine has no LOCALAPPDATA.
        /// </summary>
        private static bool TryWriteRoot(string root, out string resolved)
        {
            if (root != null) { resolved = root; return true; }
            // Only the default root can be absent. An explicit root, even an empty string, is used
            // as it is.
            if (SacPaths.TryDefaultRoot(out resolved)) return true;
            // Logged once per process, not once per request and not silently.
            if (Interlocked.Exchange(ref _noRootWarned, 1) == 0)
                _logger.Warn("No LOCALAPPDATA on this machine, so there is nowhere per-user to keep a SAC secret. "
                    + "Pairing is refused and this hub stays unpaired.");
            return false;
        }

        /// <summary>
        /// The stored secret for a hub -- <c>true</c> only when the key file holds a usable secret.
        /// </summary>
        public static bool TryCurrent(string hubId, out byte[] secret, string root = null)
        {
            var path = SacPaths.HubKey(root ?? SacPaths.DefaultRoot, hubId);
            SacReadState state;
            var has = SacStore.TryRead(path, out secret, out state);
            // Only a damaged file warns, once per path. A missing file is the ordinary unpaired
            // state and stays quiet.
            if (state == SacReadState.Damaged && _damagedWarned.ShouldReport(path))
                _logger.Warn("SAC key file is not a usable secret; treating this hub as unpaired: {Path}", path);
            return has;
        }

        /// <summary>
        /// Whether this hub is currently paired.
        /// </summary>
        public static bool HasSecret(string hubId, string root = null)
        {
            byte[] secret;
            return TryCurrent(hubId, out secret, root);
        }

        /// <summary>
        /// Mint a fresh secret and write it, replacing any that existed. Returns the bytes, or
        /// <c>null</c> when there is no per-user root to write under -- the caller must treat that
        /// as a refused pairing, not retry it under a made-up path.
        /// </summary>
        public static byte[] Rotate(string hubId, string root = null)
        {
            string r;
            if (!TryWriteRoot(root, out r)) return null;
            var path = SacPaths.HubKey(r, hubId);
            var secret = SacStore.Mint();
            SacStore.Write(path, secret);
            _logger.Info("SAC secret rotated; hub is paired: {Path}", path);
            return secret;
        }

        /// <summary>Remove this hub's file. A no-op when it was never paired.</summary>
        public static void Unpair(string hubId, string root = null)
        {
            var r = root ?? SacPaths.DefaultRoot;
            // The key goes first; removing the peer record after it is best effort, and a failure
            // there is swallowed.
            SacStore.Delete(SacPaths.HubKey(r, hubId));
            // The peer record goes with it -- a hub must never keep saying it was
            // paired once it is not.
            var peer = SacPaths.HubPeer(r, hubId);
            try { if (File.Exists(peer)) File.Delete(peer); } catch { /* best effort */ }
            _logger.Info("SAC unpaired; hub holds no secret: {Root}", r);
        }

        /// <summary>
        /// Write this hub's peer record beside the key, replacing any earlier one.
        /// </summary>
        public static void WritePeer(string hubId, SacPeerRecord record, string root = null)
        {
            if (record == null) return;
            string r;
            if (!TryWriteRoot(root, out r)) return;
            WritePeerAt(SacPaths.HubPeer(r, hubId), record);
        }

        private static void WritePeerAt(string path, SacPeerRecord record)
        {
            // An existing PairedUtc is kept, and only a missing one is stamped (round-trip "o"
            // format). The caller's record object is changed.
            if (string.IsNullOrEmpty(record.PairedUtc))
                record.PairedUtc = System.DateTime.UtcNow.ToString("o");
            try
            {
                var dir = System.IO.Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir) && !System.IO.Directory.Exists(dir))
                    System.IO.Directory.CreateDirectory(dir);
                var json = System.Text.Json.JsonSerializer.Serialize(record);
                // Written to a side file and then swapped in, so a reader sees either the old or
                // the new record whole. File.Replace needs an existing destination and File.Move
                // needs it absent, hence the branch.
                var tmp = path + ".tmp";
                System.IO.File.WriteAllText(tmp, json);
                if (System.IO.File.Exists(path))
                    System.IO.File.Replace(tmp, path, null);
                else
                    System.IO.File.Move(tmp, path);
            }
            catch (Exception ex)
            {
                // Bookkeeping, not security: a lost peer record is healed by the next pairing.
                // It must never fail a pairing that already redeemed.
                _logger.Warn("SAC peer record not written ({Message}); the pairing itself is unaffected: {Path}",
                    ex.Message, path);
            }
        }

        /// <summary>This hub's peer record, or <c>null</c> when there is none.</summary>
        public static SacPeerRecord ReadPeer(string hubId, string root = null)
        {
            var path = SacPaths.HubPeer(root ?? SacPaths.DefaultRoot, hubId);
            // A missing file is the normal unpaired answer and logs nothing; an unreadable one
            // warns on every call.
            if (!File.Exists(path)) return null;
            try { return JsonSerializer.Deserialize<SacPeerRecord>(File.ReadAllText(path)); }
            catch (Exception ex)
            {
                _logger.Warn("SAC peer record unreadable ({Message}); reporting no record: {Path}", ex.Message, path);
                return null;
            }
        }
    }
}
