using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace PRIVIVIK
{
    public class SacPeerRecord
    {
        [JsonPropertyName("hubId")] public string HubId { get; set; }
        [JsonPropertyName("host")] public string Host { get; set; }
        [JsonPropertyName("port")] public int Port { get; set; }
        [JsonPropertyName("mode")] public string Mode { get; set; }
        [JsonPropertyName("pairedUtc")] public string PairedUtc { get; set; }
    }

    /// <summary>
    /// Read/write/delete raw 32-byte shared secrets on disk, stored as unpadded base64url.
    /// This class never decides authority.
    /// </summary>
    public static class SacStore
    {
        public const int SecretBytes = 32;

        /// <summary>Mint a fresh secret from a CSPRNG.</summary>
        public static byte[] Mint()
        {
            var bytes = new byte[SecretBytes];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
            }
            return bytes;
        }

        public static bool TryRead(string path, out byte[] secret)
        {
            SacReadState ignored;
            return TryRead(path, out secret, out ignored);
        }

        /// <summary>
        /// Read a secret, distinguishing outcomes. A stat / read / decode failure never escapes
        /// as an exception: the result is a plain readable-or-not answer.
        /// </summary>
        public static bool TryRead(string path, out byte[] secret, out SacReadState state)
        {
            secret = null;
            // Absent covers an empty path, a missing file and a read error. Damaged is set only
            // once text was read.
            state = SacReadState.Absent;
            if (string.IsNullOrEmpty(path)) return false;
            string text;
            try
            {
                if (!File.Exists(path)) return false;
                text = File.ReadAllText(path);
            }
            catch (Exception)
            {
                return false;
            }
            state = SacReadState.Damaged;
            byte[] b;
            // Trim allows a trailing newline. Inner whitespace is still refused by the decoder.
            if (!TryFromBase64Url(text.Trim(), out b)) return false;
            // 32 bytes is 43 unpadded characters. Any other decoded length is Damaged.
            if (b.Length != SecretBytes) return false;
            secret = b;
            state = SacReadState.Present;
            return true;
        }

        /// <summary>
        /// Write `secret` through a temporary file, replacing any prior file via `File.Replace`.
        /// </summary>
        public static void Write(string path, byte[] secret)
        {
            if (string.IsNullOrEmpty(path)) throw new ArgumentNullException("path");
            if (secret == null) throw new ArgumentNullException("secret");
            if (secret.Length != SecretBytes) throw new ArgumentException("A SAC secret is exactly " + SecretBytes + " bytes.", "secret");

            string dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);

            // The temp file sits beside the target. WriteAllText overwrites a leftover ".tmp", and
            // Delete also clears it.
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, ToBase64Url(secret));
            try
            {
                if (File.Exists(path))
                {
                    // Passing null keeps no backup copy of the old secret.
                    File.Replace(tmp, path, null);
                }
                else
                {
                    File.Move(tmp, path);
                }
            }
            catch (Exception)
            {
                // `File.Replace` may refuse (or the destination may have appeared between
                // Exists and Move). Fall back to Delete + Move.
                try { if (File.Exists(path)) File.Delete(path); } catch { }
                // If this Move also fails, the exception reaches the caller.
                File.Move(tmp, path);
            }
        }

        /// <summary>Best-effort delete of the file and any leftover tmp.</summary>
        public static void Delete(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            try { if (File.Exists(path)) File.Delete(path); } catch { }
            try { string tmp = path + ".tmp"; if (File.Exists(tmp)) File.Delete(tmp); } catch { }
        }

        // ---- base64url encoding (no padding) ---------------------------------

        public static string ToBase64Url(byte[] b)
        {
            string s = Convert.ToBase64String(b);
            // 32 bytes encode to 44 characters with one '=', which is trimmed to 43.
            return s.TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        public static bool TryFromBase64Url(string s, out byte[] b)
        {
            b = null;
            if (string.IsNullOrEmpty(s)) return false;
            var sb = new StringBuilder(s.Length + 3);
            foreach (char c in s)
            {
                // No whitespace, anywhere: it is a token-format violation, not something to decode around.
                if (char.IsWhiteSpace(c)) return false;
                if (c == '-') sb.Append('+');
                else if (c == '_') sb.Append('/');
                else sb.Append(c);
            }
            while (sb.Length % 4 != 0) sb.Append('=');
            try
            {
                b = Convert.FromBase64String(sb.ToString());
            }
            catch (FormatException)
            {
                return false;
            }
            return true;
        }
    }
}
