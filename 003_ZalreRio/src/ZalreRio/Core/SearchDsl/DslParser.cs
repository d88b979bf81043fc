namespace ZalreRio.Core.SearchDsl
{
    /// <summary>
    /// This is a struct, so copies are independent. A default token has Kind Term, Position 0 and
    /// null Text.
    /// </summary>
    public struct SearchToken
    {
        public SearchTokenKind Kind;
        public string Text;
        public int Position;
    }
    public enum SearchTokenKind
    {
        Term,
        QuotedPhrase, // "..." with the quote marks stripped
        Colon,
        OpAtom,
        Lparen,
        Rparen,
        OrKeyword,
        Minus,        // "-" prefix marking a negated atom
        Whitespace,
        EndOfInput,
    }
}
