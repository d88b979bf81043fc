namespace ZalreRio.Core
{
    /// <summary>
    /// The tuning source duels AutoQHandlers may be handed; the handlers take it as an optional
    /// constructor argument and read nothing from it yet.
    /// </summary>
    public sealed class TuneSourceDuelStore
    {
    }
}
