namespace ZalreRio.Core.SearchDsl
{
    using System;
    using System.Collections.Generic;
    using System.Text;

    /// <summary>
    /// Abstract base class for all AST nodes in the ZalreRio search DSL.
    /// Every concrete node knows how to (1) serialize itself back into a
    /// canonical string and (2) compare itself structurally to another node.
    /// </summary>
    public abstract class SearchDslNode : IEquatable<SearchDslNode>
    {
        /// <summary>
        /// Serializes this node back into a canonical, unambiguous DSL fragment.
        /// Implementations must append <b>exactly one space</b> between sibling tokens
        /// and must not add leading or trailing whitespace.
        /// </summary>
        public abstract void AppendCanonical(StringBuilder sb);

        /// <summary>
        /// Structural equality. Two nodes are equal when they have the same runtime type and
        /// recursively equal children. Position and any other source-only metadata is NOT
        /// stored on the node, so it is already excluded from comparison.
        /// </summary>
        public abstract bool Equals(SearchDslNode other);

        /// <summary>
        /// Returns a hash code consistent with <see cref="Equals(SearchDslNode)"/>.
        /// </summary>
        public abstract override int GetHashCode();

        /// <summary>
        /// Returns the canonical DSL representation of this node.
        /// </summary>
        public sealed override string ToString()
        {
            StringBuilder? sb = new StringBuilder();
            this.AppendCanonical(sb);
            return sb.ToString();
        }
        /// <summary>
        /// Sealed so that hashed collections and object.Equals callers always reach the structural
        /// comparison.
        /// </summary>
        public sealed override bool Equals(object obj)
        {
            return obj is SearchDslNode other && this.Equals(other);
        }

        // Simple helper that the concrete nodes compose.
        protected static int Combine(int seed, int next) => unchecked((seed * 397) ^ next);
    }

    /// <summary>
    /// A sequence of child nodes combined by implicit AND. The root of every AST is a
    /// <see cref="RootNode"/>.
    /// </summary>
    public sealed class RootNode : SearchDslNode
    {
        public IReadOnlyList<SearchDslNode> Children { get; }

        /// <summary>
        /// An empty list is allowed and serializes to an empty string.
        /// </summary>
        public RootNode(IReadOnlyList<SearchDslNode> children)
        {
            this.Children = children ?? throw new ArgumentNullException(nameof(children));
        }

        public override void AppendCanonical(StringBuilder sb)
        {
            for (int i = 0; i < this.Children.Count; i++)
            {
                if (i > 0)
                {
                    sb.Append(' ');
                }
                this.Children[i].AppendCanonical(sb);
            }
        }

        /// <summary>
        /// Comparison is order-sensitive: "a b" and "b a" are not equal.
        /// </summary>
        public override bool Equals(SearchDslNode other)
        {
            if (!(other is RootNode r) || r.Children.Count != this.Children.Count)
            {
                return false;
            }
            for (int i = 0; i < this.Children.Count; i++)
            {
                if (!this.Children[i].Equals(r.Children[i]))
                {
                    return false;
                }
            }
            return true;
        }

        public override int GetHashCode()
        {
            int h = 1;
            foreach (var c in this.Children)
            {
                h = Combine(h, c.GetHashCode());
            }
            // The type is mixed in so that a RootNode and an AndNode with the same children hash
            // differently.
            return Combine(h, typeof(RootNode).GetHashCode());
        }
    }

    /// <summary>
    /// An explicit AND group formed by parentheses: <c>(a b c)</c>. Children are joined by
    /// implicit AND but the group boundary is preserved so the canonicalizer emits parens.
    /// </summary>
    public sealed class AndNode : SearchDslNode
    {
        public IReadOnlyList<SearchDslNode> Children { get; }

        public AndNode(IReadOnlyList<SearchDslNode> children)
        {
            if (children == null) throw new ArgumentNullException(nameof(children));
            // A single-element group must be unwrapped by the caller instead of wrapped, e.g.
            // "(a)" becomes the node for a.
            if (children.Count < 2)
            {
                throw new ArgumentException(
                    "AndNode requires at least 2 children; use the single child directly.",
                    nameof(children));
            }
            this.Children = children;
        }

