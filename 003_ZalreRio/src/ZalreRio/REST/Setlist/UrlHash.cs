/*
 * Turns a file URL into a short, fixed-length, URL-safe key: the SHA-1 of its UTF-8 bytes, cut to
 * 16 bytes and Base64URL-encoded. Null or empty input gives an empty string.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace ZalreRio.REST.Setlist
{
    public static class UrlHash
    {
        public static string Compute(string fileUrl)
        {
            if (string.IsNullOrEmpty(fileUrl)) return string.Empty;
            using (var sha1 = SHA1.Create())
            {
                byte[] bytes = sha1.ComputeHash(Encoding.UTF8.GetBytes(fileUrl));
                byte[] first16 = new byte[16];
                Buffer.BlockCopy(bytes, 0, first16, 0, 16);
                // Base64URL (no padding) — 22 chars for 16 raw bytes.
                string b64 = Convert.ToBase64String(first16);
                return b64.Replace('+', '-').Replace('/', '_').TrimEnd('=');
            }
        }
    }
}
