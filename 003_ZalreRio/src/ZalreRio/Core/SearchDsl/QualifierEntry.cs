namespace ZalreRio.Core.SearchDsl
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Metadata describing a single qualifier in the grammar.
    /// </summary>
    public sealed class QualifierEntry
    {
        /// <summary>Normal lowercase key, e.g. <c>mood</c>.</summary>
        public string Name { get; }

        /// <summary>The compare-op/value-type pairing.</summary>
        public QualifierType Type { get; }

        /// <summary>
        /// Whether the qualifier accepts a value range such as <c>year:1990..2000</c>.
        /// </summary>
        public bool AllowsRange { get; }

        /// <summary>
        /// Whether the qualifier accepts comparison operators (<c>&gt;=</c>, <c>&lt;=</c>,
        /// <c>&gt;</c>, <c>&lt;</c>).
        /// </summary>
        public bool AllowsOperators { get; }

        /// <summary>
        /// Human-readable note about how this qualifier maps to the server-side filter.
        /// </summary>
        public string MappingNote { get; }

        /// <summary>
        /// Optional list of accepted values. Empty when none were given.
        /// </summary>
        public IReadOnlyList<string> EnumValues { get; }

        /// <summary>
        /// Field name this qualifier translates to (<c>title</c>, <c>artist</c>,
        /// <c>year</c>, etc.), or null.
        /// </summary>
        public string MbField { get; }

        /// <summary>
        /// enumValues and mbField are optional. The name is stored exactly as given, with no
        /// lowercasing here.
        /// </summary>
        public QualifierEntry(
            string name,
            QualifierType type,
            bool allowsRange,
            bool allowsOperators,
            string mappingNote,
            IReadOnlyList<string> enumValues = null,
            string mbField = null)
        {
            this.Name = name;
            this.Type = type;
            this.AllowsRange = allowsRange;
            this.AllowsOperators = allowsOperators;
            this.MappingNote = mappingNote;
            // A null list becomes an empty array, so EnumValues is never null.
            this.EnumValues = enumValues ?? Array.Empty<string>();
            this.MbField = mbField;
        }
    }
}
