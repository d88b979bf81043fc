using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using PRIVIVIK;

namespace ZalreRio.Shell.Sac
{
    /// <summary>
    /// This Shell's half of an SAC pairing: which secret it signs with, and where the record of
    /// the pairing lives on disk.
    /// </summary>
    /// <remarks>
    /// Pairing is decided by whether a secret exists, under the same rule as
    /// <c>Node.Mode.set</c> on the Hub side: no secret means unpaired means every request
    /// travels bare, which today's endpoints still accept. Nothing in this Shell turns the rule
    /// around, so a Shell that has not been paired behaves exactly as it did before SAC.
    ///
    /// The record keeps the HubId next to the secret so a pairing is only used against the Hub
    /// that produced it. Otherwise, partner a Shell with one Hub and then point that same Shell
    /// at a different Hub, would sign the newer Hub's requests with the older Hub's secret,
    /// which is wrong for no obvious reason.
    /// </remarks>
    public static class ShellSacSecret
    {
        private static readonly Logger _log = ShellLog.GetLogger("SAC");
        /// <summary>
        /// Separate latches keep each kind of warning quieted on its own key, so a repeated
        /// mismatch does not silence a damaged key file.
        /// </summary>
        internal static readonly PRIVIVIK.SacWarnLatch DamagedWarned = new PRIVIVIK.SacWarnLatch();
        internal static readonly PRIVIVIK.SacWarnLatch MismatchWarned = new PRIVIVIK.SacWarnLatch();
        internal static readonly PRIVIVIK.SacWarnLatch RecordWarned = new PRIVIVIK.SacWarnLatch();

        /// <summary>
        /// One bounded line for a machine with no per-user root to write a secret to.
        /// </summary>
        private static int _noRootWarned;

        /// <summary>
        /// <see cref="SacPaths.TryDefaultRoot"/>, with the refusal of a machine that has no
        /// LOCALAPPDATA turned into a warning. There is no execution-directory fallback here:
        /// it is world-readable next to the bundled hub, so keeping a per-user key there would
        /// publish it to every local process.
        /// </summary>
        private static bool TryWriteRoot(string? root, out string resolved)
        {
            if (root != null)
            {
                resolved = root;
                return true;
            }

            if (SacPaths.TryDefaultRoot(out resolved))
            {
                return true;
            }

            // Interlocked.Exchange lets exactly one caller across threads log this, once per
            // process.
            if (Interlocked.Exchange(ref _noRootWarned, 1) == 0)
            {
                _log.Warn("No LOCALAPPDATA on this machine, so there is nowhere per-user to keep a SAC secret. Pairing is refused and this Shell stays unpaired.");
            }

            return false;
        }

