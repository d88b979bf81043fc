namespace ZalreRio.Core.SearchDsl
{
    using System.Collections.Generic;
    using System.Text;

    /// <summary>
    /// Hand-rolled tokenizer for the ZalreRio search DSL.
    ///
    /// Algorithm summary:
    /// 1. Walk the input char by char, tracking a one-based column.
    /// 2. Runs of spaces and tabs become a single whitespace token.
    /// 3. Double-quote <c>"</c> starts a quoted phrase; <c>\"</c> and <c>\\</c> are escapes, everything else is literal.
    /// 4. Character <c>:</c> is a qualifier separator — never consumed inside free-text.
    /// 5. Characters <c>(</c> and <c>)</c> delimit groups; never consumed as free-text either.
    /// 6. <c>-</c> is a negation prefix only when it appears at the start of the input or right after
    ///    whitespace / open paren. A mid-word <c>-</c> stays part of the term.
    /// 7. <c>&lt;</c> or <c>&gt;</c>, optionally followed by <c>=</c>, is a comparison operator emitted as
    ///    its own token with its literal text. <c>..</c> (e.g. <c>1990..2023</c>) is emitted as an OpAtom.
    /// 8. Any other run of characters yields a <see cref="SearchTokenKind.Term"/>, or an
    ///    <see cref="SearchTokenKind.OrKeyword"/> for <c>or</c> / <c>OR</c>.
    /// 9. The stream is always terminated with a single <see cref="SearchTokenKind.EndOfInput"/> token.
    /// </summary>
    public sealed class SearchDslLexer
    {
        /// <summary>
        /// Tokenizes <paramref name="input"/> and returns the token stream <b>including</b> whitespace.
        ///
        /// Throws <see cref="SearchDslException"/> with an accurate position for unterminated quoted
        /// phrases and for any character that cannot start a token.
        /// </summary>
        public IReadOnlyList<SearchToken> Tokenize(string input)
        {
            List<SearchToken> tokens = new();

            if (string.IsNullOrEmpty(input))
            {
                // Empty or null input yields only EndOfInput, at position 1.
                tokens.Add(new SearchToken { Kind = SearchTokenKind.EndOfInput, Text = string.Empty, Position = 1 });
                return tokens;
            }

            int p = 0;
            int col = 0;
            int length = input.Length;
            while (p < length)
            {
                char ch = input[p];
                // Columns are 1-based: the first character is column 1.
                col = p + 1;
                if (ch == ' ' || ch == '\t')
                {
                    int colStart = p;
                    while (p < length && (input[p] == ' ' || input[p] == '\t'))
                    {
                        p++;
                    }
                    tokens.Add(new SearchToken { Kind = SearchTokenKind.Whitespace, Text = input.Substring(colStart, p - colStart), Position = colStart + 1 });
                    continue;
                }
                if (ch == '"')
                {
                    p = ConsumeQuotedPhrase(input, p, col, tokens);
                    continue;
                }
                if (ch == ':') { tokens.Add(new SearchToken { Kind = SearchTokenKind.Colon, Text = ":", Position = col }); p++; continue; }
                if (ch == '(') { tokens.Add(new SearchToken { Kind = SearchTokenKind.Lparen, Text = "(", Position = col }); p++; continue; }
                if (ch == ')') { tokens.Add(new SearchToken { Kind = SearchTokenKind.Rparen, Text = ")", Position = col }); p++; continue; }
                // This is checked before terms so "1990..2023" splits into Term "1990", OpAtom
                // "..", Term "2023". A single dot stays inside a term.
                if (ch == '.' && p + 1 < length && input[p + 1] == '.') { tokens.Add(new SearchToken { Kind = SearchTokenKind.OpAtom, Text = "..", Position = col }); p += 2; continue; }
                if (ch == '>' || ch == '<')
                {
                    // Only "<=" and ">=" form two-character operators. In "=>" the "=" is read as
                    // a term character.
                    string op = (p + 1 < length && input[p + 1] == '=') ? input.Substring(p, 2) : input.Substring(p, 1);
                    tokens.Add(new SearchToken { Kind = SearchTokenKind.OpAtom, Text = op, Position = col });
                    p += op.Length;
                    continue;
                }
                // In "a-b" the dash is mid-word and stays in the term. In "(-x" or " -x" it
                // becomes Minus.
                if (ch == '-' && IsAtomStart(input, p))
                {
                    tokens.Add(new SearchToken { Kind = SearchTokenKind.Minus, Text = "-", Position = col });
                    p++;
                    continue;
                }

                int start = p;
                while (p < length && IsTermChar(input, p)) p++;
                // Without this guard a zero-length term would leave p unchanged and loop forever.
                if (p == start) throw new SearchDslException("unexpected character '" + ch + "'", col, input);
                string text = input.Substring(start, p - start);
                // Only the exact spellings "or" and "OR" are keywords. "Or" is an ordinary term.
                SearchTokenKind kind = text == "or" || text == "OR" ? SearchTokenKind.OrKeyword : SearchTokenKind.Term;
                tokens.Add(new SearchToken { Kind = kind, Text = text, Position = start + 1 });
            }

            // EndOfInput sits one past the last character: for "abc" its position is 4.
            tokens.Add(new SearchToken { Kind = SearchTokenKind.EndOfInput, Text = string.Empty, Position = length + 1 });
            return tokens;
        }

        private static bool IsAtomStart(string input, int p)
        {
            if (p == 0) return true;
            char prev = input[p - 1];
            return prev == ' ' || prev == '\t' || prev == '(';
        }

        private static bool IsTermChar(string input, int p)
        {
            char ch = input[p];
            if (ch == ' ' || ch == '\t') return false;
            if (ch == ':' || ch == '(' || ch == ')' || ch == '"') return false;
            if (ch == '>' || ch == '<') return false;
            if (ch == '.' && p + 1 < input.Length && input[p + 1] == '.') return false;
            return true;
        }

        private static int ConsumeQuotedPhrase(string input, int p, int startCol, List<SearchToken> tokens)
        {
            int length = input.Length;
            StringBuilder body = new();
            int q = p + 1;
            bool closed = false;
            while (q < length)
            {
                char ch = input[q];
                // A backslash before any other character is kept literally, so \n stays two
                // characters. A trailing backslash is also literal.
                if (ch == '\\' && q + 1 < length)
                {
                    char escaped = input[q + 1];
                    if (escaped == '"' || escaped == '\\')
                    {
                        body.Append(escaped);
                        q += 2;
                        continue;
                    }
                    body.Append(ch);
                    q++;
                    continue;
                }
                if (ch == '"')
                {
                    closed = true;
                    q++;
                    break;
                }
                body.Append(ch);
                q++;
            }
            // Reported at the opening quote's column. An input that ends in an escaped quote, such
            // as "abc\", counts as unterminated.
            if (!closed) throw new SearchDslException("unterminated quoted phrase", startCol, input, "did you mean to close the quote with '\"'?");
            tokens.Add(new SearchToken { Kind = SearchTokenKind.QuotedPhrase, Text = body.ToString(), Position = startCol });
            // Returns the index just past the closing quote, where tokenizing resumes.
            return q;
        }

    }
}
