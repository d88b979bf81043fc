using System;
using System.Net;
using System.Net.Sockets;

namespace PRIVIVIK
{
    public static class TcpPortProbe
    {
        /// <summary>
        /// True unless a bind on IPv4 Any or IPv6 Any is refused. An address family
        /// the machine does not support does not count against the port.
        /// </summary>
        public static bool IsAvailable(int port)
        {
            // IPv4 is tried first, and a refusal there skips the IPv6 try. A null (family
            // unsupported) passes both checks because only false rejects.
            if (TryBind(IPAddress.Any, port) == false) return false;
            if (TryBind(IPAddress.IPv6Any, port) == false) return false;
            return true;
        }

        // true = bound, false = refused, null = family not supported here.
        private static bool? TryBind(IPAddress address, int port)
        {
            TcpListener listener = null;
            try
            {
                listener = new TcpListener(address, port);
                // Start performs the bind; a port already in use throws SocketException.
                listener.Start();
                return true;
            }
            catch (SocketException ex) when (
                ex.SocketErrorCode == SocketError.AddressFamilyNotSupported
                || ex.SocketErrorCode == SocketError.OperationNotSupported)
            {
                return null;
            }
            catch (SocketException)
            {
                return false;
            }
            catch (NotSupportedException)
            {
                return null;
            }
            catch
            {
                // Any other failure counts as refused.
                return false;
            }
            finally
            {
                // The listener is stopped on every path, so the port is released before returning
                // and the answer is only a snapshot.
                try { listener?.Stop(); } catch { }
            }
        }
    }
}
