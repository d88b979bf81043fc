using System;
using System.Security.Cryptography;
using System.Text;
using PRIVIVIK;

namespace ZalreRio.Core
{
    /// <summary>
    /// A charm's ticket: a random bearer credential handed to the charm once. The hub keeps only
    /// its digest (<see cref="CharmRegistration.TicketDigest"/>), so a ticket is found by digest.
    /// </summary>
    public static class CharmTicket
    {
        private const int TicketBytes = 32;

        /// <summary>A fresh random ticket, base64url.</summary>
        public static string Mint()
        {
            var bytes = new byte[TicketBytes];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            return SacStore.ToBase64Url(bytes);
        }

        /// <summary>"sha256:" and the hex digest of the ticket's text; null for no ticket.</summary>
        public static string Digest(string ticket)
        {
            if (string.IsNullOrEmpty(ticket)) return null;
            using (var sha = SHA256.Create())
            {
                var digest = sha.ComputeHash(Encoding.UTF8.GetBytes(ticket.Trim()));
                var sb = new StringBuilder("sha256:", 7 + digest.Length * 2);
                foreach (var b in digest) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }

    /// <summary>
    /// The stamp on an approval: an HMAC over (charm id, hub id, manifest hash) keyed by the hub's
    /// SAC secret, so an approval is tied to the hub and the definition it was given for.
    /// </summary>
    public static class CharmStamp
    {
        /// <summary>The stamp, or null when the hub holds no secret to key it with.</summary>
        public static string Mint(string id, string hubId, string manifestHash)
        {
            byte[] key;
            if (string.IsNullOrEmpty(hubId) || !SacSecret.TryCurrent(hubId, out key) || key == null || key.Length == 0)
                return null;
            using (var hmac = new HMACSHA256(key))
            {
                var text = (id ?? "").ToLowerInvariant() + "\n" + hubId + "\n" + (manifestHash ?? "");
                return "hmac-sha256:" + SacStore.ToBase64Url(hmac.ComputeHash(Encoding.UTF8.GetBytes(text)));
            }
        }
    }
}
