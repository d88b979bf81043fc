using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;

namespace PRIVIVIK.Cast;

// The Cast v2 channel is TLS, but the certificate chain is the device's own self-signed one, so the receiver's certificate is logged and accepted rather than verified.
public static class CastTls {
    // The ceiling on one stalled write rather than a budget for progress, so it is the per-write deadline plus headroom.
    internal static readonly TimeSpan SocketSendTimeout = CastChannel.DefaultWriteDeadline + TimeSpan.FromSeconds(5);

    /// Connect, then authenticate TLS inside the same timeout rather than handing an established socket back. Authentication is what can stall — a listener that accepts the TCP connection and never speaks TLS would otherwise hang with no deadline.
    public static Stream Connect(string host, int port, TimeSpan timeout, Action<string> log) {
        var tcp = new TcpClient();
        SslStream stream = null;
        try {
            // TcpClient.Connect takes no timeout, so the connect is started asynchronously and its
            // wait handle supplies the deadline.
            var connect = tcp.BeginConnect(host, port, null, null);
            if (!connect.AsyncWaitHandle.WaitOne(timeout))
                throw new TimeoutException("Cast receiver " + host + ":" + port + " did not accept a connection in " + timeout);
            tcp.EndConnect(connect);
            tcp.NoDelay = true;
            int ms = (int)timeout.TotalMilliseconds;
            // These same socket timeouts bound every handshake read and write, which is what keeps
            // AuthenticateAsClient from hanging.
            tcp.ReceiveTimeout = ms;
            tcp.SendTimeout = ms;
            stream = new SslStream(tcp.GetStream(), false, (sender, cert, chain, errors) => {
                if (cert != null && log != null) log("cast tls " + host + " cert " + cert.GetCertHashString() + " (" + errors + ") accepted: LAN receiver, self-signed by design");
                return true; // accepted: LAN receiver, documented behaviour, see the class comment
            });
            stream.AuthenticateAsClient(host);
            // Switch to the per-write send deadline now that authentication has no need of a long timeout.
            tcp.ReceiveTimeout = 0;
            // A receive timeout of 0 lets reads wait indefinitely between receiver messages, while
            // each send keeps a deadline.
            tcp.SendTimeout = (int)SocketSendTimeout.TotalMilliseconds;
            return stream;
        } catch {
            // leaveInnerStreamOpen is false, so disposing the SslStream also disposes the network
            // stream. Before it exists, the client is closed directly.
            if (stream != null) stream.Dispose();
            else tcp.Close();
            throw;
        }
    }
}
