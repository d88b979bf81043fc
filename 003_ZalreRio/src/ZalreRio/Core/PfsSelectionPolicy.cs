using System;

namespace ZalreRio.Core
{
    /// <summary>The one selection policy both branches apply: take candidates in rank order,
    /// drop what cannot be taken. <see cref="CanTake"/>/<see cref="OnTake"/> are optional so a
    /// branch contributes only its constraints; both branches apply the same artist/genre
    /// quota through <see cref="SelectionQuotaState"/>.</summary>
    internal sealed class PfsSelectionPolicy<T>
    {
        /// <summary>Higher is preferred, ties keep input order.</summary>
        internal Func<T, double> RankWithinKey;
        /// <summary>False drops the candidate.</summary>
        internal Func<T, bool> CanTake;
        /// <summary>
        /// Called once for each candidate that is taken. Either delegate may be null, so a branch
        /// supplies only the constraints it needs.
        /// </summary>
        internal Action<T> OnTake;
    }
}
