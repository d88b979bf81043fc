using System.Collections.Generic;

namespace System
{
    // Instance members the Shell calls that net48 lacks (its static ones are written as plain net48 calls in place).
    internal static class SystemPolyfills
    {
        public static void Deconstruct<TKey, TValue>(this KeyValuePair<TKey, TValue> pair, out TKey key, out TValue value)
        {
            key = pair.Key;
            value = pair.Value;
        }

        public static bool Contains(this string text, string value, StringComparison comparison)
            => text.IndexOf(value, comparison) >= 0;
    }
}
