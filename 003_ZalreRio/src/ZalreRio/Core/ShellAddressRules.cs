using System;
using PRIVIVIK;

namespace ZalreRio.Core
{
    /// <summary>Where the hub reaches its Shell's /meta endpoints.</summary>
    public sealed class ShellTarget
    {
        public string Host { get; }
        public int Port { get; }
        public bool IsLoopback => LocalRestPort.IsLoopback(Host);
        public ShellAddressRefusal Refusal { get; }

        public ShellTarget(string host, int port, ShellAddressRefusal refusal)
        {
            Host = host;
            Port = port;
            Refusal = refusal;
        }
    }

    /// <summary>
    /// The Shell's address from settings.ShellAddress ("host[:port]"); empty means this machine. Without a
    /// port the Shell listens on its SMTC port (its config's smtc.port on this machine, else REST + 1).
    /// An address that can't be read falls back to this machine, marked Unreadable.
    /// </summary>
    public static class ShellAddressRules
    {
        public static ShellTarget Resolve(string shellAddress, int restPort)
        {
            if (string.IsNullOrWhiteSpace(shellAddress))
                return new ShellTarget("127.0.0.1", HttpReservations.ResolveSmtcPort(restPort), ShellAddressRefusal.None);
            string text = shellAddress.Trim();
            if (!Uri.TryCreate("http://" + text, UriKind.Absolute, out Uri uri) || uri.UserInfo.Length != 0
                || uri.PathAndQuery != "/" || uri.Fragment.Length != 0)
                return new ShellTarget("127.0.0.1", HttpReservations.ResolveSmtcPort(restPort), ShellAddressRefusal.Unreadable);
            bool explicitPort = text.LastIndexOf(':') > text.LastIndexOf(']');
            int port = explicitPort ? uri.Port
                : LocalRestPort.IsLoopback(uri.Host) ? HttpReservations.ResolveSmtcPort(restPort)
                : SmtcPortConvention.Expected(restPort);
            return new ShellTarget(uri.Host, port, ShellAddressRefusal.None);
        }
    }
}
