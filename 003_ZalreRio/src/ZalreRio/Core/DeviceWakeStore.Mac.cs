using System;
using System.Linq;

namespace ZalreRio.Core
{
    public sealed partial class DeviceWakeStore
    {
        /// <summary>
        /// A MAC in the form the ARP table writes (<c>XX:XX:XX:XX:XX:XX</c>), from six hex pairs
        /// separated by ':' or '-' or not at all; null for anything else.
        /// </summary>
        internal static string NormalizeMac(string mac)
        {
            if (string.IsNullOrWhiteSpace(mac)) return null;
            string hex = new string(mac.Trim().Where(c => c != ':' && c != '-').ToArray());
            if (hex.Length != 12 || !hex.All(Uri.IsHexDigit)) return null;
            return string.Join(":", Enumerable.Range(0, 6).Select(i => hex.Substring(i * 2, 2).ToUpperInvariant()));
        }
    }
}
