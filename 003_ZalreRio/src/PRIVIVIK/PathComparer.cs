/*
 * Compares path strings as equal when they differ only in letter case, slash direction or trailing
 * separators, and hashes them to match, so they can serve as set or dictionary keys. Equals and
 * GetHashCode both stop at TrimmedLength, map '/' to '\' and upper-case each character
 * invariantly, so any two strings Equals accepts get the same hash.
 */
using System;
using System.Collections.Generic;

namespace PRIVIVIK
{
    /// <summary>
    /// Path identity equality: case-insensitive, <c>/</c> treated as <c>\</c>, and
    /// trailing separators ignored. The hash is FNV-1a over the same normalised form.
    /// </summary>
    public class PathComparer : IEqualityComparer<string>
    {
        public static readonly PathComparer Instance = new PathComparer();

        public bool Equals(string x, string y)
        {
            if (ReferenceEquals(x, y)) return true;
            if (x == null || y == null) return false;

            // Example: "C:\Music\" and "c:/music" both trim to length 8, then match character by
            // character; "C:\" and "C:" are also equal.
            int xLen = TrimmedLength(x);
            int yLen = TrimmedLength(y);
            if (xLen != yLen) return false;

            for (int i = 0; i < xLen; i++)
            {
                char xc = x[i] == '/' ? '\\' : x[i];
                char yc = y[i] == '/' ? '\\' : y[i];
                if (char.ToUpperInvariant(xc) != char.ToUpperInvariant(yc))
                    return false;
            }
            return true;
        }

        public int GetHashCode(string obj)
        {
            if (obj == null) return 0;
            int len = TrimmedLength(obj);
            // FNV-1a 32-bit, FNV_PRIME = 16777619, OFFSET_BASIS = -2128831035
            int hash = unchecked((int)2166136261L);
            for (int i = 0; i < len; i++)
            {
                char c = obj[i] == '/' ? '\\' : obj[i];
                c = char.ToUpperInvariant(c);
                hash = unchecked((hash ^ c) * 16777619);
            }
            return hash;
        }

        private static int TrimmedLength(string s)
        {
            int end = s.Length;
            // A string of separators only trims to length zero, so it equals the empty string and
            // hashes to the offset basis.
            while (end > 0 && (s[end - 1] == '\\' || s[end - 1] == '/'))
                end--;
            return end;
        }
    }
}
