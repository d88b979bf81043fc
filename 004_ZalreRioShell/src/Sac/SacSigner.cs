using System;
using PRIVIVIK;
using System.Net.Http;

namespace ZalreRio.Shell.Sac
{
    /// <summary>
    /// Signs one outbound request with SAC: a fresh nonce, the MAC, and the <c>SAC</c> header.
    /// </summary>
    /// <remarks>
    /// This is the Hub's <c>SacAuth.verify</c> held up to the inside of a mirror. Where the Hub
    /// checks a request, this creates one. It carries no policy of its own: the two places that
    /// build hub calls already decide whether a request should happen, and this only proves
    /// who is making it once that decision is made. Keeping it separate from
    /// <c>ShellSacSecret</c> is deliberate, because <c>NodeStateClient</c> and
    /// <c>NodeCommandChannel</c> must not learn about files on disk.
    /// </remarks>
    internal static class SacSigner
    {
        private static readonly Logger _log = ShellLog.GetLogger("SAC");

        /// <summary>No body, which is what every hub call this Shell makes carries.</summary>
        private static readonly byte[] NoBody = Array.Empty<byte>();

        /// <summary>
        /// Computes the <c>SAC</c> header value for a request under a specific secret, pure computation
        /// with no file I/O, so it can be exercised in isolation. Returns <c>null</c> when there is
        /// no secret (unpaired), the caller drops the header rather than sending a bad one.
        /// Note that this is a low-level primitive: it assumes the caller has already resolved
        /// the correct secret. The runtime signing path resolves it internally through
        /// <see cref="ShellSacSecret.TryCurrent"/> inside <see cref="Sign"/>, so that check is
        /// automatic there. If you are calling this method directly, you are on the hook for
        /// making sure the secret is legitimate.
        /// </summary>
        public static string? HeaderFor(byte[] secret, string nonce, string method, string path, byte[]? body)
        {
            // An empty secret is treated like no secret, so no header is ever produced under a
            // zero-length key.
            if (secret == null || secret.Length == 0)
            {
                return null;
            }

            // A null body is signed exactly as an empty one.
            return SacMac.FormatHeader(nonce, SacMac.Compute(secret, nonce, method, path, body ?? NoBody));
        }

        /// <summary>
        /// Adds the signature to <paramref name="request"/>, or leaves it untouched when the
        /// Shell has no pairing to sign with.
        /// </summary>
        public static bool Sign(HttpRequestMessage request, SacIdentity identity, string path, ShellConfig config)
        {
            // When there is no pairing, the request is left without a SAC header and the caller
            // sees false.
            if (!ShellSacSecret.TryCurrent(config, out var secret) || secret == null)
            {
                return false;
            }

            var method = request.Method.Method;
            // Each call mints a new nonce, and the body is always signed as empty whatever the
            // request carries.
            var header = HeaderFor(secret, SacNonce.Mint(), method, path, NoBody);
            if (header == null)
            {
                return false;
            }

            request.Headers.Add(SacMac.HeaderName, header);
            _log.Debug("Signed {Method} {Path} to {Identity}", method, path, identity.ToString());
            return true;
        }
    }
}
