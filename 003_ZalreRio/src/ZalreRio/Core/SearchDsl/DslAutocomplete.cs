/*
 * Works out what the search box should suggest at the caret in a query string written in the
 * search language. Classify reads only the text left of the caret and sends it down one of two
 * paths. If a quote is still open, OpenQuoteEntity handles it. Otherwise Classify takes the word
 * under the caret and suggests qualifier names, enum values, comparison operators, or an empty
 * entity-value slot. The result is a DslSuggestions giving the kind of token and the span
 * [ReplaceFrom, ReplaceTo) of the text that a chosen item replaces. Lookups in the grammar ignore
 * case throughout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MBXU.Search;

namespace ZalreRio.Core.SearchDsl
{
    /// <summary>
    /// The kind of token that a DslSuggestions result completes; None means there is nothing to
    /// offer.
    /// </summary>
    public enum DslTokenKind
    {
        None,
        Qualifier,
        EnumValue,
        Operator,
        RangeEnd,
        EntityValue,
        FolderEntityValue,
        PlayerEntityValue
    }

    public sealed class DslSuggestions
    {
        public DslTokenKind Kind;
        public string QualName;
        /// <summary>
        /// Start of the span of text that a chosen item replaces; together with ReplaceTo it is a
        /// range of character indexes in the full text, and ReplaceTo is always the caret.
        /// </summary>
        public int ReplaceFrom;
        public int ReplaceTo;
        /// <summary>
        /// True when the value being completed sits inside an open quote, so ReplaceFrom points
        /// just past that quote.
        /// </summary>
        public bool InQuote;
        /// <summary>
        /// A result counts only when its kind is set and it carries at least one item, so the
        /// EntityValue results built below, whose Items are empty, are never NonEmpty.
        /// </summary>
        public bool NonEmpty => Kind != DslTokenKind.None && Items != null && Items.Count > 0;

        public static readonly IReadOnlyList<string> EmptyItems = Array.Empty<string>();
        public IReadOnlyList<string> Items = EmptyItems;

        /// <summary>
        /// One shared instance that every path returns when it has nothing to suggest.
        /// </summary>
        public static readonly DslSuggestions None = new DslSuggestions();
    }

    public static class DslCompletion
    {


        /// <summary>
        /// A null text is treated as empty, and the caret is clamped into [0, text.Length]; a null
        /// grammar yields None.
        /// </summary>
        public static DslSuggestions Classify(string text, int caret,
            IReadOnlyList<QualifierEntry> grammar, IReadOnlyCollection<string> entityQualifiers = null)
        {
            if (text == null) text = "";
            if (grammar == null) return DslSuggestions.None;
            if (caret < 0) caret = 0;
            if (caret > text.Length) caret = text.Length;
            string left = text.Substring(0, caret);
            if (InOpenQuote(left)) return OpenQuoteEntity(left, caret, grammar, entityQualifiers);

            // Scans back to the nearest space, tab or '(' to find where the current word starts;
            // for "(genre:ro" with the caret at the end, words is 1 and word is "genre:ro".
            int words = caret;
            while (words > 0)
            {
                char bc = left[words - 1];
                if (bc == ' ' || bc == '\t' || bc == '(') break;
                words--;
            }
            string word = left.Substring(words);
            // At a word boundary, every qualifier is offered, unless free text earlier in the
            // query rules out suggestions.
            if (word.Length == 0)
                return HasBareTermBefore(left.Substring(0, words), grammar)
                    ? DslSuggestions.None
                    : Qualifiers(grammar, "", caret, caret);

            int wordStart = words;
            string term = word;
            // A leading '-' negates the term, so it is left out of both the prefix and the span
            // that gets replaced.
            if (term[0] == '-') { term = term.Substring(1); wordStart = words + 1; }

            int colon = term.IndexOf(':');
            if (colon < 0)
                return HasBareTermBefore(left.Substring(0, words), grammar)
                    ? DslSuggestions.None
                    : Qualifiers(grammar, term, wordStart, caret);

            string qualName = term.Substring(0, colon);
            string valuePart = term.Substring(colon + 1);
            // The value begins just after the colon; for "-year:" at the start of the text,
            // wordStart is 1 and valueFrom is 6.
            int valueFrom = wordStart + colon + 1;

            var entry = grammar.FirstOrDefault(q => string.Equals(q.Name, qualName, StringComparison.OrdinalIgnoreCase));
            if (entry == null) return DslSuggestions.None;

            if (entry.EnumValues != null && entry.EnumValues.Count > 0)
            {
                var enums = entry.EnumValues.Where(v => v.StartsWith(valuePart, StringComparison.OrdinalIgnoreCase)).ToList();
                return enums.Count == 0
                    ? DslSuggestions.None
                    : new DslSuggestions { Kind = DslTokenKind.EnumValue, ReplaceFrom = valueFrom, ReplaceTo = caret, Items = enums };
            }

            // Operators are offered only while the value is still empty, and they are inserted at
            // the caret rather than replacing anything.
            if ((entry.Type == QualifierType.Int || entry.Type == QualifierType.Float)
                && (entry.AllowsOperators || entry.AllowsRange) && valuePart.Length == 0)
            {
                return new DslSuggestions { Kind = DslTokenKind.Operator, ReplaceFrom = caret, ReplaceTo = caret, Items = Operators };
            }


            // Entity qualifiers come back with no items, only the qualifier name and the span of
            // the value.
            if (entityQualifiers != null && ContainsIgnoreCase(entityQualifiers, qualName))
                return new DslSuggestions
                {
                    Kind = DslTokenKind.EntityValue,
                    QualName = qualName,
                    ReplaceFrom = valueFrom,
                    ReplaceTo = caret,
                    InQuote = false,
                    Items = DslSuggestions.EmptyItems
                };

            return DslSuggestions.None;
        }
        /// <summary>
        /// Returns true if the text before the current word holds any term other than a known
        /// qualifier with its value, or the word "or". A quoted string also counts as such a term,
        /// so "rating:5 " gives false and "hello " gives true.
        /// </summary>
        static bool HasBareTermBefore(string before, IReadOnlyList<QualifierEntry> grammar)
        {
            int i = 0;
            int n = before.Length;
            while (i < n)
            {
                char c = before[i];
                if (c == ' ' || c == '\t' || c == '(' || c == ')' || c == '-') { i++; continue; }
                if (c == '"')
                {
                    SkipClosedQuote(before, ref i);
                    return true;
                }
                if (c == ':') { i++; continue; }
                int ws = i;
                while (i < n)
                {
                    char d = before[i];
                    if (d == ' ' || d == '\t' || d == '(' || d == ')' || d == ':' || d == '"') break;
                    i++;
                }
                string name = before.Substring(ws, i - ws);
                // A known qualifier's value is skipped, either as a closed quote or up to the next
                // space or tab.
                if (i < n && before[i] == ':' && IsKnownQualifier(grammar, name))
                {
                    i++;
                    if (i < n && before[i] == '"') { SkipClosedQuote(before, ref i); continue; }
                    while (i < n && before[i] != ' ' && before[i] != '\t') i++;
                    continue;
                }
                if (!string.Equals(name, "or", StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }
        /// <summary>
        /// Expects i to be on an opening quote and leaves it just past the closing quote, or at the
        /// end of the string. A backslash steps over the character that follows it.
        /// </summary>
        static void SkipClosedQuote(string s, ref int i)
        {
            i++;
            while (i < s.Length)
            {
                char ch = s[i];
                if (ch == '\\' && i + 1 < s.Length) { i += 2; continue; }
                i++;
                if (ch == '"') break;
            }
        }
        static bool IsKnownQualifier(IReadOnlyList<QualifierEntry> grammar, string name)
        {
            if (name.Length == 0) return false;
            foreach (QualifierEntry e in grammar)
                if (string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
        static bool ContainsIgnoreCase(IReadOnlyCollection<string> set, string name)
        {
            foreach (string s in set)
                if (string.Equals(s, name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
        /// <summary>
        /// Uses the last unescaped quote; it must directly follow "name:", and the name has to be
        /// in both the grammar and entityQualifiers.
        /// </summary>
        static DslSuggestions OpenQuoteEntity(string left, int caret, IReadOnlyList<QualifierEntry> grammar,
            IReadOnlyCollection<string> entityQualifiers)
        {
            if (entityQualifiers == null) return DslSuggestions.None;

            int openQuote = -1;
            for (int i = 0; i < left.Length; i++)
            {
                char c = left[i];
                if (c == '\\' && i + 1 < left.Length) { i++; continue; }
                if (c == '"') openQuote = i;
            }
            if (openQuote < 0) return DslSuggestions.None;

            if (openQuote < 1 || left[openQuote - 1] != ':') return DslSuggestions.None;

            int colon = openQuote - 1;
            int tokenStart = colon;
            while (tokenStart > 0)
            {
                char bc = left[tokenStart - 1];
                if (bc == ' ' || bc == '\t' || bc == '(') break;
                tokenStart--;
            }
            // The name runs from the token start back at the last space, tab or '(' up to the
            // colon.
            string qualName = left.Substring(tokenStart, colon - tokenStart);

            var entry = grammar.FirstOrDefault(q => string.Equals(q.Name, qualName, StringComparison.OrdinalIgnoreCase));
            if (entry == null || !ContainsIgnoreCase(entityQualifiers, qualName)) return DslSuggestions.None;

            return new DslSuggestions
            {
                Kind = DslTokenKind.EntityValue,
                QualName = qualName,
                ReplaceFrom = openQuote + 1,
                ReplaceTo = caret,
                InQuote = true,
                Items = DslSuggestions.EmptyItems
            };
        }

        static DslSuggestions Qualifiers(IReadOnlyList<QualifierEntry> grammar, string prefix, int from, int to)
        {
            // Each item gets a trailing ':' so that picking it starts the value; an empty prefix
            // matches every name.
            var items = grammar.Where(q => q.Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                               .Select(q => q.Name + ":")
                               .ToList();
            return items.Count == 0
                ? DslSuggestions.None
                : new DslSuggestions { Kind = DslTokenKind.Qualifier, ReplaceFrom = from, ReplaceTo = to, Items = items };
        }
        /// <summary>
        /// Flips the state at each unescaped quote, so an odd count means a quote is open; in
        /// artist:"a\"b the escaped quote is skipped and the quote is still open.
        /// </summary>
        static bool InOpenQuote(string left)
        {
            bool open = false;
            for (int i = 0; i < left.Length; i++)
            {
                char c = left[i];
                if (c == '\\' && i + 1 < left.Length) { i++; continue; }
                if (c == '"') open = !open;
            }
            return open;
        }

        /// <summary>
        /// Offered for numeric qualifiers that allow operators or ranges; ".." is the range form.
        /// </summary>
        static readonly string[] Operators = { ">", ">=", "<", "<=", ".." };
    }
}
