using System;
using System.Text;
using ZalreRio.Core;

namespace ZalreRio.REST
{
    /// <summary>
    /// Decides whether a request must authenticate. Every exemption is tested before any
    /// credential, so reordering the steps changes who gets in.
    /// </summary>
    public static class BasicAuthEvaluator
    {
        public static AuthDecision Evaluate(
            bool isEffective, bool isLocal, string pathLower, bool partyActive,
            string authHeader, string expectedHash, bool hasSacHeader = false,
            bool pairingArmed = false, bool apiKeyEffective = false, bool apiKeyValid = false,
            bool wsRestricted = false, bool ticketValid = false, bool castAllowed = false)
        {
            // Exact match on the lowercased path, so "/ws/" is not treated as the upgrade.
            bool wsUpgrade = pathLower == "/ws";

            // No credential of any kind is in play: nothing to authenticate, nothing to satisfy.
            if (!isEffective && !apiKeyEffective && !(wsUpgrade && wsRestricted))
                return AuthDecision.NotRequired;

            // Loopback always passes with no credential, in every mode, so the owner can never
            // be locked out of local management.
            if (isLocal)
                return AuthDecision.NotRequired;

            // An allowed cast credential authenticates on its own.
            if (castAllowed)
                return AuthDecision.NotRequired;

            // An unrestricted /ws upgrade ignores the master switch and the path policy, so a client
            // still reconnecting to a now-unprotected hub recovers instead of being stranded in 401.
            if (wsUpgrade && !wsRestricted)
                return AuthDecision.NotRequired;

            // While PartyMode is active, the paths exempt during a party pass without Basic auth.
            if (partyActive && Routing.PartySurface.IsExemptDuringParty(pathLower))
                return AuthDecision.NotRequired;

            // A request carrying the SAC header passes on the gated routes.
            if (hasSacHeader && SacGate.IsGatedRoute(pathLower))
                return AuthDecision.NotRequired;
            // The pairing endpoints themselves are the doorway, never their own prerequisite.
            if (pairingArmed && SacGate.IsPairingRoute(pathLower))
                return AuthDecision.NotRequired;

            // A valid API key authorizes before any Basic header is read.
            if (apiKeyValid)
                return AuthDecision.Authorized;

            // A ticket only upgrades a /ws socket, so it is checked only there. Without one, the
            // request still falls through to the Basic check below.
            if (wsUpgrade && ticketValid)
                return AuthDecision.Authorized;

            // Basic is honoured only while the master switch is on. With only API keys in effect,
            // a Basic header falls through to Challenge.
            if (isEffective && !string.IsNullOrEmpty(authHeader) && authHeader.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    // Six is the length of "Basic ". Only a malformed Base64 body throws here.
                    string decoded = Encoding.UTF8.GetString(Convert.FromBase64String(authHeader.Substring(6).Trim()));
                    int colon = decoded.IndexOf(':');
                    // The user name is ignored: only the text after the first colon is hashed, or
                    // the whole value when there is no colon. "u:pa:ss" compares "pa:ss".
                    string inputHash = BasicAuthCredential.Hash(colon >= 0 ? decoded.Substring(colon + 1) : decoded);
                    if (BasicAuthCredential.ConstantTimeEquals(inputHash, expectedHash))
                        return AuthDecision.Authorized;
                }
                catch (FormatException)
                {
                    // Fail closed -- a malformed credential is unauthenticated.
                }
            }

            // Anything reaching here is challenged, including a key-only hub presented with no
            // valid key.
            return AuthDecision.Challenge;
        }
    }
}
