namespace ZalreRio.Core.SearchDsl
{
    using System;

    /// <summary>
    /// Thrown by the lexer and parser for grammar-level errors. It always carries a
    /// <see cref="Position"/> pointing at the offending character using 1-based indexing,
    /// and the text of the message is meant to be shown verbatim in the UI.
    /// </summary>
    public sealed class SearchDslException : Exception
    {
        /// <summary>1-based character offset into the original input where the problem was detected.</summary>
        public int Position { get; }

        /// <summary>Optional hint that the UI can show under the error; empty when none was given.</summary>
        public string Hint { get; }

        /// <summary>Raw input that caused the error, for UI echo.</summary>
        public string Input { get; }

        public SearchDslException(string message, int position, string input, string hint = null)
            : base(message)
        {
            // Positions below 1 clamp to 1, so 0 or -3 still point at the first character.
            if (position < 1)
            {
                position = 1;
            }
            this.Position = position;
            // Null input and hint become empty strings, so the UI can echo both without null
            // checks.
            this.Input = input ?? string.Empty;
            this.Hint = hint ?? string.Empty;
        }
    }
}
