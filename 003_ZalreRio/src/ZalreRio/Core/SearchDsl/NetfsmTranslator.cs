/*
 * Holds the output of translating a query: the XML query string, the nodes to apply as
 * post-filters, and a source type. It also provides static hooks that post-filters use to look up
 * valence, arousal and Camelot key by track url. Each hook is an assignable delegate, and when it
 * is unset a lookup gives NaN or null instead of failing.
 */
using System;
using System.Collections.Generic;
using MBXU.Search;

namespace ZalreRio.Core.SearchDsl
{
    public sealed class TranslationResult
    {
        public string MbXmlQuery { get; }
        public IReadOnlyList<SearchDslNode> PostFilterNodes { get; }
        public int SourceType { get; }

        public TranslationResult(string mbXmlQuery, IReadOnlyList<SearchDslNode> postFilterNodes, int sourceType)
        {
            MbXmlQuery = mbXmlQuery;
            // A null list becomes an empty array, so callers can enumerate PostFilterNodes without
            // checking for null.
            PostFilterNodes = postFilterNodes ?? System.Array.Empty<SearchDslNode>();
            SourceType = sourceType;
        }
    }

    public static class PostFilterVa
    {
        public static Func<string, (double Valence, double Arousal)?> Lookup;

        public static double Arousal(string url)
        {
            var v = Lookup == null ? null : Lookup(url);
            // NaN stands for "no data", whether the lookup is unset or returns nothing for this
            // url.
            return v == null ? double.NaN : v.Value.Arousal;
        }

        public static double Valence(string url)
        {
            var v = Lookup == null ? null : Lookup(url);
            return v == null ? double.NaN : v.Value.Valence;
        }
    }

    public static class PostFilterKey
    {
        public static Func<string, string> Lookup;

        public static string Camelot(string url)
        {
            // Returns null when no lookup is assigned; otherwise it returns whatever the lookup
            // gives for the url.
            return Lookup == null ? null : Lookup(url);
        }
    }
}
