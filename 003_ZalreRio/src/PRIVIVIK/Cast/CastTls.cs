using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;

namespace PRIVIVIK.Cast
{
    public static class CastTls
    {
        // Cast receivers present self-signed certificates, so every certificate is accepted
        // and logged; the TLS layer only encrypts the link.
        public static Stream Connect(string host, int port,
                                     TimeSpan timeout, Action<string> log)
        {
            // Created before the try, so a failing constructor leaves nothing to clean up.
            var tcp = new TcpClient();
            SslStream ssl = null;
            try
            {
                // The synchronous connect has no deadline.
                IAsyncResult ar = tcp.BeginConnect(host, port, null, null);
                // On timeout the catch below closes the client, which abandons the pending
                // connect.
                if (!ar.AsyncWaitHandle.WaitOne(timeout))
                    throw new TimeoutException("Cast receiver " + host + ":" + port +
                                               " did not accept a connection in " + timeout);
                // Rethrows any connect failure, such as a refused or unreachable host.
                tcp.EndConnect(ar);
                // Disable Nagle: control messages are tiny.
                tcp.NoDelay = true;
                // The handshake must not block forever in either direction.
                int ioTimeoutMs = (int)timeout.TotalMilliseconds;
                tcp.ReceiveTimeout = ioTimeoutMs;
                tcp.SendTimeout    = ioTimeoutMs;
                // leaveInnerStreamOpen is false, so disposing ssl also closes the network stream.
                ssl = new SslStream(tcp.GetStream(), false,
                    delegate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate cert,
                             System.Security.Cryptography.X509Certificates.X509Chain chain, SslPolicyErrors errors)
                    {
                        if (cert != null && log != null)
                            log("cast tls " + host + " cert " + cert.GetCertHashString()
                                + " (" + errors + ") accepted: LAN receiver, self-signed by design");
                        return true;
                    });
                // SslProtocols.None lets the OS choose the version; revocation is not checked.
                ssl.AuthenticateAsClient(host, null, SslProtocols.None, false);
                // Once connected, reads block indefinitely; writes keep a deadline.
                tcp.ReceiveTimeout = 0;
                // Always 5 s longer than CastChannel.DefaultWriteDeadline.
                tcp.SendTimeout    = (int)SocketSendTimeout.TotalMilliseconds;
                return ssl;
            }
            catch
            {
                // Disposing ssl closes the socket through the stream it owns; before ssl exists,
                // the client is closed directly.
                if (ssl != null) ssl.Dispose();
                else tcp.Close();
                throw;
            }
        }
        // Transport below the TLS layer. Strictly larger than CastChannel.DefaultWriteDeadline.
        internal static readonly TimeSpan SocketSendTimeout = CastChannel.DefaultWriteDeadline + TimeSpan.FromSeconds(5);
    }
}
