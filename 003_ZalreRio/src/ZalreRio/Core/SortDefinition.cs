namespace ZalreRio.Core
{
    /// <summary>One sort the hub offers: a builtin or a custom one over a MusicBee field.</summary>
    public sealed record SortDefinition(string Id, string Label, SortKind Kind, MetaDataType MetaDataType, bool IsBuiltIn);
}
