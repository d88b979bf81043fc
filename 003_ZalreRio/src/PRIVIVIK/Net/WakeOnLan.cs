using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace PRIVIVIK.Net
{
    /// <summary>
    /// Sends the magic packet that makes a NIC turn its computer on.
    ///
    /// Every round goes to the limited broadcast 255.255.255.255 and to the
    /// directed broadcast of each usable IPv4 adapter: the limited address
    /// leaves through one adapter, so a multi-homed host - VPNs, virtual
    /// switches - may put it on a network the target is not on.
    /// </summary>
    public static partial class WakeOnLan
    {
        /// <summary>
        /// UDP port 9, the discard port.
        /// </summary>
        public const int Port = 9;

        /// <summary>
        /// UDP gives no delivery answer to retransmit on the strength of, and
        /// a listener asleep at the instant one packet lands misses it.
        /// </summary>
        public const int Repeat = 3;

        /// <summary>
        /// The packet: 6 x 0xFF, then the MAC 16 times, 102 bytes.
        /// Nothing else may be in it.
        /// </summary>
        public static byte[] BuildPacket(byte[] mac)
        {
            if (mac == null || mac.Length != 6) throw new ArgumentException("A MAC is 6 bytes.", nameof(mac));
            // 6 + 16 × 6 = 102 bytes.
            var packet = new byte[6 + 16 * 6];
            for (int i = 0; i < 6; i++) packet[i] = 0xFF;
            // Copies start at offset 6, after the 0xFF run, and land at 6, 12, ..., 96.
            for (int r = 1; r <= 16; r++) Buffer.BlockCopy(mac, 0, packet, r * 6, 6);
            return packet;
        }

        public static Task SendAsync(string mac)
        {
            return SendAsync(mac, null);
        }

        /// <summary>
        /// The log names the addresses the packet goes to; a single adapter
        /// or several are invisible without it.
        /// </summary>
        public static async Task SendAsync(string mac, Action<string> log)
        {
            byte[] packet = BuildPacket(ParseMac(mac));

            // Without EnableBroadcast, a send to a broadcast address is refused.
            using (var udp = new UdpClient { EnableBroadcast = true })
            {
                await SendRoundsAsync(
                    mac,
                    target => udp.SendAsync(packet, packet.Length, target),
                    () => DirectedBroadcasts(log),
                    ms => Task.Delay(ms),
                    log).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The sends and the delays between rounds are the caller's, so the
        /// delivery rules run without a socket or the wait: every round
        /// reaches the limited broadcast, and one subnet that refuses the
        /// packet does not abort the rest.
        ///
        /// The subnets are asked for once, after the first limited send.
        /// </summary>
        internal static async Task SendRoundsAsync(
            string mac,
            Func<IPEndPoint, Task> send,
            Func<IReadOnlyList<IPAddress>> targets,
            Func<int, Task> delay,
            Action<string> log)
        {
            var limited = new IPEndPoint(IPAddress.Broadcast, Port);
            IReadOnlyList<IPAddress> directed = null;
            var failed = new HashSet<IPAddress>();

            // Three rounds with 100 ms between them and no wait after the last, so about 200 ms of
            // delay in all.
            for (int round = 0; round < Repeat; round++)
            {
                // A limited send that throws ends the whole wake.
                await send(limited).ConfigureAwait(false);

                if (directed == null)
                {
                    // A null list from the caller counts as no directed targets.
                    directed = targets() ?? new IPAddress[0];
                    log?.Invoke(
                        "WakeOnLan: " + mac +
                        " to " + IPAddress.Broadcast + ":" + Port +
                        (directed.Count == 0
                            ? ""
                            : " and " + string.Join(", ", directed.Select(a => a + ":" + Port))));
                }

                // An address that refuses one round is skipped in the rounds
                // after it.
                foreach (var address in directed)
                {
                    if (failed.Contains(address)) continue;
                    try
                    {
                        await send(new IPEndPoint(address, Port)).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        // The set is keyed by address equality, so the same subnet broadcast is
                        // skipped in every later round.
                        failed.Add(address);
                        log?.Invoke(
                            "WakeOnLan: directed broadcast " + address + ":" + Port +
                            " failed, skipped: " + ex.Message);
                    }
                }

                if (round + 1 < Repeat)
                    await delay(100).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The subnet broadcast of every usable IPv4 adapter. An adapter that
        /// cannot be read is logged and skipped; a failed enumeration leaves
        /// only the limited broadcast.
        /// </summary>
        public static IReadOnlyList<IPAddress> DirectedBroadcasts(Action<string> log = null)
        {
            var candidates = new List<(bool up, NetworkInterfaceType type, IPAddress address, IPAddress mask)>();
            try
            {
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    try
                    {
                        // Adapters that are not up are still collected; the reduction below drops
                        // them.
                        bool up = nic.OperationalStatus == OperationalStatus.Up;
                        var type = nic.NetworkInterfaceType;

                        foreach (var u in nic.GetIPProperties().UnicastAddresses)
                            candidates.Add((up, type, u.Address, u.IPv4Mask));
                    }
                    catch (Exception ex)
                    {
                        // One adapter that will not describe itself does not
                        // cost the targets the others would reach.
                        log?.Invoke("WakeOnLan: interface " + nic.Name + " skipped: " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                // The enumeration failing leaves only the limited broadcast.
                log?.Invoke("WakeOnLan: interface list unavailable: " + ex.Message);
            }

            return DirectedBroadcasts(candidates);
        }

        /// <summary>
        /// The adapters reduced to broadcast targets: an operational IPv4
        /// adapter's address ORed with the inverted mask. Loopback, tunnel
        /// and PPP adapters, loopback addresses and subnets with fewer than 2
        /// or more than 24 host bits are skipped, as are the limited
        /// broadcast and duplicates.
        /// </summary>
        internal static IReadOnlyList<IPAddress> DirectedBroadcasts(
            IEnumerable<(bool up, NetworkInterfaceType type, IPAddress address, IPAddress mask)> addresses)
        {
            var targets = new List<IPAddress>();

            foreach (var (up, type, address, mask) in addresses ?? Enumerable.Empty<(bool, NetworkInterfaceType, IPAddress, IPAddress)>())
            {
                if (!up || address == null || mask == null) continue;
                // These adapter types have no broadcast segment to reach.
                if (type == NetworkInterfaceType.Loopback || type == NetworkInterfaceType.Tunnel || type == NetworkInterfaceType.Ppp) continue;
                if (address.AddressFamily != AddressFamily.InterNetwork) continue;
                if (IPAddress.IsLoopback(address)) continue;
                if (mask.AddressFamily != AddressFamily.InterNetwork) continue;

                var a = address.GetAddressBytes();
                var m = mask.GetAddressBytes();

                int hostBits = m.Sum(b => 8 - CountBits(b));
                if (hostBits < 2 || hostBits > 24) continue;

                var bytes = new byte[4];
                for (int i = 0; i < 4; i++) bytes[i] = (byte)(a[i] | ~m[i]);

                var broadcast = new IPAddress(bytes);
                // Two addresses on one subnet yield the same broadcast, which is sent once.
                if (broadcast.Equals(IPAddress.Broadcast) || targets.Contains(broadcast)) continue;

                targets.Add(broadcast);
            }

            return targets;
        }

        static int CountBits(byte b)
        {
            int n = 0;
            for (; b != 0; b >>= 1) n += b & 1;
            return n;
        }
    }
}
