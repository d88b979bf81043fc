using System.Text.RegularExpressions;
using System.Text.Json;

namespace ZalreRio.Core
{
    /// <summary>
    /// Deserializes JSON and, when one line's value cannot be read, retries once with that
    /// line removed, reporting which line and key were dropped.
    ///
    /// Removes the one offending line rather than rewriting the file whole, because a whole-file
    /// rewrite reorders and reformats everything the user has.
    /// </summary>
    public static class JsonSalvage
    {
        // [^"]+ not \w+: \w would stop at accented letters or hyphens in the middle of a key.
        private static readonly Regex KeyOnLine = new Regex(@"^\s*""([^""]+)""\s*:", RegexOptions.Compiled);

        /// <summary>
        /// Returns true with droppedLine 0 when nothing was dropped. After a salvage, droppedLine
        /// is 1-based and firstError still holds the original message.
        /// </summary>
        public static bool TryDeserialize<T>(string json, JsonSerializerOptions options,
            out T value, out int droppedLine, out string droppedKey, out string firstError)
        {
            value = default;
            droppedLine = 0;
            droppedKey = null;
            firstError = null;
            if (json == null)
                return false;

            try
            {
                value = JsonSerializer.Deserialize<T>(json, options);
                return true;
            }
            catch (JsonException ex)
            {
                firstError = ex.Message;
                // Without a position the line cannot be found, so salvage is off rather than guessed.
                if (!ex.LineNumber.HasValue)
                    return false;

                // JsonException.LineNumber is zero-based, so it indexes the split array directly.
                int at = (int)ex.LineNumber.Value;
                // Split on '\n' only. A '\r' stays at the end of its line, which the regex and
                // Trim both tolerate, and the join below preserves it.
                string[] source = json.Split('\n');
                // Should not happen for a position the parser itself reported; if it does, fail rather
                // than remove the wrong line.
                if (at < 0 || at >= source.Length)
                    return false;

                Match m = KeyOnLine.Match(source[at]);
                // The failing line does not start with a key - nothing here is safe to guess at.
                if (!m.Success)
                    return false;

                string key = m.Groups[1].Value;

                var kept = new System.Collections.Generic.List<string>(source.Length);
                for (int i = 0; i < source.Length; i++)
                    if (i != at)
                        kept.Add(source[i]);

                // The removed line may have been the last one, leaving the previous line's comma
                // dangling before the closing brace.
                int prev = at - 1;
                // After the removal, kept[at] is the line that followed the dropped one. prev
                // therefore scans back from at - 1, and next scans forward from at.
                while (prev >= 0 && kept[prev].Trim().Length == 0)
                    prev--;
                int next = at;
                while (next < kept.Count && kept[next].Trim().Length == 0)
                    next++;

                if (prev >= 0 && next < kept.Count)
                {
                    string before = kept[prev].TrimEnd();
                    string after = kept[next].TrimStart();
                    // For example, with the lines "a": 1, then "b": x, then }, dropping the "b"
                    // line leaves "a": 1, just before }, so its comma is cut.
                    if (before.EndsWith(",") && (after.StartsWith("}") || after.StartsWith("]")))
                        kept[prev] = before.Substring(0, before.Length - 1);
                }

                string retry = string.Join("\n", kept);
                try
                {
                    value = JsonSerializer.Deserialize<T>(retry, options);
                    droppedLine = at + 1;
                    droppedKey = key;
                    return true;
                }
                catch (JsonException)
                {
                    // Only one line is ever salvaged; a second failure is not edited further.
                    value = default;
                    return false;
                }
            }
        }
    }
}
