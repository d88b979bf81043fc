/*
 * Finds which local program sits on the far end of a loopback TCP connection by walking the
 * Windows TCP table, which lists each connection with its owning process ID, then opening that
 * process to read its full executable path. TryResolveImagePath is the only public entry: it keeps
 * to loopback peers, has FindOwningPid match the connection's four-tuple against the IPv4 or IPv6
 * table, and passes a found ID to QueryImagePath. Port16, ToUInt32 and BytesEqual put the managed
 * endpoints into the table's raw form so the comparisons line up.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;

namespace ZalreRio.Core
{
    /// <summary>
    /// Resolves the executable path of the OS process at the remote end of a
    /// specific loopback TCP connection, so the server can tell which local
    /// program holds a connection to it.
    /// </summary>
    public static class PeerProcess
    {
        /// <summary>
        /// Mirrors the native IPv4 row field by field, because rows are read straight from
        /// unmanaged memory at a fixed stride, so field order and uint width must not change.
        /// </summary>
        private struct MIB_TCPROW_OWNER_PID
        {
            public uint state;
            public uint localAddr;
            public uint localPort;
            public uint remoteAddr;
            public uint remotePort;
            public uint owningPid;
        }

        /// <summary>
        /// In the IPv6 row the state field comes after the addresses, unlike the IPv4 row, and each
        /// address is inlined as exactly 16 bytes.
        /// </summary>
        private struct MIB_TCP6ROW_OWNER_PID
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public byte[] localAddr;
            public uint localScopeId;
            public uint localPort;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public byte[] remoteAddr;
            public uint remoteScopeId;
            public uint remotePort;
            public uint state;
            public uint owningPid;
        }

        private const int AF_INET = 2;
        private const int AF_INET6 = 23;
        /// <summary>
        /// Table class that returns every connection, in all states, together with its owning
        /// process ID.
        /// </summary>
        private const int TCP_TABLE_OWNER_PID_ALL = 5;
        /// <summary>
        /// Access right that allows reading a process's image name without asking for wider query
        /// rights.
        /// </summary>
        private const int PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

        [DllImport("iphlpapi.dll", SetLastError = true)]
        private static extern uint GetExtendedTcpTable(IntPtr table, ref int size, bool order, int af, int tableClass, uint reserved);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(int access, bool inherit, int pid);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr h);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool QueryFullProcessImageName(IntPtr h, int flags, StringBuilder exe, ref int size);

        private static readonly Logger _logger = HubLogger.GetLogger("PeerProcess");

        /// <summary>
        /// Resolves the owning process of the remote endpoint of a loopback TCP
        /// connection.
        /// The <paramref name="local"/> endpoint is this server's own side of
        /// the connection; matching both sides picks the client's row rather
        /// than the server's.
        /// </summary>
        public static bool TryResolveImagePath(IPEndPoint remote, IPEndPoint local, out string imagePath, out int pid)
        {
            // The out values are cleared first so any false return leaves them at null and zero.
            imagePath = null;
            pid = 0;

            try
            {
                // Only loopback peers are looked up, since a remote host has no process on this
                // machine.
                if (remote == null || local == null || remote.Address == null || !IPAddress.IsLoopback(remote.Address))
                {
                    return false;
                }

                int owner = FindOwningPid(remote, local);
                // Zero means no row matched; any non-positive ID is treated the same way.
                if (owner <= 0)
                {
                    return false;
                }

                string path = QueryImagePath(owner);
                if (string.IsNullOrEmpty(path))
                {
                    return false;
                }

                pid = owner;
                imagePath = path;
                return true;
            }
            catch (Exception ex)
            {
                // Lookup errors are logged at debug level only and never reach the caller.
                _logger.Debug("Peer lookup failed: {Error}", ex.Message);
                imagePath = null;
                pid = 0;
                return false;
            }
        }

        private static int FindOwningPid(IPEndPoint remote, IPEndPoint local)
        {
            bool v6 = remote.AddressFamily == AddressFamily.InterNetworkV6;
            int af = v6 ? AF_INET6 : AF_INET;

            int size = 0;
            // This first call, with no buffer, only reports how many bytes the table needs.
            GetExtendedTcpTable(IntPtr.Zero, ref size, false, af, TCP_TABLE_OWNER_PID_ALL, 0);
            if (size <= 0)
            {
                return 0;
            }

            IntPtr buffer = Marshal.AllocHGlobal(size);
            try
            {
                // Any nonzero status from the real read is reported as no match rather than
                // retried.
                if (GetExtendedTcpTable(buffer, ref size, false, af, TCP_TABLE_OWNER_PID_ALL, 0) != 0)
                {
                    return 0;
                }

                // The table begins with a 32-bit row count, and the rows follow directly after it.
                int count = Marshal.ReadInt32(buffer);
                IntPtr p = buffer + 4;
                // The client's row has the client's endpoint as its local side
                // and this server's endpoint as its remote side; matching the
                // full four-tuple picks exactly that row.
                if (!v6)
                {
                    uint remoteAddr = ToUInt32(remote.Address);
                    uint localAddr = ToUInt32(local.Address);
                    int row = Marshal.SizeOf(typeof(MIB_TCPROW_OWNER_PID));
                    for (int i = 0; i < count; i++)
                    {
                        var r = (MIB_TCPROW_OWNER_PID)Marshal.PtrToStructure(p, typeof(MIB_TCPROW_OWNER_PID));
                        if (Port16(r.localPort) == remote.Port && Port16(r.remotePort) == local.Port
                            && r.localAddr == remoteAddr && r.remoteAddr == localAddr)
                        {
                            return (int)r.owningPid;
                        }
                        p += row;
                    }
                }
                else
                {
                    // The 16-byte addresses are compared as raw bytes.
                    byte[] remoteBytes = remote.Address.GetAddressBytes();
                    byte[] localBytes = local.Address != null ? local.Address.GetAddressBytes() : null;
                    int row = Marshal.SizeOf(typeof(MIB_TCP6ROW_OWNER_PID));
                    for (int i = 0; i < count; i++)
                    {
                        var r = (MIB_TCP6ROW_OWNER_PID)Marshal.PtrToStructure(p, typeof(MIB_TCP6ROW_OWNER_PID));
                        if (Port16(r.localPort) == remote.Port && Port16(r.remotePort) == local.Port
                            && BytesEqual(r.localAddr, remoteBytes) && BytesEqual(r.remoteAddr, localBytes))
                        {
                            return (int)r.owningPid;
                        }
                        p += row;
                    }
                }

                return 0;
            }
            finally
            {
                // The buffer is freed on every path, including the early returns inside the try.
                Marshal.FreeHGlobal(buffer);
            }
        }

        private static string QueryImagePath(int pid)
        {
            // If the process cannot be opened, for example when access is denied, the result is
            // null and the caller returns false.
            IntPtr h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (h == IntPtr.Zero)
            {
                return null;
            }

            try
            {
                // The size goes in as the buffer capacity in characters and comes back as the
                // length written, which bounds the returned string.
                var sb = new StringBuilder(1024);
                int size = sb.Capacity;
                return QueryFullProcessImageName(h, 0, sb, ref size) ? sb.ToString(0, size) : null;
            }
            finally
            {
                CloseHandle(h);
            }
        }

        /// <summary>
        /// Ports sit in network byte order in the low 16 bits, so the two low bytes are swapped:
        /// raw 0x901F becomes 0x1F90, which is 8080.
        /// </summary>
        private static int Port16(uint raw)
        {
            return unchecked((int)(((raw & 0xFF) << 8) | ((raw >> 8) & 0xFF)));
        }

        private static uint ToUInt32(IPAddress address)
        {
            if (address == null || address.AddressFamily != AddressFamily.InterNetwork)
            {
                return 0;
            }
            byte[] b = address.GetAddressBytes();
            return (uint)(b[0] | (b[1] << 8) | (b[2] << 16) | (b[3] << 24));
        }

        /// <summary>
        /// Null arrays or differing lengths count as unequal, so a missing address never matches a
        /// row.
        /// </summary>
        private static bool BytesEqual(byte[] a, byte[] b)
        {
            if (a == null || b == null || a.Length != b.Length)
            {
                return false;
            }
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] != b[i])
                {
                    return false;
                }
            }
            return true;
        }
    }
}
