namespace ZalreRio.Core
{
    /// <summary>++ (more like this) or -- (less like this / exclude).</summary>
    public enum InfluenceType { Positive, Negative }

    /// <summary>What an influence names: a genre or an artist.</summary>
    public enum InfluenceTargetType { Genre, Artist }
}
