using System;
using System.Net;
using System.Net.Sockets;

namespace PRIVIVIK;

/// <summary>
/// Availability probe for the ladder pair. A connect attempt proves nobody is
/// ACCEPTING on that port, but not that nothing is BOUND to it, so this probe
/// tries to bind instead, the same way a later server bind would. Probe-then-bind
/// at startup remains inherently racy against arbitrary OS processes.
/// </summary>
public static class TcpPortProbe
{
    /// <summary>True when BOTH the IPv4 and IPv6 wildcard addresses can bind
    /// <paramref name="port"/>.</summary>
    public static bool IsAvailable(int port)
    {
        // IPv4 is probed first and a refusal short-circuits, so IPv6 is only tried on a port IPv4
        // could bind.
        bool? v4 = TryBind(IPAddress.Any, port);
        if (v4 == false) return false;
        bool? v6 = TryBind(IPAddress.IPv6Any, port);
        if (v6 == false) return false;
        // Both "bound fine" (true) and "address family unsupported on this host"
        // (null) pass: an IPv6-disabled host must still get a usable port.
        return true;
    }

    // true = bound and released; null = that address family is unavailable on this
    // host; false = the port is taken/blocked.
    private static bool? TryBind(IPAddress address, int port)
    {
        TcpListener listener = null;
        try
        {
            listener = new TcpListener(address, port);
            listener.Start();
            return true;
        }
        catch (SocketException e)
        {
            // Both codes mean the address family is absent on this host, not that the port is
            // busy.
            if (e.SocketErrorCode == SocketError.AddressFamilyNotSupported
                || e.SocketErrorCode == SocketError.OperationNotSupported)
                return null;
            return false;
        }
        catch (NotSupportedException)
        {
            return null;
        }
        catch
        {
            // Any other failure, e.g. access denied, counts as taken.
            return false;
        }
        finally
        {
            // Stop is guarded so a failure releasing the probe cannot replace the result already
            // returned.
            try
            {
                // Releases the probe right away.
                if (listener != null) listener.Stop();
            }
            catch
            {
            }
        }
    }
}
