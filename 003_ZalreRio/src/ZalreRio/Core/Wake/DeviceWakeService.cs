using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ZalreRio.Core.Wake;

namespace ZalreRio.Core.Wake
{
    // ================================================================================
    //  THE SERVICE
    //
    //  Learns speakers and wakes them.  Thread-safe: callers come in from their own
    //  threads, and the debounce table is locked.
    //
    //  I/O is all behind function fields, so the app wires in the real ARP table,
    //  UDP socket and TCP connect (WakeServiceFactory).
    // ================================================================================

    /// <summary>Wake a receiver: its Devialet partners, or a Cast port probe standing in.</summary>
    public sealed class DeviceWakeService
    {
        public const int CastPort = 8009;
        public static readonly TimeSpan ProbeTimeout = TimeSpan.FromMilliseconds(500);
        // A skip and the TTS after it ask for the same wake; one wake is enough.
        public static readonly TimeSpan MinInterval = TimeSpan.FromSeconds(30);

        static readonly Logger Log = HubLogger.GetLogger("Wake");

        readonly DeviceWakeStore _store;
        readonly IReadOnlyList<IWakeFamily> _families;
        readonly Func<string, string> _macFor;
        readonly Func<string, Task> _send;
        readonly Func<string, int, TimeSpan, Task<bool>> _tcpProbe;
        readonly Func<DateTime> _now;
        /// <summary>
        /// Keyed by group key, or by MAC when there is no group. It holds the time of the last
        /// reserved wake.
        /// </summary>
        readonly Dictionary<string, DateTime> _lastWake = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        public DeviceWakeService(DeviceWakeStore store, IReadOnlyList<IWakeFamily> families,
            Func<string, string> macFor, Func<string, Task> send,
            Func<string, int, TimeSpan, Task<bool>> tcpProbe, Func<DateTime> now)
        {
            // Null families leave only the Cast port probe.
            _store = store; _families = families ?? new IWakeFamily[0];
            _macFor = macFor; _send = send; _tcpProbe = tcpProbe; _now = now;
        }

        /// <summary>
        /// A receiver/router switched, so its IP answered; remember the name->MAC pairing
        /// and, when the speaker belongs to a family, its partners too.
        /// </summary>
        public async Task<bool> LearnAsync(string receiverId, string name, string ip)
        {
            // Without a MAC nothing is remembered, and the learn reports false.
            var mac = _macFor(ip);
            if (mac == null) { Log.Info("Wake learn: no MAC for {Name} at {Ip} (not on this subnet?)", name, ip); return false; }

            IWakeFamily family = null; WakeIdentity me = null;
            // The first family that recognizes the speaker wins. A family that throws counts as
            // not recognizing it.
            foreach (var f in _families)
            {
                try { me = await f.RecognizeAsync(ip).ConfigureAwait(false); }
                catch (Exception ex) { Log.Debug("Wake learn: family {Family} failed on {Ip}: {Message}", f.Name, ip, ex.Message); }
                if (me != null) { family = f; break; }
            }

            _store.Remember(new DeviceWakeRecord { Mac = mac, Ip = ip, Name = name, ReceiverId = receiverId,
                Family = family?.Name, DeviceId = me?.DeviceId, GroupId = me?.GroupId });
            Log.Info("Wake learn: {Name} {Ip} {Mac} family {Family}", name, ip, mac, family?.Name ?? "none");

            if (family == null || me?.GroupId == null) return true; // Cast path needs nothing

            IReadOnlyList<WakePartner> partners;
            // A null list counts as no partners. A discovery failure still returns true, since the
            // receiver itself is already stored.
            try { partners = await family.FindPartnersAsync(ip, me).ConfigureAwait(false) ?? new WakePartner[0]; }
            catch (Exception ex)
            {
                Log.Info("Wake learn: partner discovery failed for {Family} on {Ip}: {Message}", family.Name, ip, ex.Message);
                partners = new WakePartner[0];
            }
            foreach (var p in partners)
            {
                // Partners carry no ReceiverId. They are stored under the receiver's group id so
                // GroupMembers finds them.
                _store.Remember(new DeviceWakeRecord { Mac = p.Mac, Ip = p.Ip, Name = p.Identity?.Name,
                    Family = family.Name, DeviceId = p.Identity?.DeviceId, GroupId = me.GroupId });
                Log.Info("Wake learn: partner {Name} {Ip} {Mac}", p.Identity?.Name, p.Ip, p.Mac);
            }
            return true;
        }

