/*
 * Comparison operators and qualifier value types for search; Eq and String are the defaults.
 */
using System;

namespace ZalreRio.Core.SearchDsl
{
    public enum ComparisonOp
    {
        Eq,
        Gt,
        Gte,
        Lt,
        Lte
    }
    public enum QualifierType
    {
        String,
        Int,
        Float,
        Date,
        Bool,
        Enum
    }

}
