using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace PRIVIVIK
{
    // SAC secret storage: a 32-byte secret written as base64url text.
    public static class SacStore
    {
        // A stored secret of any other length is refused rather than padded or
        // truncated.
        public const int SecretBytes = 32;

        public static byte[] Mint()
        {
            var secret = new byte[SecretBytes];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(secret);
            }
            return secret;
        }

        public static bool TryRead(string path, out byte[] secret)
        {
            SacReadState ignored;
            return TryRead(path, out secret, out ignored);
        }

        // `state` is Absent when there is no readable file, Damaged when a file
        // was read but its contents are unusable, and Present on success.
        public static bool TryRead(string path, out byte[] secret, out SacReadState state)
        {
            secret = null;
            // Every return before the file is read reports Absent.
            state = SacReadState.Absent;
            if (string.IsNullOrEmpty(path)) return false;

            string text;
            try
            {
                if (!File.Exists(path))
                {
                    return false;
                }

                text = File.ReadAllText(path);
            }
            catch (Exception)
            {
                // A file that cannot be read is treated like an absent one.
                return false;
            }

            // Damaged is set before decoding, so every later failure reports Damaged.
            state = SacReadState.Damaged;
            byte[] raw;
            // Outer whitespace, such as a trailing newline, is trimmed. Whitespace inside the text
            // is rejected by TryFromBase64Url.
            if (!TryFromBase64Url(text.Trim(), out raw)) return false;
            // 32 bytes is 43 base64url characters.
            if (raw.Length != SecretBytes) return false;

            secret = raw;
            state = SacReadState.Present;
            return true;
        }

        public static void Write(string path, byte[] secret)
        {
            if (string.IsNullOrEmpty(path)) throw new ArgumentNullException("path");
            if (secret == null) throw new ArgumentNullException("secret");
            if (secret.Length != SecretBytes)
                throw new ArgumentException(
                    "A SAC secret is exactly " + SecretBytes + " bytes.", "secret");

            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            // Written to a sibling temp file (overwriting any left behind), then
            // moved over the live file. If that fails, the live file is deleted
            // and the temp file moved into its place.
            var temp = path + ".tmp";
            File.WriteAllText(temp, ToBase64Url(secret));
            try
            {
                if (File.Exists(path))
                    File.Replace(temp, path, null);
                else
                    File.Move(temp, path);
            }
            catch (Exception)
            {
                try
                {
                    // A failed delete is ignored. The Move below then throws, because the
                    // destination still exists, and that exception reaches the caller.
                    if (File.Exists(path)) File.Delete(path);
                }
                catch
                {
                }
                File.Move(temp, path);
            }
        }

        public static void Delete(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            try
            {
                if (File.Exists(path)) File.Delete(path);
            }
            catch
            {
            }
            // Any leftover temp file is removed as well; failures are ignored, so Delete never
            // throws.
            try
            {
                var temp = path + ".tmp";
                if (File.Exists(temp)) File.Delete(temp);
            }
            catch
            {
            }
        }

        // base64url, no padding.
        public static string ToBase64Url(byte[] b)
        {
            // For example, 32 bytes gives 44 characters ending in one `=`, which is trimmed to 43.
            return System.Convert.ToBase64String(b)
                                 .TrimEnd('=')
                                 .Replace('+', '-')
                                 .Replace('/', '_');
        }

        public static bool TryFromBase64Url(string s, out byte[] b)
        {
            b = null;
            if (string.IsNullOrEmpty(s)) return false;
            var sb = new StringBuilder(s.Length + 3);
            foreach (var c in s)
            {
                // Whitespace is refused here, even though Convert.FromBase64String would skip it.
                if (char.IsWhiteSpace(c)) return false;
                if (c == '-') sb.Append('+');
                else if (c == '_') sb.Append('/');
                else sb.Append(c);
            }
            while (sb.Length % 4 != 0) sb.Append('=');
            try
            {
                b = System.Convert.FromBase64String(sb.ToString());
            }
            catch (System.FormatException)
            {
                return false;
            }
            return true;
        }
    }
}