        /// <summary>
        /// The secret this Shell should sign with right now, or the answer that it has none.
        /// </summary>
        /// <remarks>
        /// Checked on every signed request rather than cached, on purpose: pairing happens in a
        /// hub's response to a request this Shell sends, so a Shell that has just been paired
        /// has to be able to act on that pairing without a restart. The files involved are a few
        /// lines long, and requests are already crossing the process boundary twice over.
        ///
        /// The optional root exists so the tests can stand in their own temp directory for
        /// LOCALAPPDATA. It is not an alternative source of truth, and nothing in the Shell
        /// itself passes a root.
        /// </remarks>
        public static bool TryCurrent(ShellConfig config, out byte[]? secret, string? root = null)
        {
            secret = null;

            // The live configuration is not optional. A caller with no config is unpaired.
            if (config == null)
            {
                if (MismatchWarned.ShouldReport("(no live configuration)"))
                {
                    _log.Warn("SAC was asked for the current secret with no configuration; treating this Shell as unpaired. This is a wiring error, not a pairing state.");
                }
                return false;
            }

            // Reading goes straight to the default root with no warning, and only writes go
            // through TryWriteRoot.
            var resolved = root ?? SacPaths.DefaultRoot;
            var record = ReadPeer(resolved);
            if (record == null)
            {
                return false;
            }

            // The trimmed HubId names the key file, so a record whose HubId is blank or whitespace
            // counts as unpaired.
            var hubId = record.HubId?.Trim();
            if (string.IsNullOrEmpty(hubId))
            {
                return false;
            }

            // A record with no Host becomes empty, which SameHub never accepts.
            var recordedHost = (record.Host ?? string.Empty).Trim();
            var configuredHost = SacIdentity.For(config).Host;
            if (!SameHub(recordedHost, configuredHost))
            {
                // Quieted to changes of which mismatch it is, so a steady reconnect loop against a
                // stale pairing is one line instead of one per attempt.
                if (MismatchWarned.ShouldReport(recordedHost + " -> " + configuredHost))
                {
                    _log.Warn("SAC is paired with {Paired} but this Shell is configured for {Configured}; treating it as unpaired. Pair again with the hub you are pointing at.",
                        string.IsNullOrEmpty(recordedHost) ? "(no host recorded)" : recordedHost,
                        configuredHost);
                }
                return false;
            }

            var path = SacPaths.ShellKey(resolved, hubId);
            // Found is false for both a missing and a damaged key, but only the damaged case
            // warns, once per path.
            var found = SacStore.TryRead(path, out secret, out var state);
            if (state == SacReadState.Damaged && DamagedWarned.ShouldReport(path))
            {
                _log.Warn("SAC key file is not a usable secret; treating this Shell as unpaired: {Path}", path);
            }
            return found;
        }

