/*
 * Parses search text by recursive descent into a RootNode whose children are implicitly ANDed.
 * Whitespace tokens are dropped before parsing. Parse resets the tokens, the input and the cursor;
 * ParseSequence, ParseOr, ParseUnary and ParsePrimary then consume tokens through Peek and Next.
 * ParseQualifier, ParseValue and CheckValue handle key:value forms against QualifierVocabulary.
 * Because spaces are no longer tokens, adjacency is decided by comparing token positions. Each
 * failure throws the SearchDslException built by Error.
 */
namespace ZalreRio.Core.SearchDsl
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;

    /// <summary>
    /// Recursive-descent parser over <see cref="SearchDslLexer"/>'s tokens.
    ///
    /// Grammar: <c>query := or*</c>; <c>or := unary ("OR" unary)*</c>; <c>unary := "-" unary | primary</c>;
    /// <c>primary := "(" query ")" | key ":" [op] value [".." value] | term | "phrase"</c>.
    /// Qualifier keys, operators, ranges and values are checked against <see cref="QualifierVocabulary"/>;
    /// every error is a <see cref="SearchDslException"/> with the 1-based position of the offending token.
    /// </summary>
    public sealed class SearchDslParser
    {
        /// <summary>
        /// Parse overwrites all three fields on each call, so one instance parses one input at a
        /// time.
        /// </summary>
        private List<SearchToken> _tokens;
        private string _input;
        private int _pos;

        public SearchDslNode Parse(string input)
        {
            _input = input ?? string.Empty;
            // Positions still refer to the original input, so later checks can find a gap where
            // whitespace was removed.
            _tokens = new SearchDslLexer().Tokenize(_input).Where(t => t.Kind != SearchTokenKind.Whitespace).ToList();
            _pos = 0;
            var children = ParseSequence();
            // ParseSequence also stops at ')', so a ')' still waiting at the top level has no
            // matching '('.
            if (Peek.Kind == SearchTokenKind.Rparen) throw Error("unmatched ')'", Peek, "remove it or add a '(' before it");
            return new RootNode(children);
        }

        /// <summary>
        /// Relies on the lexer ending the list with EndOfInput. Every loop stops there and nothing
        /// calls Next on it, so _pos stays in range.
        /// </summary>
        private SearchToken Peek => _tokens[_pos];

        private SearchToken Next() => _tokens[_pos++];

        private List<SearchDslNode> ParseSequence()
        {
            var children = new List<SearchDslNode>();
            // Juxtaposition forms the sequence: a b OR c yields [a, Or(b, c)], so OR binds tighter
            // than the implicit AND.
            while (Peek.Kind != SearchTokenKind.EndOfInput && Peek.Kind != SearchTokenKind.Rparen)
                children.Add(ParseOr());
            return children;
        }

        private SearchDslNode ParseOr()
        {
            if (Peek.Kind == SearchTokenKind.OrKeyword) throw Error("OR needs a term on its left", Peek);
            var left = ParseUnary();
            // Left-associative: a OR b OR c builds Or(Or(a, b), c).
            while (Peek.Kind == SearchTokenKind.OrKeyword)
            {
                var or = Next();
                if (Peek.Kind == SearchTokenKind.EndOfInput || Peek.Kind == SearchTokenKind.Rparen || Peek.Kind == SearchTokenKind.OrKeyword)
                    throw Error("OR needs a term on its right", or);
                left = new OrNode(left, ParseUnary());
            }
            return left;
        }

        private SearchDslNode ParseUnary()
        {
            if (Peek.Kind != SearchTokenKind.Minus) return ParsePrimary();
            var minus = Next();
            if (Peek.Kind == SearchTokenKind.EndOfInput || Peek.Kind == SearchTokenKind.Rparen || Peek.Kind == SearchTokenKind.OrKeyword)
                throw Error("'-' must be followed by a term or group", minus);
            // The recursion allows stacked signs: --a parses as Not(Not(a)).
            return new NotNode(ParseUnary());
        }

        private SearchDslNode ParsePrimary()
        {
            var t = Peek;
            switch (t.Kind)
            {
                case SearchTokenKind.Lparen:
                    Next();
                    var children = ParseSequence();
                    // A missing ')' is reported at the '(' that opened the group.
                    if (Peek.Kind != SearchTokenKind.Rparen) throw Error("missing ')'", t, "close the group opened here");
                    Next();
                    if (children.Count == 0) throw Error("empty group", t);
                    // A one-child group is unwrapped, so (a) parses the same as a. Two or more
                    // children form an AndNode.
                    return children.Count == 1 ? children[0] : new AndNode(children);
                case SearchTokenKind.Term:
                    Next();
                    // A term is a qualifier key only when the colon touches it. artist:abba is a
                    // qualifier, while artist :abba is the term artist followed by a ':' that the
                    // default case rejects.
                    if (Peek.Kind == SearchTokenKind.Colon && Peek.Position == t.Position + t.Text.Length)
                        return ParseQualifier(t);
                    return new TermNode(t.Text, false);
                case SearchTokenKind.QuotedPhrase:
                    Next();
                    return new TermNode(t.Text, true);
                default:
                    throw Error("unexpected '" + t.Text + "'", t);
            }
        }

        private SearchDslNode ParseQualifier(SearchToken keyToken)
        {
            var colon = Next();
            if (!QualifierVocabulary.TryGet(keyToken.Text, out var entry))
                throw Error("unknown qualifier '" + keyToken.Text + "'", keyToken,
                    "known qualifiers: " + string.Join(", ", QualifierVocabulary.All.Select(e => e.Name)));

            var op = ComparisonOp.Eq;
            var before = colon;
            // ".." also arrives as an OpAtom but starts a range, so it is left for the range check
            // below.
            if (Peek.Kind == SearchTokenKind.OpAtom && Peek.Text != "..")
            {
                var opToken = before = Next();
                if (!entry.AllowsOperators) throw Error("'" + entry.Name + ":' does not take '" + opToken.Text + "'", opToken);
                // Any operator text other than >, >= and < maps to Lte.
                op = opToken.Text == ">" ? ComparisonOp.Gt : opToken.Text == ">=" ? ComparisonOp.Gte
                    : opToken.Text == "<" ? ComparisonOp.Lt : ComparisonOp.Lte;
            }

            // before is the last token consumed, either the colon or the operator. So year:>1990
            // parses, while year:> 1990 fails as a missing value.
            var low = ParseValue(entry, before);
            SearchDslNode value = low;
            if (Peek.Kind == SearchTokenKind.OpAtom && Peek.Text == "..")
            {
                var range = Next();
                if (!entry.AllowsRange) throw Error("'" + entry.Name + ":' does not take a range", range);
                // year:>1990..2000 is refused. For a range, MbXmlTranslator reads only the two
                // bounds and never q.Op.
                if (op != ComparisonOp.Eq) throw Error("a range cannot follow an operator", range);
                value = new RangeNode(low, ParseValue(entry, range));
            }
            // Any ':' right after the value, as in a:b:c, stops here with a hint to quote it.
            if (Peek.Kind == SearchTokenKind.Colon) throw Error("unexpected ':'", Peek, "quote a value that contains ':'");
            // The node takes the vocabulary's spelling of the key, so ARTIST:x yields the key
            // artist. MbXmlTranslator relies on this when it compares a key with "source".
            return new QualifierNode(entry.Name, op, value);
        }

        private TermNode ParseValue(QualifierEntry entry, SearchToken after)
        {
            var t = Peek;
            // The value must start exactly where the previous token ends, so a space after the
            // colon or after '..' counts as a missing value.
            if ((t.Kind != SearchTokenKind.Term && t.Kind != SearchTokenKind.QuotedPhrase)
                || t.Position != after.Position + after.Text.Length)
                throw Error("missing value after '" + entry.Name + ":'", after);
            Next();
            CheckValue(entry, t);
            return new TermNode(t.Text, t.Kind == SearchTokenKind.QuotedPhrase);
        }

        private void CheckValue(QualifierEntry entry, SearchToken t)
        {
            // Only the trimmed text is checked; the node keeps the token text as typed.
            string v = t.Text.Trim();
            switch (entry.Type)
            {
                case QualifierType.Int:
                    // Invariant culture: year:1990 and year:-5 pass, while year:19.5 and
                    // year:1,990 fail.
                    if (!long.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
                        throw Error("'" + entry.Name + ":' expects a whole number", t);
                    break;
                case QualifierType.Float:
                    // A point and an exponent are accepted but no thousands separator, so
                    // rating:3.5 passes and rating:3,5 fails.
                    if (!double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                        throw Error("'" + entry.Name + ":' expects a number", t);
                    break;
                case QualifierType.Date:
                    if (!DslDates.IsReadable(entry.Name, v, DateTime.Now))
                        throw Error("'" + entry.Name + ":' expects a date", t, DslDates.Hint());
                    break;
                case QualifierType.Bool:
                case QualifierType.Enum:
                    // loved:TRUE passes because case is ignored. String entries get no value check
                    // at all.
                    if (!entry.EnumValues.Contains(v, StringComparer.OrdinalIgnoreCase))
                        throw Error("'" + entry.Name + ":' expects one of " + string.Join(", ", entry.EnumValues), t);
                    break;
            }
        }

        private SearchDslException Error(string message, SearchToken at, string hint = null)
            => new SearchDslException(message, at.Position, _input, hint);
    }
}
