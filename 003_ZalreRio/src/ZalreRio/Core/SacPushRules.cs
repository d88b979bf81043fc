using System;
using System.Net;
using PRIVIVIK;

namespace ZalreRio.Core
{
    public sealed class ShellPushResult
    {
        public string Body { get; set; }
        public string Nonce { get; set; }
        public bool TargetIsLoopback { get; set; }
    }

    /// <summary>
    /// Pure rules for one outbound Shell-notification attempt; HTTP and files stay outside.
    /// </summary>
    public static class SacPushRules
    {
        public static readonly string NotifyPath = SacNotifyContract.Path;
        public static readonly string NotifyMethod = SacNotifyContract.Method;

        public static string HeaderFor(byte[] secret, string nonce, string method, string path, byte[] body)
        {
            // No secret gives no header at all (null), rather than a header computed over an empty
            // key.
            if (secret == null || secret.Length == 0) return null;
            return PRIVIVIK.SacMac.FormatHeader(nonce, PRIVIVIK.SacMac.Compute(secret, nonce, method, path, body));
        }

        /// <summary>
        /// True only for a host that resolves to this machine (named loopback or loopback address).
        /// Brackets are removed before parsing; everything else remains rejected rather than guessed.
        /// </summary>
        public static bool IsLoopback(string host)
        {
            if (string.IsNullOrEmpty(host)) return false;
            var h = host.Trim();
            if (h.Length == 0) return false;
            // Bracketed IPv6 such as "[::1]" is unwrapped. "[]" is too short to unwrap and then
            // fails to parse.
            if (h.Length > 2 && h[0] == '[' && h[h.Length - 1] == ']')
                h = h.Substring(1, h.Length - 2);
            if (string.Equals(h, "localhost", StringComparison.OrdinalIgnoreCase)) return true;
            if (!IPAddress.TryParse(h, out var address)) return false;
            if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
            return IPAddress.IsLoopback(address);
        }
    }
}
