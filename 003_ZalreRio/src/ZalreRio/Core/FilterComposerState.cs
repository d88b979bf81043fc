namespace ZalreRio.Core
{
    /// <summary>Pure state logic of the <b>filter composer</b> —
    /// this is the dialog where the user composes the <b>filter</b>. No WinForms: the window is a
    /// thin skin and every rule that decides what happens is here, under a harness.</summary>
    public static class FilterComposerState
    {
        /// <summary>Flattens line breaks to spaces and trims, so text pasted over
        /// several lines is read as one filter.</summary>
        public static string Normalize(string text)
        {
            // CRLF is replaced before lone CR and LF so it becomes one space, not two: "a\r\nb"
            // becomes "a b". Null reads as empty.
            return (text ?? "").Replace("\r\n", " ").Replace("\r", " ").Replace("\n", " ").Trim();
        }

        /// <summary>What the composer is showing right now, evaluated the way Apply
        /// will evaluate it. Empty is distinct from Invalid because they behave
        /// oppositely: an empty composer runs the pipeline unfiltered, which is a
        /// legitimate state, while text that does not parse cannot be applied.</summary>
        public static FilterVerdict Evaluate(string text, out string error)
        {
            error = null;
            var t = Normalize(text);
            // Whitespace-only text is Empty, not Invalid.
            if (t.Length == 0) return FilterVerdict.Empty;
            // error is filled only on this path; Empty leaves it null.
            return CandidateFilter.TryParse(t, out _, out error) ? FilterVerdict.Valid : FilterVerdict.Invalid;
        }

        /// <summary>
        /// Empty and Valid can both be applied.
        /// </summary>
        public static bool CanApply(FilterVerdict v) => v != FilterVerdict.Invalid;

        /// <summary>What an entity insert puts into the text. Whitespace or a quote
        /// in the value forces a quoted value; inside an open quote the value is
        /// escaped and the quote is closed.</summary>
        public static string BuildEntityInsert(string value, bool inQuote)
        {
            value ??= "";
            // The opening quote is already in the text, so only the closing one is added.
            if (inQuote) return EscapeQuoted(value) + "\"";
            // Values with no space, tab or quote go in verbatim, backslashes included. he"y
            // becomes "he\"y", while a\b stays a\b.
            if (!NeedsQuote(value)) return value;
            return "\"" + EscapeQuoted(value) + "\"";
        }

        /// <summary>Replaces <c>text[from..to]</c> with <paramref name="insert"/>,
        /// clamping the range to the text. The caret lands after the insert.</summary>
        public static string Splice(string text, int from, int to, string insert, out int caret)
        {
            text ??= "";
            insert ??= "";
            // from is held to [0, length] and to is held to [from, length]. On "abc", from 5 and
            // to 1 both clamp to 3, so the insert is appended.
            from = System.Math.Max(0, System.Math.Min(from, text.Length));
            to = System.Math.Max(from, System.Math.Min(to, text.Length));
            var joined = text.Substring(0, from) + insert + text.Substring(to);
            caret = from + insert.Length;
            return joined;
        }

        private static bool NeedsQuote(string v)
        {
            foreach (var c in v)
                if (c == ' ' || c == '\t' || c == '"') return true;
            return false;
        }

        /// <summary>
        /// Backslashes are doubled first; escaping quotes first would double the backslashes that
        /// escaping adds.
        /// </summary>
        private static string EscapeQuoted(string v) => v.Replace("\\", "\\\\").Replace("\"", "\\\"");
    }
}
