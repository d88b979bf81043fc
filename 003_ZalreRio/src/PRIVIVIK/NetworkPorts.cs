/*
 * Finds which process listens on a TCP port by reading the Windows IPv4 TCP table with owning
 * PIDs, then turns the PID into a process name; any failure yields null.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
namespace PRIVIVIK;

public static class NetworkPorts
{
    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint GetExtendedTcpTable(IntPtr pTcpTable, ref int dwOutBufLen, bool sort, uint ipVersion, int tblClass, uint reserved);

    public static (int Pid, string Name)? FindListeningProcess(int port)
    {
        try
        {
            int pid = FindListeningPid(port);
            if (pid <= 0) return null;
            string name;
            try { name = Process.GetProcessById(pid).ProcessName; }
            catch { name = "PID " + pid; }
            return (pid, name);
        }
        catch { return null; }
    }

    private static int FindListeningPid(int port)
    {
        int bufLen = 0;
        // The first call passes no buffer and only reports the size needed in bufLen.
        GetExtendedTcpTable(IntPtr.Zero, ref bufLen, true, 2, 5, 0);
        var buf = Marshal.AllocHGlobal(bufLen);
        try
        {
            if (GetExtendedTcpTable(buf, ref bufLen, true, 2, 5, 0) != 0) return -1;
            int numEntries = Marshal.ReadInt32(buf);
            // The table starts with a 4-byte row count, followed directly by the rows.
            var rowPtr = IntPtr.Add(buf, 4);
            int rowSize = Marshal.SizeOf(typeof(MIB_TCPROW_OWNER_PID));
            for (int i = 0; i < numEntries; i++)
            {
                var row = (MIB_TCPROW_OWNER_PID)Marshal.PtrToStructure(rowPtr, typeof(MIB_TCPROW_OWNER_PID));
                // The port sits in network byte order in the low 16 bits; swapping the bytes turns
                // a stored 0x901F into 0x1F90, which is port 8080.
                int localPort = (int)(((row.localPort & 0xFF) << 8) | ((row.localPort & 0xFF00) >> 8));
                if (localPort == port && row.state == 2) return (int)row.owningPid;
                rowPtr = IntPtr.Add(rowPtr, rowSize);
            }
            return -1;
        }
        finally { Marshal.FreeHGlobal(buf); }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MIB_TCPROW_OWNER_PID
    {
        public uint state;
        public uint localAddr;
        public uint localPort;
        public uint remoteAddr;
        public uint remotePort;
        public uint owningPid;
    }
}
