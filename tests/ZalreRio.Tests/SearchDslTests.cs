/*
 * Checks the search query language from text to MusicBee query. SearchDslParser turns text into a
 * node tree whose ToString gives a canonical form; FilterComposerState.Evaluate classifies input
 * as Empty, Valid or Invalid and gives a positioned error; MbXmlTranslator splits a parsed tree
 * into an XML condition set for MusicBee and post-filter nodes kept for local filtering. Refusal
 * asserts Invalid and returns the message so each case can check its prefix.
 */
using ZalreRio.Core;
using ZalreRio.Core.SearchDsl;
using Xunit;

namespace ZalreRio.Tests;

public class SearchDslTests
{
    static string Canonical(string q) => new SearchDslParser().Parse(q).ToString();

    static string Refusal(string q)
    {
        Assert.Equal(FilterVerdict.Invalid, FilterComposerState.Evaluate(q, out var error));
        return error;
    }

    [Fact]
    public void ValidQueriesParseToTheirCanonicalForm()
    {
        // The canonical form lowercases qualifiers, uppercases the OR keyword and collapses runs
        // of spaces, as the first two pairs show; the third input is already canonical.
        Assert.Equal("artist:\"Nina Simone\" year:>2000", Canonical("ARTIST:\"Nina Simone\"   year:>2000"));
        Assert.Equal("blue OR green -(live demo) year:1990..1999", Canonical("blue or green -(live demo) year:1990..1999"));
        Assert.Equal("added:>=now-30d played:never rating:<=4.5", Canonical("added:>=now-30d played:never rating:<=4.5"));
        // "a OR b c" yields two root children, the first an OrNode, so OR joins its neighbouring
        // terms before the implicit AND with c.
        var root = (RootNode)new SearchDslParser().Parse("a OR b c");
        Assert.Equal(2, root.Children.Count);
        Assert.IsType<OrNode>(root.Children[0]);
        // Whitespace including line breaks is Empty, and a line break separates terms in a query
        // that is otherwise valid.
        Assert.Equal(FilterVerdict.Empty, FilterComposerState.Evaluate(" \r\n ", out _));
        Assert.Equal(FilterVerdict.Valid, FilterComposerState.Evaluate("genre:jazz\r\n-loved:true", out _));
    }

    [Fact]
    public void InvalidQueriesAreRefusedAtTheirPosition()
    {
        // Positions count characters from 1: in "artist:>x" position 8 is the '>', and in "a ) b"
        // position 3 is the stray parenthesis.
        Assert.StartsWith("at 1: unknown qualifier 'colour'", Refusal("colour:red"));
        Assert.StartsWith("at 6: 'year:' expects a whole number", Refusal("year:abc"));
        Assert.StartsWith("at 8: 'artist:' does not take '>'", Refusal("artist:>x"));
        Assert.StartsWith("at 8: 'genre:' does not take a range", Refusal("genre:a..b"));
        Assert.StartsWith("at 6: missing value after 'title:'", Refusal("title: x"));
        // An unclosed group is reported at its opening parenthesis, position 1, not at the end of
        // the input.
        Assert.StartsWith("at 1: missing ')'", Refusal("(a b"));
        Assert.StartsWith("at 3: unmatched ')'", Refusal("a ) b"));
        Assert.StartsWith("at 3: OR needs a term on its right", Refusal("a OR"));
        Assert.StartsWith("at 1: OR needs a term on its left", Refusal("or b"));
        Assert.StartsWith("at 1: unterminated quoted phrase", Refusal("\"open"));
        Assert.StartsWith("at 7: 'added:' expects a date", Refusal("added:yesterday-ish"));
        Assert.StartsWith("at 7: 'loved:' expects one of true, false", Refusal("loved:maybe"));
        // CandidateFilter.TryParse accepts an empty string and gives neither a filter nor an
        // error.
        Assert.True(CandidateFilter.TryParse("", out var none, out var noError));
        Assert.Null(none);
        Assert.Null(noError);
    }

    [Fact]
    public void TranslatorSendsWhatMusicBeeCanAnswerAndKeepsTheRestForThePostFilter()
    {
        // The query mixes conditions MusicBee can express with mood:happy, which is kept as a
        // post-filter node; with source:inbox present the source type is 2.
        var r = new MbXmlTranslator().Translate(new SearchDslParser().Parse("artist:\"X & Y\" year:>2000 -rock mood:happy source:inbox"));
        Assert.Equal(2, r.SourceType);
        Assert.StartsWith("<Source Type=\"2\"><Conditions CombineMethod=\"All\">", r.MbXmlQuery);
        // The ampersand in the artist value is escaped as &amp; in the XML attribute.
        Assert.Contains("<Condition Field=\"Artist\" Comparison=\"Contains\" Value=\"X &amp; Y\" />", r.MbXmlQuery);
        Assert.Contains("<Condition Field=\"Year\" Comparison=\"GreaterThan\" Value=\"2000\" />", r.MbXmlQuery);
        // A negated bare word becomes a Title DoesNotContain condition inside a nested All group.
        Assert.Contains("<Conditions CombineMethod=\"All\"><Condition Field=\"Title\" Comparison=\"DoesNotContain\" Value=\"rock\" />", r.MbXmlQuery);
        Assert.Equal("mood:happy", Assert.Single(r.PostFilterNodes).ToString());

        // a range keeps both ends, and its negation keeps neither
        var range = new MbXmlTranslator().Translate(new SearchDslParser().Parse("-year:1990..1999")).MbXmlQuery;
        // The negated range becomes an Any group of LessThan 1990 or GreaterThan 1999, so a year
        // of 1990 or 1999 fails the negated filter.
        Assert.Contains("<Conditions CombineMethod=\"Any\"><Condition Field=\"Year\" Comparison=\"LessThan\" Value=\"1990\" />"
            + "<Condition Field=\"Year\" Comparison=\"GreaterThan\" Value=\"1999\" /></Conditions>", range);

        // relative dates reach MusicBee as absolute ones; played:never stays local
        var dates = new MbXmlTranslator().Translate(new SearchDslParser().Parse("added:>=now-30d played:never"));
        // now-30d is resolved against today's local date and written as yyyy-MM-dd, so the
        // expected value is computed the same way when the test runs.
        Assert.Contains("Field=\"DateAdded\" Comparison=\"Is\" Value=\"" + DateTime.Now.Date.AddDays(-30).ToString("yyyy-MM-dd") + "\"", dates.MbXmlQuery);
        Assert.Equal("played:never", Assert.Single(dates.PostFilterNodes).ToString());
    }
}
