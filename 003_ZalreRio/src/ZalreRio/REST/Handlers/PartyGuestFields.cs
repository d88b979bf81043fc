using System.Collections.Generic;
using System.Linq;

namespace ZalreRio.REST.Handlers
{
    /// <summary>Text a party guest sends, or is shown: control characters removed, trimmed, capped.</summary>
    internal static class PartyGuestFields
    {
        /// <summary>The body's field as clean text of at most max characters; fallback when absent or blank.</summary>
        public static string Read(Dictionary<string, object> body, string key, int max, string fallback = null)
        {
            object raw = null;
            body?.TryGetValue(key, out raw);
            var text = Display(raw?.ToString());
            if (text.Length > max)
                text = text.Substring(0, char.IsHighSurrogate(text[max - 1]) ? max - 1 : max).TrimEnd();
            return text.Length == 0 ? fallback : text;
        }

        /// <summary>The text without control characters and outer whitespace ("" for null).</summary>
        public static string Display(string text) =>
            new string((text ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim();
    }
}
