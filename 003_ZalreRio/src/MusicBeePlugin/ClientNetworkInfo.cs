/*
 * Reads the Windows IPv4 neighbor (ARP) table through GetIpNetTable and maps canonical IP address
 * text to an uppercase colon-separated MAC. ReadNeighborMacs sizes and fills an unmanaged buffer,
 * walks its fixed-size rows, and hands each row to AddNeighbor, which filters it and drops any
 * address seen with two different MACs. Any failure returns whatever was collected so far,
 * possibly nothing.
 */
using ZalreRio.Core;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MusicBeePlugin
{
    static class ClientNetworkInfo
    {
        static readonly Logger Log = HubLogger.GetLogger("ClientNetwork");

        [DllImport("iphlpapi.dll")]
        static extern uint GetIpNetTable(IntPtr pIpNetTable, ref uint pdwSize,
            [MarshalAs(UnmanagedType.Bool)] bool bOrder);

        internal static Dictionary<string, string> ReadNeighborMacs()
        {
            var rows = new Dictionary<string, string>();
            var conflicts = new HashSet<string>();
            try
            {
                uint size = 0;
                // The sizing call with no buffer must return 122 with a needed size of at least 4
                // bytes and at most 4 MiB, or an empty map is returned.
                if (GetIpNetTable(IntPtr.Zero, ref size, false) != 122 || size < 4 || size > 4_194_304) return rows;
                IntPtr table = Marshal.AllocHGlobal((int)size);
                try
                {
                    uint allocated = size;
                    // If the table grew between the two calls, the read gives up instead of
                    // retrying.
                    if (GetIpNetTable(table, ref size, false) != 0 || size > allocated) return rows;
                    int count = Marshal.ReadInt32(table);
                    // The count must fit in the buffer as 4 count bytes followed by 24-byte rows,
                    // so a 100-byte buffer allows at most 4 rows.
                    if (count < 0 || count > (allocated - 4) / 24) return rows;
                    for (int i = 0; i < count; i++)
                    {
                        IntPtr row = IntPtr.Add(table, 4 + i * 24);
                        // Rows whose int at offset 4 is not 6 are skipped; otherwise 6 bytes from
                        // offset 8 and 4 bytes from offset 16 are read.
                        if (Marshal.ReadInt32(row, 4) != 6) continue;
                        var mac = new byte[6];
                        var address = new byte[4];
                        Marshal.Copy(IntPtr.Add(row, 8), mac, 0, mac.Length);
                        Marshal.Copy(IntPtr.Add(row, 16), address, 0, address.Length);
                        AddNeighbor(rows, conflicts, new IPAddress(address), mac, Marshal.ReadInt32(row, 20));
                    }
                }
                finally { Marshal.FreeHGlobal(table); }
                Log.Debug("Read {Count} unambiguous neighbor MAC addresses", rows.Count);
            }
            catch (Exception ex)
            {
                Log.Debug("Neighbor MAC lookup unavailable: {Message}", ex.Message);
            }
            return rows;
        }

        internal static void AddNeighbor(Dictionary<string, string> rows, HashSet<string> conflicts,
            IPAddress ip, byte[] mac, int type)
        {
            // Only types 3 and 4 pass, and all-zero MACs, MACs with the group bit (the low bit of
            // the first octet) set, and loopback addresses are dropped.
            if ((type != 3 && type != 4) || mac == null || mac.Length != 6 || mac.All(b=>b==0) ||
                (mac[0] & 1) != 0 || IPAddress.IsLoopback(ip)) return;
            var address = ClientAccessRules.Canonical(ip);
            // Once an address shows two different MACs, it stays excluded for the rest of this
            // read.
            if (conflicts.Contains(address)) return;
            var text = string.Join(":", mac.Select(b => b.ToString("X2")));
            // A repeat with the same MAC changes nothing, but a different one removes the entry,
            // because the address no longer maps to one device.
            if (rows.TryGetValue(address, out string? previous) && previous != text)
            {
                rows.Remove(address);
                conflicts.Add(address);
            }
            else rows[address] = text;
        }
    }
}
