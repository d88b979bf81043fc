using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace PRIVIVIK.Net
{
    /// <summary>
    /// Reads the machine's ARP cache (`iphlpapi`: `SendARP`, `GetIpNetTable`), to recognise
    /// a remembered device by its MAC.
    /// </summary>
    public static class ArpTable
    {
        /// <summary>`ERROR_INSUFFICIENT_BUFFER`: `GetIpNetTable`'s answer when the caller's buffer is short.</summary>
        private const int ErrorInsufficientBuffer = 122;
        /// <summary>`ERROR_NO_DATA`: the ARP table has no entries.</summary>
        private const int ErrorNoData = 232;
        /// <summary>Upper bound on the bytes requested; a table bigger than this is refused, not allocated.</summary>
        private const int MaxTableBytes = 4 * 1024 * 1024;
        /// <summary>`MIB_IPNETROW` in bytes: index, address length, 8-byte hardware address, IPv4 address, type.</summary>
        private const int RowSize = 24;

        /// <summary>Asks the stack for one neighbour's hardware address.</summary>
        public static string TryGetMac(string ip)
        {
            return TryGetMac(ip, null);
        }

        /// <summary>Asks the stack for one neighbour's hardware address.</summary>
        public static string TryGetMac(string ip, Action<string> log)
        {
            // Only IPv4 is accepted, because SendARP takes the address as one 32-bit value. A null
            // ip becomes empty and fails parsing.
            if (!IPAddress.TryParse(ip ?? "", out IPAddress address) || address.AddressFamily != AddressFamily.InterNetwork)
                return null;
            var mac = new byte[6];
            uint macLength = 6;
            // ToUInt32 reads the bytes in machine order, so the value's bytes in memory stay in
            // the order GetAddressBytes gave. The source address 0 is left unspecified.
            int result = SendARP(BitConverter.ToUInt32(address.GetAddressBytes(), 0), 0, mac, ref macLength);
            if (result != 0)
            {
                log?.Invoke($"ArpTable: SendARP {ip} failed, Win32 error {result}");
                return null;
            }
            // A zero-filled buffer or a length other than 6 counts as no answer, even though the
            // call returned success.
            if (macLength != 6 || mac.All(b => b == 0)) { log?.Invoke($"ArpTable: SendARP {ip} returned no MAC (length {macLength})"); return null; }
            return Format(mac);
        }

        /// <summary>
        /// Every dynamic (3) or static (4) neighbour whose MAC begins with `ouiPrefix`.
        /// </summary>
        public static IReadOnlyList<(string Ip, string Mac)> NeighborsWithPrefix(string ouiPrefix)
        {
            return NeighborsWithPrefix(ouiPrefix, null);
        }

        /// <summary>
        /// Every dynamic (3) or static (4) neighbour whose MAC begins with `ouiPrefix`.
        /// </summary>
        public static IReadOnlyList<(string Ip, string Mac)> NeighborsWithPrefix(string ouiPrefix, Action<string> log)
        {
            var found = new List<(string, string)>();
            if (ouiPrefix == null) return found;
            int size = 0;
            // The null-buffer call only asks for the size. Any answer other than
            // insufficient-buffer with a size of 4 bytes or more ends the walk.
            int result = GetIpNetTable(IntPtr.Zero, ref size, false);
            if (result == ErrorNoData) return found;
            if (result != ErrorInsufficientBuffer || size < 4 || size > MaxTableBytes)
            {
                log?.Invoke($"ArpTable: GetIpNetTable size query failed, Win32 error {result} (size {size})");
                return found;
            }
            // The table can grow between the size query and the read. The walk retries once at the
            // larger size, then gives up.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                int buffer = size;
                IntPtr table = Marshal.AllocHGlobal(buffer);
                try
                {
                    result = GetIpNetTable(table, ref size, false);
                    // A continue still runs the finally block, so this buffer is freed before the
                    // larger one is allocated.
                    if (result == ErrorInsufficientBuffer && attempt == 0 && size > buffer && size <= MaxTableBytes)
                    {
                        log?.Invoke($"ArpTable: table grew from {buffer} to {size} bytes, reading again");
                        continue;
                    }
                    if (result != 0)
                    {
                        log?.Invoke($"ArpTable: GetIpNetTable failed, Win32 error {result}");
                        return found;
                    }
                    // The first 4 bytes hold the row count, and row i starts at 4 + i * 24. For
                    // example, row 2 starts at byte 52, and a 100-byte buffer holds at most 4
                    // rows.
                    int rows = Marshal.ReadInt32(table);
                    // The row count must fit the buffer before any row is read.
                    if (rows < 0 || rows > (buffer - 4) / RowSize)
                    {
                        log?.Invoke($"ArpTable: GetIpNetTable row count {rows} does not fit {buffer} bytes");
                        return found;
                    }
                    for (int i = 0; i < rows; i++)
                    {
                        // Row offsets: length at 4, the 8-byte hardware address at 8, IPv4 at 16,
                        // type at 20.
                        IntPtr row = IntPtr.Add(table, 4 + i * RowSize);
                        var physical = new byte[8];
                        var address = new byte[4];
                        Marshal.Copy(IntPtr.Add(row, 8), physical, 0, physical.Length);
                        Marshal.Copy(IntPtr.Add(row, 16), address, 0, address.Length);
                        // The type comes first and the length second, matching RowMac's
                        // parameters.
                        string mac = RowMac(Marshal.ReadInt32(row, 20), Marshal.ReadInt32(row, 4), physical, ouiPrefix);
                        if (mac != null) found.Add((new IPAddress(address).ToString(), mac));
                    }
                    return found;
                }
                finally { Marshal.FreeHGlobal(table); }
            }
            return found;
        }

        /// <summary>
        /// The admission decision for one ARP row, kept out of the table walk so it is
        /// unit-testable. A dynamic (3) or static (4) row whose hardware length is 6, whose
        /// address is non-zero and unicast, and whose text starts with the prefix.
        /// </summary>
        internal static string RowMac(int type, int physLen, byte[] phys, string prefix)
        {
            // The hardware length must be exactly 6; longer addresses are refused, not truncated.
            if (prefix == null || (type != 3 && type != 4) || physLen != 6 || phys == null || phys.Length < 6)
                return null;
            // All-zero and group addresses are refused: any first octet with its low bit set, such
            // as 0x01 or 0xFF.
            if (phys.Take(6).All(b => b == 0) || (phys[0] & 0x01) != 0) return null;
            string mac = Format(phys.Take(6).ToArray());
            // The prefix is matched against the colon form. So "aa:bb:cc" matches
            // "AA:BB:CC:11:22:33", but "aabbcc" does not. An empty prefix matches every row.
            if (!mac.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return null;
            return mac;
        }

        /// <summary>`XX:XX:XX:XX:XX:XX`.</summary>
        private static string Format(byte[] mac) => string.Join(":", mac.Select(b => b.ToString("X2")));

        [DllImport("iphlpapi.dll", ExactSpelling = true)]
        private static extern int SendARP(uint destIp, uint srcIp, [Out] byte[] macAddr, ref uint physAddrLen);

        [DllImport("iphlpapi.dll", ExactSpelling = true)]
        private static extern int GetIpNetTable(IntPtr table, ref int size, bool order);
    }
}