        public override void AppendCanonical(StringBuilder sb)
        {
            sb.Append('(');
            for (int i = 0; i < this.Children.Count; i++)
            {
                if (i > 0)
                {
                    sb.Append(' ');
                }
                this.Children[i].AppendCanonical(sb);
            }
            sb.Append(')');
        }

        public override bool Equals(SearchDslNode other)
        {
            if (!(other is AndNode a) || a.Children.Count != this.Children.Count)
            {
                return false;
            }
            for (int i = 0; i < this.Children.Count; i++)
            {
                if (!this.Children[i].Equals(a.Children[i]))
                {
                    return false;
                }
            }
            return true;
        }

        public override int GetHashCode()
        {
            int h = 1;
            foreach (SearchDslNode? c in this.Children)
            {
                h = Combine(h, c.GetHashCode());
            }
            return Combine(h, typeof(AndNode).GetHashCode());
        }
    }

    /// <summary>
    /// A binary OR expression: <c>a OR b</c>.
    /// </summary>
    public sealed class OrNode : SearchDslNode
    {
        public SearchDslNode Left { get; }
        public SearchDslNode Right { get; }

        public OrNode(SearchDslNode left, SearchDslNode right)
        {
            this.Left = left ?? throw new ArgumentNullException(nameof(left));
            this.Right = right ?? throw new ArgumentNullException(nameof(right));
        }

        /// <summary>
        /// Written without parentheses, so an OrNode nested inside another serializes as "a OR b OR
        /// c".
        /// </summary>
        public override void AppendCanonical(StringBuilder sb)
        {
            this.Left.AppendCanonical(sb);
            sb.Append(" OR ");
            this.Right.AppendCanonical(sb);
        }

        /// <summary>
        /// Order matters: "a OR b" and "b OR a" are not equal.
        /// </summary>
        public override bool Equals(SearchDslNode other)
        {
            if (!(other is OrNode o))
            {
                return false;
            }
            return this.Left.Equals(o.Left) && this.Right.Equals(o.Right);
        }

        public override int GetHashCode()
        {
            return Combine(Combine(typeof(OrNode).GetHashCode(), this.Left.GetHashCode()), this.Right.GetHashCode());
        }
    }

    /// <summary>
    /// A negated expression: <c>-atom</c> or <c>-(group)</c>. The inner node is any
    /// other node type (usually a <see cref="QualifierNode"/> or <see cref="AndNode"/>).
    /// </summary>
    public sealed class NotNode : SearchDslNode
    {
        public SearchDslNode Inner { get; }

        public NotNode(SearchDslNode inner)
        {
            this.Inner = inner ?? throw new ArgumentNullException(nameof(inner));
        }

        public override void AppendCanonical(StringBuilder sb)
        {
            // The dash directly prefixes the inner form, e.g. "-(a b)" or "-mood:x".
            sb.Append('-');
            this.Inner.AppendCanonical(sb);
        }

        public override bool Equals(SearchDslNode other)
        {
            return other is NotNode n && this.Inner.Equals(n.Inner);
        }

        public override int GetHashCode()
        {
            return Combine(typeof(NotNode).GetHashCode(), this.Inner.GetHashCode());
        }
    }

    /// <summary>
    /// A field-scoped expression: <c>key:value</c>, <c>key:&gt;=value</c>, <c>key:a..b</c>.
    /// <see cref="Value"/> is a <see cref="RangeNode"/> when the syntax <c>a..b</c> is used,
    /// otherwise any other node such as a <see cref="TermNode"/>.
    /// </summary>
    public sealed class QualifierNode : SearchDslNode
    {
        public string Key { get; }
        public ComparisonOp Op { get; }
        public SearchDslNode Value { get; }

