using System;

namespace ZalreRio.Core
{
    /// <summary>
    /// The Camelot wheel: a key and mode as "8B" (1-12, A = minor, B = major), and the harmonic
    /// distance between two codes: 0 the same key, 0.5 the relative major/minor, 1 a step round
    /// the wheel, more for a clash.
    /// </summary>
    public static class CamelotCode
    {
        // Pitch class (C = 0) to wheel number, for major (B) and minor (A) keys.
        private static readonly int[] Major = { 8, 3, 10, 5, 12, 7, 2, 9, 4, 11, 6, 1 };
        private static readonly int[] Minor = { 5, 12, 7, 2, 9, 4, 11, 6, 1, 8, 3, 10 };
        private static readonly string[] Names = { "C", "C#", "D", "D#", "E", "F", "F#", "G", "G#", "A", "A#", "B" };

        /// <summary>The code for a key ("C#", "Db", "A") and a mode ("major"/"minor"); null when either is unknown.</summary>
        public static string From(string key, string mode)
        {
            if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(mode)) return null;
            string k = key.Trim();
            int pc = Array.FindIndex(Names, n => string.Equals(n, k.Substring(0, 1), StringComparison.OrdinalIgnoreCase));
            if (pc < 0) return null;
            if (k.Length > 1)
            {
                if (k[1] == '#') pc++;
                else if (k[1] == 'b') pc--;
            }
            pc = (pc + 12) % 12;
            string m = mode.Trim().ToLowerInvariant();
            if (m.StartsWith("min")) return Minor[pc] + "A";
            if (m.StartsWith("maj")) return Major[pc] + "B";
            return null;
        }

        /// <summary>Wheel distance between two codes; 6 (the far side) when either cannot be read.</summary>
        public static double Distance(string a, string b)
        {
            if (!TryParse(a, out int na, out bool ma) || !TryParse(b, out int nb, out bool mb)) return 6;
            int steps = Math.Abs(na - nb);
            steps = Math.Min(steps, 12 - steps);
            if (ma == mb) return steps;
            return steps == 0 ? 0.5 : steps + 1;
        }

        private static bool TryParse(string code, out int number, out bool major)
        {
            number = 0; major = false;
            if (string.IsNullOrEmpty(code) || code.Length < 2) return false;
            char letter = char.ToUpperInvariant(code[code.Length - 1]);
            if (letter != 'A' && letter != 'B') return false;
            major = letter == 'B';
            return int.TryParse(code.Substring(0, code.Length - 1), out number) && number >= 1 && number <= 12;
        }
    }
}
