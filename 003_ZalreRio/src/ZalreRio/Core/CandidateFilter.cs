using ZalreRio.Core.SearchDsl;

namespace ZalreRio.Core
{
    /// <summary>What the filter composer shows: no filter, a filter that parses, or one that does not.</summary>
    public enum FilterVerdict
    {
        Empty,
        Valid,
        Invalid
    }

    /// <summary>
    /// A station's or the workbench's candidate filter: search-DSL text parsed once. Empty text is
    /// no filter (unfiltered); text that does not parse is refused with the parser's message.
    /// </summary>
    public sealed class CandidateFilter
    {
        public SearchDslNode Root { get; }

        private CandidateFilter(SearchDslNode root)
        {
            Root = root;
        }

        public static bool TryParse(string text, out CandidateFilter filter, out string error)
        {
            filter = null;
            error = null;
            var t = (text ?? string.Empty).Trim();
            if (t.Length == 0) return true;
            try
            {
                filter = new CandidateFilter(new SearchDslParser().Parse(t));
                return true;
            }
            catch (SearchDslException ex)
            {
                error = "at " + ex.Position + ": " + ex.Message + (ex.Hint.Length > 0 ? " (" + ex.Hint + ")" : "");
                return false;
            }
        }
    }
}
