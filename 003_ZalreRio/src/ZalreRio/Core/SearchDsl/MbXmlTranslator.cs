/*
 * Builds the MusicBee query XML from a parsed search. Translate walks the top-level nodes and
 * takes any source qualifier out as the Source Type attribute. Every other node goes either into
 * Emit or, whole, into the post-filter list. Emit recurses with one negate flag and pushes each
 * '-' down to the leaves by De Morgan's rules, so only Condition writes a negated comparison.
 * Group wraps a nested Conditions block around whatever its body appends.
 */
using System;
using System.Collections.Generic;
using System.Text;
using MBXU.Search;

namespace ZalreRio.Core.SearchDsl
{
    /// <summary>
    /// Translates a parsed DSL tree into a MusicBee XML query plus the nodes that must be
    /// post-filtered locally (<see cref="CapabilityMatrix"/> decides which). Top-level nodes are
    /// ANDed, so each is either sent to MusicBee whole or kept whole for <see cref="PostFilter"/>.
    /// Free text matches Title, ArtistPeople, Album or Genre; <c>-x</c> inverts its comparison.
    /// </summary>
    public sealed class MbXmlTranslator
    {
        private static readonly string[] TextFields = { "Title", "ArtistPeople", "Album", "Genre" };
        private static readonly Dictionary<string, int> SourceTypes =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase) { ["library"] = 1, ["inbox"] = 2 };

        public TranslationResult Translate(SearchDslNode node)
        {
            var post = new List<SearchDslNode>();
            var sb = new StringBuilder();
            // Defaults to 1 (library). A source value missing from SourceTypes keeps the earlier
            // choice, and a later source qualifier overrides an earlier one.
            int sourceType = 1;
            // A null tree yields no children, so the query is an All block with no conditions.
            var top = node is RootNode r ? r.Children : (IReadOnlyList<SearchDslNode>)(node == null ? new SearchDslNode[0] : new[] { node });
            foreach (var child in top)
            {
                // Key is compared case-sensitively. Nodes from SearchDslParser carry the
                // vocabulary's own spelling, so a source: typed in any case arrives here as
                // "source".
                if (child is QualifierNode sq && sq.Key == "source")
                {
                    if (SourceTypes.TryGetValue(GetTermText(sq.Value) ?? "", out var st)) sourceType = st;
                }
                else if (CapabilityMatrix.CanExpressInMbXml(child)) Emit(child, false, sb);
                else post.Add(child);
            }
            var xml = "<Source Type=\"" + sourceType + "\"><Conditions CombineMethod=\"All\">" + sb + "</Conditions></Source>";
            return new TranslationResult(xml, post, sourceType);
        }

        /// <summary>Plain text of a value node: a term's text, or the canonical form of anything else.</summary>
        public static string GetTermText(SearchDslNode value)
        {
            if (value == null) return null;
            return value is TermNode t ? t.Text : value.ToString();
        }

        private static void Emit(SearchDslNode node, bool negate, StringBuilder sb)
        {
            // Node kinds that match no case emit nothing.
            switch (node)
            {
                case NotNode n:
                    // A '-' flips the flag instead of writing a group, so --x emits the same
                    // conditions as x.
                    Emit(n.Inner, !negate, sb);
                    break;
                case AndNode and:
                    // A negated AND becomes Any over the negated children, and a negated OR
                    // becomes All. An OrNode has two sides, so a OR b OR c nests one Any group
                    // inside another.
                    Group(negate ? "Any" : "All", sb, inner => { foreach (var c in and.Children) Emit(c, negate, inner); });
                    break;
                case OrNode or:
                    Group(negate ? "All" : "Any", sb, inner => { Emit(or.Left, negate, inner); Emit(or.Right, negate, inner); });
                    break;
                case TermNode t:
                    // Free text must appear in at least one of the four fields. Negated, it must
                    // be absent from all four, each written as DoesNotContain.
                    Group(negate ? "All" : "Any", sb, inner => { foreach (var f in TextFields) Condition(inner, f, "Contains", t.Text, negate); });
                    break;
                case QualifierNode q:
                    EmitQualifier(q, negate, sb);
                    break;
            }
        }

