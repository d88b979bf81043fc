using System;

namespace ZalreRio.REST
{
    /// <summary>
    /// The volume endpoint's number-crunching, pure so its contract can be unit-tested without
    /// the MusicBee host.
    ///
    /// Volume is an integer 0–100 with one meaning across the whole surface.
    /// <c>{ volume }</c> sets absolutely, <c>{ delta }</c> adjusts relative, and spelling both is
    /// refused upstream — a request that can't say what it means doesn't get a guess.
    /// </summary>
    public static class VolumeMath
    {
        /// <summary>
        /// Clamp takes a long so current + delta is summed without int overflow: 90 + 30 clamps to
        /// 100, and an absolute 150 or -5 clamps to 100 or 0. When haveDelta is true the volume
        /// argument is ignored.
        /// </summary>
        public const int Min = 0;
        public const int Max = 100;

        /// <summary>Clamp to the public range.</summary>
        public static int Clamp(long volume) => (int)Math.Max(Min, Math.Min(Max, volume));

        /// <summary>
        /// The single place a "{ volume } or { delta }" request becomes a level. Exactly one
        /// mode applies — enforced upstream — so the sum has no third reading.
        /// </summary>
        public static int Resolve(int current, int volume, int delta, bool haveDelta)
            => Clamp(haveDelta ? (long)current + delta : volume);
    }
}