        public QualifierNode(string key, ComparisonOp op, SearchDslNode value)
        {
            if (string.IsNullOrEmpty(key))
            {
                throw new ArgumentException("key required", nameof(key));
            }
            this.Key = key;
            this.Op = op;
            this.Value = value ?? throw new ArgumentNullException(nameof(value));
        }

        public override void AppendCanonical(StringBuilder sb)
        {
            sb.Append(this.Key);
            sb.Append(':');
            switch (this.Op)
            {
                case ComparisonOp.Gt:
                    sb.Append('>');
                    break;
                case ComparisonOp.Gte:
                    sb.Append(">=");
                    break;
                case ComparisonOp.Lt:
                    sb.Append('<');
                    break;
                case ComparisonOp.Lte:
                    sb.Append("<=");
                    break;
                // Any other operator writes nothing between ":" and the value, giving key:value.
                default:
                    break;
            }
            this.Value.AppendCanonical(sb);
        }

        public override bool Equals(SearchDslNode other)
        {
            if (!(other is QualifierNode q))
            {
                return false;
            }
            // Keys compare ordinally and case-sensitively, so "Mood:x" and "mood:x" are different
            // nodes.
            return this.Key == q.Key && this.Op == q.Op && this.Value.Equals(q.Value);
        }

        public override int GetHashCode()
        {
            return Combine(Combine(Combine(typeof(QualifierNode).GetHashCode(), this.Key.GetHashCode()), (int)this.Op), this.Value.GetHashCode());
        }
    }

    /// <summary>
    /// A value range: <c>low..high</c>. Both endpoints are arbitrary nodes.
    /// </summary>
    public sealed class RangeNode : SearchDslNode
    {
        public SearchDslNode Low { get; }
        public SearchDslNode High { get; }

        public RangeNode(SearchDslNode low, SearchDslNode high)
        {
            this.Low = low ?? throw new ArgumentNullException(nameof(low));
            this.High = high ?? throw new ArgumentNullException(nameof(high));
        }

        public override void AppendCanonical(StringBuilder sb)
        {
            this.Low.AppendCanonical(sb);
            sb.Append("..");
            this.High.AppendCanonical(sb);
        }

        public override bool Equals(SearchDslNode other)
        {
            return other is RangeNode r && this.Low.Equals(r.Low) && this.High.Equals(r.High);
        }

        public override int GetHashCode()
        {
            return Combine(Combine(typeof(RangeNode).GetHashCode(), this.Low.GetHashCode()), this.High.GetHashCode());
        }
    }

    /// <summary>
    /// A leaf term produced from free-text or a quoted phrase. Quoted phrases are written
    /// back with <c>"</c> and <c>\</c> escaped.
    /// </summary>
    public sealed class TermNode : SearchDslNode
    {
        public string Text { get; }
        public bool IsPhrase { get; }

        public TermNode(string text, bool isPhrase)
        {
            if (text == null)
            {
                throw new ArgumentNullException(nameof(text));
            }
            this.Text = text;
            this.IsPhrase = isPhrase;
        }

        public override void AppendCanonical(StringBuilder sb)
        {
            if (this.IsPhrase)
            {
                sb.Append('"');
                string? t = this.Text;
                for (int i = 0; i < t.Length; i++)
                {
                    char c = t[i];
                    // This escaping mirrors the lexer, so a phrase holding a"b is written as
                    // "a\"b" and reads back as the same text.
                    if (c == '"' || c == '\\')
                    {
                        sb.Append('\\');
                    }
                    sb.Append(c);
                }
                sb.Append('"');
            }
            else
            {
                // Free text is written as stored, with no escaping.
                sb.Append(this.Text);
            }
        }

        public override bool Equals(SearchDslNode other)
        {
            // Phrase and free text differ even with equal text: "rock" in quotes is not equal to
            // rock.
            return other is TermNode t && this.Text == t.Text && this.IsPhrase == t.IsPhrase;
        }

        public override int GetHashCode()
        {
            return Combine(Combine(typeof(TermNode).GetHashCode(), this.Text.GetHashCode()), this.IsPhrase ? 1 : 0);
        }
    }
}