        /// <summary>Is the receiver awake right now?  The Cast port answers only while it is on.</summary>
        public async Task<WakeState> QueryStateAsync(string receiverId)
        {
            var rec = _store.ByReceiver(receiverId);
            if (rec?.Ip == null) { Log.Debug("Wake state: receiver {Id} never seen", receiverId); return WakeState.Unknown; }

            var family = _families.FirstOrDefault(f => string.Equals(f.Name, rec.Family, StringComparison.OrdinalIgnoreCase));
            if (family != null)
            {
                WakeState? state = null;
                // A null answer or a throw falls through to the TCP probe.
                try { state = await family.QueryStateAsync(rec.Ip).ConfigureAwait(false); }
                catch (Exception ex) { Log.Debug("Wake state: {Family} query failed, using the Cast port: {Message}", family.Name, ex.Message); }
                if (state != null) { Log.Debug("Wake state {Name}: {State} ({Family})", rec.Name, state, family.Name); return state.Value; }
            }

            bool awake;
            try { awake = await _tcpProbe(rec.Ip, CastPort, ProbeTimeout).ConfigureAwait(false); }
            catch { awake = false; }
            var s = awake ? WakeState.Awake : WakeState.Asleep;
            Log.Debug("Wake state {Name}: {State} (tcp {Port})", rec.Name, s, CastPort);
            return s;
        }

        /// <summary>
        /// Send the wake packets now.  Called while the speakers are coming out of
        /// standby, so by the time the music starts they are joining.  Returns the
        /// MACs woken; empty when the receiver has never been seen or was just woken.
        /// </summary>
        public async Task<IReadOnlyList<string>> WakeReceiverAsync(string receiverId, string why)
        {
            var target = _store.ByReceiver(receiverId);
            if (target == null) { Log.Info("Wake skipped ({Why}): receiver {Id} never seen awake", why, receiverId); return new string[0]; }

            // Debounced per paired group, not per speaker: two skips and a TTS over a
            // stereo pair are one wake and three duplicate packets.
            var key = GroupKey(target) ?? target.Mac;
            // Read once: the same value decides the skip, reserves the slot and later identifies
            // this reservation.
            var now = _now();
            lock (_lastWake)
            {
                // Example: woken at 12:00:00, a request at 12:00:29 is skipped, and one at
                // 12:00:30 goes ahead.
                if (_lastWake.TryGetValue(key, out var at) && now - at < MinInterval)
                {
                    Log.Info("Wake skipped ({Why}): {Name} woken {Seconds}s ago", why, target.Name, WholeSeconds(now - at));
                    return new string[0];
                }
                _lastWake[key] = now; // reserved before the first send, so concurrent callers see it
            }

            var macs = new List<string> { target.Mac };
            if (target.GroupId != null)
                macs.AddRange(_store.GroupMembers(target.GroupId).Where(r => GroupKey(r) == key).Select(r => r.Mac));
            // MACs differing only in letter case are sent once. The target stays first.
            macs = macs.Distinct(StringComparer.OrdinalIgnoreCase).ToList();

            // One bad destination (a disconnected NIC, a stale MAC) must not lose the
            // whole wake: a pair whose other half is standby-synced from this one
            // answers the same two packets.
            var sent = new List<string>();
            foreach (var mac in macs)
            {
                try { await _send(mac).ConfigureAwait(false); sent.Add(mac); }
                catch (Exception ex) { Log.Warn("Wake packet to {Mac} failed: {Message}", mac, ex.Message); }
            }
            if (sent.Count == 0)
            {
                // Releases the slot only if it still holds this call's time, so a newer
                // reservation survives. The next request can then retry at once.
                lock (_lastWake) { if (_lastWake.TryGetValue(key, out var at) && at == now) _lastWake.Remove(key); }
                Log.Warn("Wake ({Why}) for {Name}: no packet left, all {Count} sends failed", why, target.Name, macs.Count);
                return sent;
            }
            Log.Info("Wake sent ({Why}) for {Name}: {Macs}", why, target.Name, string.Join(", ", sent));
            return sent;
        }

        /// <summary>
        /// Example: 12.5 s gives 13, 12.4 s gives 12.
        /// </summary>
        internal static int WholeSeconds(TimeSpan t) => (int)Math.Round(t.TotalSeconds, MidpointRounding.AwayFromZero);

        /// <summary>
        /// Null without a group id. A null family becomes an empty string: family "Fam" and group
        /// "G1" give "fam/g1".
        /// </summary>
        static string GroupKey(DeviceWakeRecord r) =>
            r.GroupId == null ? null : (r.Family ?? "").ToLowerInvariant() + "/" + r.GroupId.ToLowerInvariant();
    }

    /// <summary>Who a family says a speaker is.</summary>
    public sealed class WakeIdentity
    {
        public string DeviceId;
        public string GroupId;
        public string Name;
    }

    /// <summary>A speaker found in the same group, with the address to wake it on.</summary>
    public sealed class WakePartner
    {
        public string Ip;
        public string Mac;
        public WakeIdentity Identity;
    }
}
