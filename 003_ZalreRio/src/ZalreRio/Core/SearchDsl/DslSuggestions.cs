using System;
using System.Collections.Generic;

namespace ZalreRio.Core.SearchDsl
{
    /// <summary>
    /// QoL-4: server-side autocomplete result for the query DSL. The client maps <see cref="Kind"/>
    /// onto a dropdown of qualifier names, operators, enum values for the current qualifier, or
    /// smartlist preset names, without re-implementing any parser logic.
    ///
    /// <para>
    /// <see cref="ReplaceFrom"/> and <see cref="ReplaceTo"/> are offsets into the original
    /// query string identifying the token range the client should replace when the user picks a
    /// suggestion. <c>From == To</c> means "insert at the cursor, don't replace".
    /// </para>
    ///
    /// <para>
    /// All fields are populated for the editor's convenience even when a particular suggestion kind
    /// doesn't need them — matching the JSON shape exactly avoids per-kind response schemas.
    /// </para>
    /// </summary>
    public sealed class DslSuggestions
    {
        /// <summary>What the parser thought the cursor was sitting in.</summary>
        public DslTokenKind Kind;

        /// <summary>Offset (inclusive) of the range the picked suggestion should replace.
        /// Equal to <see cref="ReplaceTo"/> when nothing should be replaced (plain insert at cursor).</summary>
        public int ReplaceFrom;

        /// <summary>Offset (exclusive) of the range the picked suggestion should replace.</summary>
        public int ReplaceTo;

        /// <summary>The actual suggestion list. For <see cref="DslTokenKind.QualifierName"/> these are the
        /// known qualifier names; for <see cref="DslTokenKind.QualifierValue"/> the legal values for the
        /// current qualifier; for <see cref="DslTokenKind.SmartListName"/> the preset names.</summary>
        public IReadOnlyList<string> Items;

        /// <summary>The qualifier currently being typed, so the client can label the dropdown
        /// without parsing the query a second time.</summary>
        public string QualName;

        /// <summary>True when the cursor is inside a quoted string.</summary>
        public bool InQuote;

        /// <summary>An always-empty suggestions blob, used when no query is provided
        /// (so the editor doesn't have to special-case null in JSON terms).</summary>
        public static readonly DslSuggestions None = new DslSuggestions
        {
            Kind = DslTokenKind.None,
            Items = Array.Empty<string>()
        };
    }
}
