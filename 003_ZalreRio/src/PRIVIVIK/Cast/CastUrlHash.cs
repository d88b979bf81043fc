/*
 * Maps a file URL to a short, stable key built from the SHA-1 of its UTF-8 bytes. Null or empty
 * input yields an empty string.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace PRIVIVIK.Cast
{
    public static class CastUrlHash
    {
        public static string Of(string fileUrl)
        {
            if (string.IsNullOrEmpty(fileUrl)) return "";
            using (SHA1 sha = SHA1.Create())
            {
                byte[] full  = sha.ComputeHash(Encoding.UTF8.GetBytes(fileUrl));
                // Truncated to 16 bytes: 22 URL-safe base64 characters without padding.
                byte[] trunc = new byte[16];
                Array.Copy(full, trunc, 16);
                // Replacing + and / and dropping = lets the key appear in a URL without escaping.
                return Convert.ToBase64String(trunc).Replace('+', '-').Replace('/', '_').TrimEnd('=');
            }
        }
    }
}
