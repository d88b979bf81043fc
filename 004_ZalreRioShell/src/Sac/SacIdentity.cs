using System;

namespace ZalreRio.Shell.Sac
{
    /// <summary>
    /// The hub endpoint a signed request goes to, as this Shell names it: the configured host
    /// (normalized) and a port.
    /// </summary>
    public sealed class SacIdentity
    {
        private SacIdentity(string host, int port)
        {
            Host = host;
            Port = port;
        }

        public string Host { get; }
        public int Port { get; }

        public static SacIdentity For(ShellConfig config) => new SacIdentity(NormalizeHost(config.Host), config.Port);

        /// <summary>Trimmed, lower-cased, without IPv6 brackets; blank means localhost.</summary>
        public static string NormalizeHost(string host)
        {
            var h = (host ?? string.Empty).Trim().ToLowerInvariant();
            if (h.Length > 1 && h[0] == '[' && h[h.Length - 1] == ']')
                h = h.Substring(1, h.Length - 2);
            return h.Length == 0 ? "localhost" : h;
        }

        public SacIdentity WithPort(int port) => new SacIdentity(Host, port);

        public string UrlFor(string path)
            => "http://" + (Host.IndexOf(':') >= 0 ? "[" + Host + "]" : Host) + ":" + Port + path;

        public override string ToString() => Host + ":" + Port;
    }
}
