using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalreRio.Core.SearchDsl
{
    /// <summary>
    /// QoL-6: classifies a parsed DSL AST against MB XML's native qualifier set.
    /// Distinguishes ASTs expressible purely as native search params from those that need
    /// a post-filter pass, for qualifiers like <c>mood</c> or <c>vibe</c> which have no
    /// MB XML mapping.
    ///
    /// <para>
    /// Classification is recursive: an AST is expressible iff every node inside it is expressible.
    /// Logical operators inherit child-expressibility — Or of two unexpressible children is still
    /// unexpressible.
    /// </para>
    /// </summary>
    public static class CapabilityMatrix
    {
        /// <summary>
        /// True iff the node (and every descendant) can be expressed without post-filter.
        /// </summary>
        public static bool CanExpressInMbXml(SearchDslNode node)
        {
            // A null node, including a missing child, counts as expressible and never forces a
            // post-filter.
            if (node == null) return true;

            switch (node)
            {
                case RootNode r:
                    foreach (var c in r.Children) if (!CanExpressInMbXml(c)) return false;
                    return true;

                case AndNode and:
                    foreach (var c in and.Children) if (!CanExpressInMbXml(c)) return false;
                    return true;

                case OrNode or:
                    return CanExpressInMbXml(or.Left) && CanExpressInMbXml(or.Right);

                case NotNode n:
                    // Negation is judged by CanInvertInMbXml rather than by plain expressibility.
                    return CanInvertInMbXml(n.Inner);

                case TermNode _:
                    // Free-text constraint — handed straight through as the query text.
                    return true;

                case QualifierNode q:
                    return IsExpressibleQualifier(q);

                case RangeNode _:
                    return true;

                // Node types not listed here default to expressible.
                default:
                    return true;
            }
        }

        /// <summary>
        /// Names of qualifiers that would force the host to post-filter, in first-seen order and
        /// deduplicated, so the client can surface which filters were applied locally.
        /// </summary>
        public static IReadOnlyList<string> AppliedPostFilters(IReadOnlyList<SearchDslNode> postFilterNodes)
        {
            // Only qualifiers reachable through Not, And and Or are collected. A RootNode or any
            // other node type contributes nothing.
            if (postFilterNodes == null || postFilterNodes.Count == 0) return Array.Empty<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var ordered = new List<string>();
            foreach (var n in postFilterNodes) CollectQualifierNames(n, seen, ordered);
            return ordered;
        }

        private static void CollectQualifierNames(SearchDslNode node, HashSet<string> seen, List<string> ordered)
        {
            if (node == null) return;
            switch (node)
            {
                case QualifierNode q:
                    // Keys are lowercased before dedupe, so "Mood" and "mood" are reported once,
                    // as "mood".
                    string key = q.Key?.ToLowerInvariant();
                    if (!string.IsNullOrEmpty(key) && seen.Add(key)) ordered.Add(key);
                    return;
                case NotNode n:
                    CollectQualifierNames(n.Inner, seen, ordered);
                    return;
                case AndNode and:
                    foreach (var c in and.Children) CollectQualifierNames(c, seen, ordered);
                    return;
                case OrNode or:
                    CollectQualifierNames(or.Left, seen, ordered);
                    CollectQualifierNames(or.Right, seen, ordered);
                    return;
                default:
                    return;
            }
        }

        /// <summary>
        /// Qualifier keys that MB XML cannot bind fall into the post-filter path. Keys are
        /// compared case-insensitively.
        /// </summary>
        private static bool IsExpressibleQualifier(QualifierNode q)
        {
            // A null key takes the default branch and stays expressible.
            string key = q.Key?.ToLowerInvariant();
            switch (key)
            {
                // No MB XML mapping — these are app-side concepts that require post-filtering.
                case "mood":
                case "vibe":
                case "arousal":
                case "valence":
                case "type":
                case "lyric":
                case "loved":      // boolean curation flag, not an MB XML concept
                case "playlist":   // requires a host playlist index lookup
                case "key":
                    return false;

                // last_played has explicit "never" semantics MB XML can't represent — any time the
                // value is the literal "never" the node must post-filter.
                case "played":
                    {
                        // Only the value "never", in any case, forces post-filtering. A non-term
                        // value is compared through its ToString().
                        var term = q.Value as TermNode;
                        var v = term != null ? term.Text : q.Value?.ToString();
                        return !string.Equals(v, "never", StringComparison.OrdinalIgnoreCase);
                    }

                // Listed explicitly, but behaves the same as the default branch.
                case "source":
                    return true;

                // Everything else is left in the fast path.
                default:
                    return true;
            }
        }

        /// <summary>
        /// For leaves, invertibility equals expressibility; an And or Or is invertible only when
        /// every child is.
        /// </summary>
        private static bool CanInvertInMbXml(SearchDslNode inner)
        {
            // Leaves are invertible when they are themselves expressible; aggregates are invertible
            // when every child is.
            switch (inner)
            {
                case TermNode _:
                case QualifierNode _:
                case RangeNode _:
                    return CanExpressInMbXml(inner);
                case AndNode and:
                    foreach (var c in and.Children) if (!CanInvertInMbXml(c)) return false;
                    return true;
                case OrNode or:
                    return CanInvertInMbXml(or.Left) && CanInvertInMbXml(or.Right);
                default:
                    return true;
            }
        }
    }
}