        /// <summary>
        /// Whether a host recorded with a pairing is the same Hub as the configuration in front of
        /// us today.
        /// </summary>
        /// <remarks>
        /// This is deliberately the Shell's own notion of locality, not <see cref="SacIdentity.IsLocalHost"/>.
        /// The Hub treats this Shell as local when it came from <c>127.0.0.1</c>, reads a
        /// <c>Host</c> header naming the Hub, or was named as a local node by a Mesh peer. On
        /// the far side, every one of those paths lands on the same wildcard-bound listener, so
        /// a secret paired over loopback still opens it from 127.0.0.1 or 0.0.0.0. Demanding
        /// exact endpoint equality here would mean that a secret paired at 127.0.0.1 is
        /// silently dropped whenever the same Hub is reached as 0.0.0.0, and the Shell would
        /// go on sending bare requests that the Hub had just decided it could no longer accept.
        /// Anything off the machine still has to be the same endpoint, with only case-folding
        /// forgiven.
        /// </remarks>
        internal static bool SameHub(string recorded, string configured)
        {
            // If either side is empty it never matches, even when both are empty.
            var a = (recorded ?? string.Empty).Trim();
            var b = (configured ?? string.Empty).Trim();
            if (a.Length == 0 || b.Length == 0)
            {
                return false;
            }

            if (string.Equals(a, b, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return IsLoopback(a) && IsLoopback(b);
        }

        private static bool IsLoopback(string host)
        {
            if (string.IsNullOrEmpty(host))
            {
                return false;
            }

            var candidate = host.Trim();
            // Brackets are stripped so that "[::1]" parses as "::1".
            if (candidate.Length > 1 && candidate[0] == '[' && candidate[candidate.Length - 1] == ']')
            {
                candidate = candidate.Substring(1, candidate.Length - 2);
            }

            // A scope suffix (fe80::1%12) is not part of the address semantics the Hub applies.
            var percent = candidate.IndexOf('%');
            // Checking percent > 0 means only a suffix after an address is cut, so "fe80::1%12"
            // becomes "fe80::1".
            if (percent > 0)
            {
                candidate = candidate.Substring(0, percent);
            }

            if (string.Equals(candidate, "localhost", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return IPAddress.TryParse(candidate, out var address) && (IPAddress.IsLoopback(address) || address.Equals(IPAddress.Any));
        }

        /// <summary>
        /// Stores the secret the Hub returned from a pairing handshake and records which Hub it
        /// belongs to.
        /// </summary>
        /// <remarks>
        /// The record is written before anything is deleted, deliberately. If it were written
        /// after, either a failure in between or the Hub answering a pairing request differently
        /// than it was asked could leave this Shell holding a key file for one Hub's HubId while
        /// the record still named another, and a Shell whose record names a Hub whose key it
        /// cannot read is unpaired with no visible reason why.
        /// </remarks>
        public static bool Store(string hubId, string host, int port, byte[] secret, string mode, string? root = null)
        {
            // This is checked before anything touches the disk, so a refused pairing leaves no
            // files behind.
            if (string.IsNullOrWhiteSpace(hubId))
            {
                _log.Warn("SAC pairing refused: the hub did not name itself, so there is no HubId to key the secret by.");
                return false;
            }

            if (!TryWriteRoot(root, out var resolved))
            {
                return false;
            }

            var hub = hubId.Trim();
            var endpoint = SacIdentity.NormalizeHost(host);
            // The previous HubId is captured before the new record overwrites it, so its key can
            // be removed once nothing names it.
            var previousHubId = ReadPeer(resolved)?.HubId?.Trim();

            // Re-pairing with the same HubId writes to the same path, replacing the old key in
            // place.
            SacStore.Write(SacPaths.ShellKey(resolved, hub), secret);

            // A blank mode is stored as null rather than as whitespace.
            var record = new SacPeerRecord
            {
                HubId = hub,
                Host = endpoint,
                Port = port,
                Mode = string.IsNullOrWhiteSpace(mode) ? null : mode.Trim(),
                PairedUtc = DateTime.UtcNow.ToString("o")
            };
            if (!WritePeer(resolved, record))
            {
                // The key was written but nothing names it, so the file is unreachable until
                // something overwrites it. Removing it costs nothing here, because pairing is
                // being refused precisely because the record it would be reachable through
                // could not be written.
                SacStore.Delete(SacPaths.ShellKey(resolved, hub));
                _log.Warn("SAC pairing not recorded, so the key was removed again; this Shell stays unpaired.");
                return false;
            }

            // Only once the record names the new Hub is the old one actually unreferenced.
            if (!string.IsNullOrEmpty(previousHubId) && !string.Equals(previousHubId, hub, StringComparison.Ordinal))
            {
                SacStore.Delete(SacPaths.ShellKey(resolved, previousHubId));
                _log.Info("SAC re-paired; the previous hub's key was removed: {HubId}", previousHubId);
            }

            _log.Info("SAC secret stored; Shell is paired with hub {HubId} at {Host}:{Port}", hub, endpoint, port);
            return true;
        }

        /// <summary>
        /// Drops this shell's pairing, leaving it exactly as a fresh Shell install would be.
        /// </summary>
        /// <remarks>
        /// Every key file in <paramref name="root"/> goes, even one the peer record no longer
        /// names, which is what a failed <see cref="Store"/> leaves behind when the record write
        /// itself is what failed. Sweeping by shape is what makes "forget" mean "no secret
        /// remains on this machine" rather than "no record remains on this machine".
        /// </remarks>
        public static void Forget(string? root = null)
        {
            // Forget uses the default root directly, and when there is none, it has nothing to
            // sweep.
            var resolved = root ?? SacPaths.DefaultRoot;
            var peerPath = SacPaths.ShellPeer(resolved);

            // Each deletion swallows its own failure, so a locked record does not stop the keys
            // from being swept.
            try
            {
                if (System.IO.File.Exists(peerPath))
                {
                    System.IO.File.Delete(peerPath);
                }
            }
            catch
            {
            }

            try
            {
                // This is the leftover from a WritePeer interrupted between write and rename.
                if (System.IO.File.Exists(peerPath + ".tmp"))
                {
                    System.IO.File.Delete(peerPath + ".tmp");
                }
            }
            catch
            {
            }

            // The record is removed before the keys, so a concurrent TryCurrent sees the Shell
            // unpaired rather than a record naming a missing key.
            foreach (var keyPath in ShellKeyFiles(resolved))
            {
                SacStore.Delete(keyPath);
            }

            _log.Info("SAC forgotten; this Shell holds no secret: {Root}", resolved);
        }

        /// <summary>
        /// Every file in <paramref name="root"/> shaped like a Shell key, a live one or a write
        /// that never made it to its name.
        /// </summary>
        /// <remarks>
        /// The shell- prefix is what keeps this away from the hub's own files, which share the
        /// directory: <c>secret.sac</c> and <c>peers/node-*.sac</c>.
        /// </remarks>
        private static IEnumerable<string> ShellKeyFiles(string root)
        {
            string[] files;
            try
            {
                if (!System.IO.Directory.Exists(root))
                {
                    return Array.Empty<string>();
                }
                // GetFiles lists the top level only, so the hub's peers subdirectory is never
                // visited.
                files = System.IO.Directory.GetFiles(root);
            }
            catch (Exception ex)
            {
                _log.Warn("SAC key sweep could not list {Root} ({Message}); any orphaned key is left in place.", root, ex.Message);
                return Array.Empty<string>();
            }

            var hits = new List<string>();
            foreach (var path in files)
            {
                // The prefix is what keeps this loop away from the hub's own files, which share the directory.
                var name = System.IO.Path.GetFileName(path);
                if (!name.StartsWith("shell-", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // A live key and a write that never renamed itself into place are forgotten alike.
                if (name.EndsWith(".key", StringComparison.OrdinalIgnoreCase)
                    || name.EndsWith(".key.tmp", StringComparison.OrdinalIgnoreCase))
                {
                    hits.Add(path);
                }
            }

            return hits;
        }

        /// <summary>The record of whom this Shell is paired with, or <c>null</c> when it has not been paired.</summary>
        /// <remarks>
        /// A record that is there but cannot be read is treated the same as one that is not there,
        /// because a Shell with a pairing it cannot parse has no secret it is entitled to sign
        /// with either.
        /// </remarks>
        public static SacPeerRecord? ReadPeer(string? root = null)
        {
            var resolved = root ?? SacPaths.DefaultRoot;
            var path = SacPaths.ShellPeer(resolved);
            // A missing record is the normal unpaired state and is not warned about; only
            // unreadable ones are.
            if (!System.IO.File.Exists(path))
            {
                return null;
            }

            try
            {
                // A file containing the JSON literal null deserializes to null and reads as
                // unpaired.
                return JsonSerializer.Deserialize<SacPeerRecord>(System.IO.File.ReadAllText(path));
            }
            catch (Exception ex)
            {
                if (RecordWarned.ShouldReport(path))
                {
                    _log.Warn("SAC peer record unreadable ({Message}); treating this Shell as unpaired: {Path}", ex.Message, path);
                }
                return null;
            }
        }

        /// <summary>Writes the record atomically in the same temp-then-move shape as every key in this system.</summary>
        /// <remarks>
        /// Returns <c>false</c> when the record was not written, so a caller that has just put a
        /// key on disk can take it back off. Left unguarded, the failure is invisible: the key
        /// file keeps its name, <see cref="ReadPeer"/> still resolves nothing, and the Shell sits
        /// unpaired with a perfectly good secret it can no longer reach, while the log reports a
        /// successful pairing.
        /// </remarks>
        private static bool WritePeer(string root, SacPeerRecord record)
        {
            var path = SacPaths.ShellPeer(root);
            try
            {
                var dir = System.IO.Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir) && !System.IO.Directory.Exists(dir))
                {
                    System.IO.Directory.CreateDirectory(dir);
                }

                var tmp = path + ".tmp";
                // The whole record lands in the temp file first, so a reader sees either the old
                // record or the new one, never a partial one.
                System.IO.File.WriteAllText(tmp, JsonSerializer.Serialize(record));
                // File.Move throws when the destination exists and File.Replace needs it to exist,
                // hence the split.
                if (System.IO.File.Exists(path))
                {
                    System.IO.File.Replace(tmp, path, null);
                }
                else
                {
                    System.IO.File.Move(tmp, path);
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any failure, including creating the directory, leaves no new record and reports
                // false.
                _log.Warn("SAC peer record not written ({Message}): {Path}", ex.Message, path);
                return false;
            }
        }
    }
}
