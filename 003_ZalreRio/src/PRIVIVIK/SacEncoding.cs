using System;
using System.Text;

namespace PRIVIVIK
{
    // Pairing-code text encoding: Crockford base32, whose alphabet leaves out
    // I, L, O and U. On decode, I and L read as 1, O reads as 0 and lowercase
    // is accepted, so a code that is read aloud and typed back still decodes.
    public static class SacEncoding
    {
        public const string Base32Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

        public static string ToBase32(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0) return string.Empty;
            // The capacity is the number of 5-bit characters, rounded up. For example, 16 bytes
            // gives (128 + 4) / 5 = 26.
            var sb = new StringBuilder((bytes.Length * 8 + 4) / 5);
            int buffer = 0, bits = 0;
            foreach (var b in bytes)
            {
                // Older bits shift off the top of the int. Only the low `bits` bits are still
                // unread, and the 0x1F mask ignores everything above them.
                buffer = (buffer << 8) | b;
                bits += 8;
                while (bits >= 5)
                {
                    bits -= 5;
                    sb.Append(Base32Alphabet[(buffer >> bits) & 0x1F]);
                }
            }
            // The leftover bits are padded with zeros on the right. 128 bits gives 25 full
            // characters plus 3 bits, so 26 characters.
            if (bits > 0)
                sb.Append(Base32Alphabet[(buffer << (5 - bits)) & 0x1F]);
            return sb.ToString();
        }

        public static bool TryFromBase32(string text, out byte[] bytes)
        {
            bytes = null;
            if (string.IsNullOrEmpty(text)) return false;
            // The output length rounds down, so the padding bits are dropped. 26 characters is 130
            // bits, which gives 16 bytes. A single character gives 0 bytes and is refused.
            int outLen = text.Length * 5 / 8;
            if (outLen == 0) return false;
            var buffer = new byte[outLen];
            int acc = 0, bits = 0, written = 0;
            foreach (var raw in text)
            {
                int v = ValueOf(raw);
                if (v < 0) return false;
                acc = (acc << 5) | v;
                bits += 5;
                if (bits >= 8)
                {
                    bits -= 8;
                    buffer[written++] = (byte)((acc >> bits) & 0xFF);
                }
            }
            bytes = buffer;
            return true;
        }

        // Uppercase, and fold the letters Crockford treats as digits.
        private static int ValueOf(char ch)
        {
            if (ch >= '0' && ch <= '9') return ch - '0';
            // Lowercase is folded first, so i, l and o fold to digits as well.
            if (ch >= 'a' && ch <= 'z') ch = (char)(ch - 'a' + 'A');
            if (ch == 'I' || ch == 'L') return 1;
            if (ch == 'O') return 0;
            // IndexOf returns -1 for U or any character outside the alphabet, and the caller
            // rejects that.
            return Base32Alphabet.IndexOf(ch);
        }
    }
}