        private static void EmitQualifier(QualifierNode q, bool negate, StringBuilder sb)
        {
            // Keys unknown to the vocabulary, or with no MusicBee field, add nothing here.
            if (!QualifierVocabulary.TryGet(q.Key, out var entry) || entry.MbField == null) return;
            string field = entry.MbField;
            // String qualifiers always use Contains, so q.Op is never consulted for them.
            if (entry.Type == QualifierType.String)
            {
                Condition(sb, field, "Contains", GetTermText(q.Value), negate);
                return;
            }
            // year:1990..1999 emits All{Any{GreaterThan 1990, Is 1990}, Any{LessThan 1999, Is
            // 1999}}. Negated, Compare flips each bound and the Any group reads LessThan 1990 or
            // GreaterThan 1999.
            if (q.Value is RangeNode range)
            {
                // low..high, both ends included
                Group(negate ? "Any" : "All", sb, inner =>
                {
                    Compare(inner, field, ComparisonOp.Gte, Value(q.Key, range.Low), negate);
                    Compare(inner, field, ComparisonOp.Lte, Value(q.Key, range.High), negate);
                });
                return;
            }
            Compare(sb, field, q.Op, Value(q.Key, q.Value), negate);
        }

        /// <summary>
        /// Each value passes through DslDates.Resolve with the qualifier key and the local time at
        /// translation.
        /// </summary>
        private static string Value(string key, SearchDslNode node) => DslDates.Resolve(key, GetTermText(node), DateTime.Now);

        // MusicBee compares with Is, GreaterThan and LessThan; >= and <= are "greater or equal" groups.
        private static void Compare(StringBuilder sb, string field, ComparisonOp op, string value, bool negate)
        {
            // Negation maps each ordered operator to its complement (> to <=, >= to <, and back),
            // and the result is then written unnegated. Eq stays Eq and becomes IsNot in the
            // default case.
            if (negate)
                op = op == ComparisonOp.Gt ? ComparisonOp.Lte : op == ComparisonOp.Gte ? ComparisonOp.Lt
                    : op == ComparisonOp.Lt ? ComparisonOp.Gte : op == ComparisonOp.Lte ? ComparisonOp.Gt : op;
            switch (op)
            {
                case ComparisonOp.Gt: Condition(sb, field, "GreaterThan", value, false); break;
                case ComparisonOp.Lt: Condition(sb, field, "LessThan", value, false); break;
                case ComparisonOp.Gte:
                case ComparisonOp.Lte:
                    // For >=, year:>=1990 matches 1990 through Is and 1991 through GreaterThan.
                    Group("Any", sb, inner =>
                    {
                        Condition(inner, field, op == ComparisonOp.Gte ? "GreaterThan" : "LessThan", value, false);
                        Condition(inner, field, "Is", value, false);
                    });
                    break;
                default: Condition(sb, field, "Is", value, negate); break;
            }
        }

        private static void Condition(StringBuilder sb, string field, string comparison, string value, bool negate)
        {
            // Only Contains and Is have negated forms. Each call that passes negate as true uses
            // one of those two, because Compare clears the flag for ordered comparisons.
            if (negate) comparison = comparison == "Contains" ? "DoesNotContain" : comparison == "Is" ? "IsNot" : comparison;
            // Field and value are XML-escaped, and a null value becomes an empty Value attribute.
            sb.Append("<Condition Field=\"").Append(XmlQueryBuilder.Escape(field))
              .Append("\" Comparison=\"").Append(comparison)
              .Append("\" Value=\"").Append(XmlQueryBuilder.Escape(value ?? string.Empty)).Append("\" />");
        }

        private static void Group(string combine, StringBuilder sb, Action<StringBuilder> body)
        {
            sb.Append("<Conditions CombineMethod=\"").Append(combine).Append("\">");
            body(sb);
            sb.Append("</Conditions>");
        }
    }
}
