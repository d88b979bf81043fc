/*
 * Builds Wake-on-LAN magic packets from MAC text and sends them over UDP to port 9, several rounds
 * apart. SendAsync parses and builds the packet first, then hands SendRoundsAsync delegates for
 * the socket send, the directed-broadcast targets and the delay. Each round sends to the limited
 * broadcast, then to every directed broadcast not yet failed. The public DirectedBroadcasts
 * collects each interface's address and mask, and the internal overload filters them and derives
 * the broadcast addresses.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace PRIVIVIK.Net
{
    /// <summary>
    /// Magic packets, three rounds 100 ms apart, each to the limited broadcast and then to
    /// the directed broadcast of each of this PC's own connected IPv4 interfaces.
    /// </summary>
    public static class WakeOnLan
    {
        public const int Port = 9;
        public const int Repeat = 3;
        /// <summary>
        /// 102 bytes: a 6-byte header plus 16 copies of the 6-byte MAC.
        /// </summary>
        private const int PacketSize = 6 + 16 * 6;

        /// <summary>
        /// Accepts the forms users actually write - separators optional, upper or
        /// lower case, any 12 hex digits.
        /// </summary>
        public static byte[] ParseMac(string text)
        {
            // Only ':' and '-' are removed, so dots or inner spaces leave the wrong length or a
            // non-hex digit and are refused; "aa-bb-cc-dd-ee-ff" becomes "aabbccddeeff".
            string hex = (text ?? "").Replace(":", "").Replace("-", "").Trim();
            if (hex.Length != 12 || !hex.All(Uri.IsHexDigit))
                throw new ArgumentException("Not a MAC address: " + text, nameof(text));
            return Enumerable.Range(0, 6)
                .Select(i => byte.Parse(hex.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture))
                .ToArray();
        }

        /// <summary>6 bytes of 0xFF, then the MAC repeated 16 times.</summary>
        public static byte[] BuildPacket(byte[] mac)
        {
            if (mac == null || mac.Length != 6) throw new ArgumentException("A MAC is 6 bytes.", nameof(mac));
            var packet = new byte[PacketSize];
            for (int i = 0; i < 6; i++) packet[i] = 0xFF;
            // Copy n lands at offset n*6, so the copies fill bytes 6 through 101 right after the
            // header.
            for (int repeat = 1; repeat <= 16; repeat++)
                Buffer.BlockCopy(mac, 0, packet, repeat * 6, 6);
            return packet;
        }

        public static Task SendAsync(string mac) =>
            SendAsync(mac, null);

        public static async Task SendAsync(string mac, Action<string> log)
        {
            // The MAC is checked before the socket opens, so bad text throws ArgumentException and
            // nothing is sent.
            byte[] packet = BuildPacket(ParseMac(mac));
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

        // The send loop, with its socket, targets and delay passed in so it is testable.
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
            const int RepeatDelayMs = 100;
            for (int round = 0; round < Repeat; round++)
            {
                await send(limited).ConfigureAwait(false);
                // Targets are read once, after the first limited-broadcast send, and reused by
                // every round; a null list counts as empty, and the log line is written once.
                if (directed == null)
                {
                    directed = targets() ?? new IPAddress[0];
                    log?.Invoke($"WakeOnLan: {mac} to {IPAddress.Broadcast}:{Port}" + (directed.Count == 0 ? "" : " and " + string.Join(", ", directed.Select(a => a + ":" + Port))));
                }
                foreach (IPAddress address in directed)
                {
                    // An address whose send threw is skipped in later rounds; a throw on the
                    // limited broadcast is not caught and ends the whole send.
                    if (failed.Contains(address)) continue;
                    try { await send(new IPEndPoint(address, Port)).ConfigureAwait(false); }
                    catch (Exception error)
                    {
                        failed.Add(address);
                        log?.Invoke($"WakeOnLan: directed broadcast {address}:{Port} failed, skipped: {error.Message}");
                    }
                }
                // Waits only between rounds, so three rounds give two 100 ms pauses.
                if (round < Repeat - 1) await delay(RepeatDelayMs).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The directed broadcast address of each of this PC's own connected interfaces.
        /// </summary>
        public static IReadOnlyList<IPAddress> DirectedBroadcasts(Action<string> log = null)
        {
            var addresses = new List<(bool Up, NetworkInterfaceType Type, IPAddress Address, IPAddress Mask)>();
            try
            {
                // The outer catch covers the interface list itself failing; the inner catch drops
                // only the one interface whose properties throw.
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    try
                    {
                        bool up = nic.OperationalStatus == OperationalStatus.Up;
                        NetworkInterfaceType type = nic.NetworkInterfaceType;
                        foreach (UnicastIPAddressInformation unicast in nic.GetIPProperties().UnicastAddresses)
                            addresses.Add((up, type, unicast.Address, unicast.IPv4Mask));
                    }
                    catch (Exception error)
                    {
                        log?.Invoke("WakeOnLan: interface " + nic.Name + " skipped: " + error.Message);
                    }
                }
            }
            catch (Exception error)
            {
                log?.Invoke("WakeOnLan: interface list unavailable: " + error.Message);
            }
            return DirectedBroadcasts(addresses);
        }

        /// <summary>
        /// Up, non-loopback, non-tunnel, non-PPP IPv4 interfaces with 2 to 24 host bits;
        /// each distinct directed broadcast once, never the limited broadcast.
        /// </summary>
        internal static IReadOnlyList<IPAddress> DirectedBroadcasts(
            IEnumerable<(bool Up, NetworkInterfaceType Type, IPAddress Address, IPAddress Mask)> addresses)
        {
            var targets = new List<IPAddress>();
            foreach (var (up, type, address, mask) in addresses ?? Enumerable.Empty<(bool Up, NetworkInterfaceType Type, IPAddress Address, IPAddress Mask)>())
                if (up && address != null && mask != null
                    && type != NetworkInterfaceType.Loopback && type != NetworkInterfaceType.Tunnel && type != NetworkInterfaceType.Ppp
                    && address.AddressFamily == AddressFamily.InterNetwork
                    && !IPAddress.IsLoopback(address) && mask.AddressFamily == AddressFamily.InterNetwork)
                {
                    byte[] mine = address.GetAddressBytes();
                    byte[] cover = mask.GetAddressBytes();
                    int hostBits = Enumerable.Sum(cover, b => 8 - CountBits(b));
                    if (hostBits < 2 || hostBits > 24) continue;
                    var directed = new byte[4];
                    for (int i = 0; i < 4; i++)
                        directed[i] = (byte)(mine[i] | ~cover[i]);
                    var broadcast = new IPAddress(directed);
                    if (!broadcast.Equals(IPAddress.Broadcast) && !targets.Contains(broadcast))
                        targets.Add(broadcast);
                }
            return targets;
        }

        private static int CountBits(byte b)
        {
            int n = 0;
            // Adds the low bit and shifts right until the byte is zero: 0xF0 gives 4.
            for (; b != 0; b >>= 1) n += b & 1;
            return n;
        }
    }
}
