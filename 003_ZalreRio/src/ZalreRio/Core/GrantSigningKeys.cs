using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace ZalreRio.Core
{
    /// <summary>
    /// ZalreRio's trust roots for grant-prompt assertions. With no key
    /// available the map is empty, which is the fail-closed state.
    /// </summary>
    public static class GrantSigningKeys
    {
        /// <summary>
        /// The active keys: the <see cref="Provider"/> view when it is set,
        /// otherwise the pinned map.
        /// </summary>
        public static IReadOnlyDictionary<string, System.Security.Cryptography.ECDsa> Current
            => Provider ?? Pinned;

        /// <summary>
        /// Key material supplied at runtime. When null, the pinned map is used.
        /// </summary>
        internal static System.Collections.Generic.IReadOnlyDictionary<string, System.Security.Cryptography.ECDsa> Provider
        {
            // Assigning a map replaces the whole view; assigning null returns Current to the
            // pinned map.
            get; set;
        }

        /// <summary>
        /// Ordinal comparer, so key ids match case-sensitively. The map is empty, so without a
        /// Provider no key is available.
        /// </summary>
        private static IReadOnlyDictionary<string, ECDsa> BuildPinned() => new Dictionary<string, ECDsa>(StringComparer.Ordinal);

        /// <summary>
        /// Imports a base64 ECC public key blob as a verification key.
        /// </summary>
        public static ECDsa Import(string base64EccPublicBlob)
        {
            // Null or empty is rejected up front. Malformed base64 still throws FormatException
            // from Convert.
            if (string.IsNullOrEmpty(base64EccPublicBlob))
                throw new ArgumentException("a pinned key cannot be empty", nameof(base64EccPublicBlob));
            var blob = Convert.FromBase64String(base64EccPublicBlob);
            // CNG import, Windows only. The blob must be in ECC public blob format or Import
            // throws.
            var key = CngKey.Import(blob, CngKeyBlobFormat.EccPublicBlob);
            // The returned ECDsa is IDisposable and belongs to the caller.
            return new ECDsaCng(key);
        }

        /// <summary>
        /// Built once at type initialization and never changed afterwards.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, ECDsa> Pinned = BuildPinned();
    }
}
