using System;
using System.Security.Cryptography;

namespace ZalreRio.Core
{
    /// <summary>
    /// The hub's own persistent identity -- <c>HubId</c>, stored in
    /// <see cref="HubSettings"/>. It is minted once and never derived from
    /// the host name.
    /// </summary>
    public static class HubIdentity
    {
        /// <summary>
        /// A new identity, for callers that MINT rather than ENSURE.
        /// </summary>
        public static string Mint()
        {
            // Sixteen bytes from a cryptographic RNG. new Guid(bytes) sets no version or variant
            // bits, so the result is random hex in GUID layout.
            var bytes = new byte[16];
            using (var rng = new RNGCryptoServiceProvider()) rng.GetBytes(bytes);
            // Default format: 36 lowercase characters with hyphens.
            return new Guid(bytes).ToString();
        }

        /// <returns>True when the value was minted and must be persisted.</returns>
        public static bool Ensure(HubSettings settings)
        {
            // Null settings: nothing is minted and nothing needs saving.
            if (settings == null) return false;
            // Any non-empty value, even whitespace, is kept; an existing id is never replaced.
            if (!string.IsNullOrEmpty(settings.HubId)) return false;
            settings.HubId = Mint();
            return true;
        }

        /// <summary>
        /// Ensure, then save -- retrying when the save throws, up to
        /// <paramref name="attempts"/> times -- and report the outcome. A save
        /// that returns false is not retried.
        /// </summary>
        public static Outcome EnsureAndPersist(HubSettings settings, Func<bool> save, int attempts = 2)
        {
            // When nothing was minted, every Outcome field is false or null.
            if (!Ensure(settings)) return new Outcome();   // nothing to persist
            var outcome = new Outcome { Minted = true };
            // With attempts of 0 or less no save runs. The new id then sits only in memory and
            // Persisted stays false.
            for (int attempt = 1; attempt <= attempts; attempt++)
            {
                try
                {
                    // A null save or a false return ends the loop with no retry. SaveError then
                    // still holds any exception from an earlier attempt.
                    if (save == null || !save()) break;
                    outcome.Persisted = true;
                    // Clears an exception left by an earlier failed attempt.
                    outcome.SaveError = null;
                    break;
                }
                catch (Exception ex)
                {
                    // Only the latest exception is kept. With the default 2 attempts and both
                    // throwing, SaveError is the second one.
                    outcome.SaveError = ex;
                    // no delay between attempts
                }
            }
            return outcome;
        }

        public class Outcome
        {
            public bool Minted { get; set; }
            public bool Persisted { get; set; }
            public Exception SaveError { get; set; }
        }
    }
}
