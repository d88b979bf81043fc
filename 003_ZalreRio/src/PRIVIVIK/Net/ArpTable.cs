using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace PRIVIVIK.Net
{
    // Looks up which hardware address owns an IPv4 address on the local
    // network. `null` from TryGetMac means the question could not be asked.
    public static class ArpTable
    {
        /// <summary>
        /// Both codes are compared against GetIpNetTable's return value directly, since the imports
        /// set SetLastError = false.
        /// </summary>
        const int ErrorInsufficientBuffer = 122;     // ERROR_INSUFFICIENT_BUFFER
        const int ErrorNoData = 232;                 // ERROR_NO_DATA - an empty table

        // Upper bound on the table size accepted from the size query, so a bad
        // answer cannot demand an absurd allocation.
        const int MaxTableBytes = 4 * 1024 * 1024;

        // MIB_IPNETROW: dwIndex(4) dwPhysAddrLen(4) bPhysAddr[8] dwAddr(4) dwType(4).
        const int RowSize = 24;

        // SendARP resolves the neighbour on the interface if it is not cached,
        // rather than only reading the cache.
        [DllImport("iphlpapi.dll", SetLastError = false, ExactSpelling = true)]
        static extern int SendARP(uint destIp, uint srcIp, byte[] macAddr, ref uint physAddrLen);

        // GetIpNetTable: the IPv4 neighbour cache, unsorted.
        [DllImport("iphlpapi.dll", SetLastError = false, ExactSpelling = true)]
        static extern int GetIpNetTable(IntPtr table, ref int size, bool order);

        // The MAC behind one IPv4 address, resolved with SendARP.
        //
        // `null` = could not be asked (non-IPv4, unparseable, SendARP failed, or
        // no usable MAC came back).
        public static string TryGetMac(string ip) { return TryGetMac(ip, null); }
        public static string TryGetMac(string ip, Action<string> log)
        {
            IPAddress parsed;
            // A null address goes through the same failed-parse path as an unparseable one, so it
            // returns null rather than throwing.
            if (!IPAddress.TryParse(ip ?? "", out parsed) ||
                parsed.AddressFamily != AddressFamily.InterNetwork)
                return null;

            // The address bytes in network order, as SendARP expects.
            var dest = BitConverter.ToUInt32(parsed.GetAddressBytes(), 0);

            // Six bytes fits an Ethernet address; SendARP writes no more than macLen bytes.
            var mac = new byte[6];
            // macLen goes in as the buffer size and comes back as the number of bytes SendARP
            // wrote.
            uint macLen = (uint)mac.Length;

            // srcIp 0 lets the system pick the interface that reaches `dest`.
            int rc = SendARP(dest, 0, mac, ref macLen);
            if (rc != 0)
            {
                if (log != null) log(string.Format("ArpTable: SendARP {0} failed, Win32 error {1}", ip, rc));
                return null;
            }
            // A length other than six, or an all-zero MAC, is not an answer.
            if (macLen != 6 || mac.All(b => b == 0))
            {
                if (log != null) log(string.Format("ArpTable: SendARP {0} returned no MAC (length {1})", ip, macLen));
                return null;
            }
            return Format(mac);
        }

        // Every dynamic or static IPv4 neighbour whose hardware address starts
        // with `ouiPrefix`, as (ip, mac) pairs, from one read of the table.
        // A null prefix returns an empty list.
        public static IReadOnlyList<(string Ip, string Mac)> NeighborsWithPrefix(string ouiPrefix)
        { return NeighborsWithPrefix(ouiPrefix, null); }
        public static IReadOnlyList<(string Ip, string Mac)> NeighborsWithPrefix(string ouiPrefix, Action<string> log)
        {
            var result = new List<(string, string)>();
            if (ouiPrefix == null) return result;

            // Size query with a null buffer: ERROR_NO_DATA for an empty table,
            // otherwise ERROR_INSUFFICIENT_BUFFER with the required size.
            int size = 0;
            // The third argument is false, so the rows come back unsorted.
            int rc = GetIpNetTable(IntPtr.Zero, ref size, false);

            if (rc == ErrorNoData) return result;
            // A size under 4 cannot even hold the row count, and anything over the cap is refused
            // before allocating.
            if (rc != ErrorInsufficientBuffer || size < 4 || size > MaxTableBytes)
            {
                if (log != null) log(string.Format("ArpTable: GetIpNetTable size query failed, Win32 error {0} (size {1})", rc, size));
                return result;
            }

            // The table can grow between the size query and the fill, so one
            // retry with the fresh size.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                // `allocated` keeps the real buffer size, because the fill call overwrites `size`
                // with the size it needed.
                int allocated = size;
                var buf = Marshal.AllocHGlobal(allocated);
                try
                {
                    rc = GetIpNetTable(buf, ref size, false);
                    // The retry happens only on the first pass, and only if the table grew within
                    // the cap. On the second pass this same error falls through to the failure
                    // below. `continue` still runs the finally block, so the old buffer is freed
                    // before the next allocation.
                    if (rc == ErrorInsufficientBuffer && attempt == 0 &&
                        size > allocated && size <= MaxTableBytes)
                    {
                        if (log != null) log(string.Format("ArpTable: table grew from {0} to {1} bytes, reading again", allocated, size));
                        continue; // retry once with the fresh size
                    }
                    if (rc != 0)
                    {
                        if (log != null) log(string.Format("ArpTable: GetIpNetTable failed, Win32 error {0}", rc));
                        return result;
                    }

                    // MIB_IPNETTABLE: dwNumEntries(4) then N IPNETROW entries.
                    int n = Marshal.ReadInt32(buf);
                    // The row count must fit the bytes actually allocated. For example, 4 + 3 * 24
                    // = 76 bytes allows at most 3 rows.
                    if (n < 0 || n > (allocated - 4) / RowSize)
                    {
                        if (log != null) log(string.Format("ArpTable: GetIpNetTable row count {0} does not fit {1} bytes", n, allocated));
                        return result;
                    }
                    for (int i = 0; i < n; i++)
                    {
                        // Row i starts after the 4-byte count, so row 2 starts at byte 4 + 2 * 24
                        // = 52.
                        IntPtr row = IntPtr.Add(buf, 4 + i * RowSize);
                        var macBytes = new byte[8];
                        var ipBytes = new byte[4];
                        Marshal.Copy(IntPtr.Add(row, 8), macBytes, 0, 8);
                        Marshal.Copy(IntPtr.Add(row, 16), ipBytes, 0, 4);
                        var physLen = Marshal.ReadInt32(row, 4);
                        var type = Marshal.ReadInt32(row, 20);
                        // The address bytes are already in network order, which is the order
                        // IPAddress(byte[]) reads.
                        var ip = new IPAddress(ipBytes);
                        var mac = RowMac(type, physLen, macBytes, ouiPrefix);
                        if (mac != null) result.Add((ip.ToString(), mac));
                    }
                    return result;
                }
                finally
                {
                    Marshal.FreeHGlobal(buf);
                }
            }
            return result;
        }

        // Accepts dynamic (3) or static (4) rows with a 6-byte, non-zero,
        // unicast hardware address that starts with `prefix`.
        internal static string RowMac(int type, int physLen, byte[] phys, string prefix)
        {
            if (prefix == null) return null;
            if (type != 3 && type != 4) return null;
            if (physLen != 6 || phys == null || phys.Length < 6) return null;
            // An all-zero address is refused before the multicast test.
            if (phys.Take(6).All(b => b == 0)) return null;
            // This is the low bit of the first octet, the group bit. The broadcast address
            // FF:FF:FF:FF:FF:FF also has it set.
            if ((phys[0] & 0x01) != 0) return null; // multicast
            var mac = Format(phys.Take(6).ToArray());
            // The prefix is compared against the formatted text, so it must use colons. For
            // example, "00:1a" matches "00:1A:2B:3C:4D:5E".
            if (!mac.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return null;

            return mac;
        }

        // The one formatter for every MAC this class returns.
        static string Format(byte[] mac)
        {
            // Two uppercase hex digits per byte, joined by colons.
            return string.Join(":", mac.Select(b => b.ToString("X2")));
        }
    }
}
