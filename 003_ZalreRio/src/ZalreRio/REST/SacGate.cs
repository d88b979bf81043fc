/*
 * Decides whether REST calls to a small set of sensitive routes carry a valid signed header, and
 * turns that result into outcomes for the open-settings route. Paths are compared ignoring case
 * after an optional version prefix is removed, so prefixed and bare forms both match. Evaluate
 * checks the header against the paired secret and a nonce book. MustRefuse turns its decision into
 * a refusal rule for remote callers, and EvaluateOpenSettings combines the two.
 */
using System;
using PRIVIVIK;

namespace ZalreRio.REST
{
    public static class SacGate
    {
        public enum OpenSettingsOutcome
        {
            Allowed,
            Forbidden,
            SacRequired,
            SacInvalid,
            Disabled
        }

        public const string RequiredCode = "SAC_REQUIRED";
        public const string InvalidCode = "SAC_INVALID";

        private const string VersionPrefix = "/api/v1";

        public const string OpenSettingsRoute = "/system/open-settings";
        public const string ExitRoute = "/app/exit";
        public const string RestartRoute = "/app/restart";
        public const string CastStatusRoute = "/system/events/caststatus";
        public const string QueueProjectionRoute = "/queue/projection";

        public const string PairRoute = "/system/sac/pair";

        /// <summary>
        /// IsGatedRoute tests against this list; the pairing route is not in it and is matched only
        /// by IsPairingRoute.
        /// </summary>
        public static readonly string[] GatedRoutes = new string[]
        {
            OpenSettingsRoute,
            ExitRoute,
            RestartRoute,
            CastStatusRoute,
            QueueProjectionRoute
        };

        internal static readonly byte[] EmptyBody = new byte[0];

        public static bool IsPairingRoute(string path)
        {
            if (String.IsNullOrEmpty(path)) return false;
            return String.Equals(StripVersionPrefix(path), PairRoute, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsGatedRoute(string path)
        {
            if (String.IsNullOrEmpty(path)) return false;
            String rest = StripVersionPrefix(path);
            foreach (String route in GatedRoutes)
                if (String.Equals(rest, route, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        /// <summary>
        /// The prefix is removed only at the start and compared ignoring case: "/API/v1/app/exit"
        /// becomes "/app/exit", and a path without the prefix comes back unchanged.
        /// </summary>
        private static string StripVersionPrefix(string path)
        {
            if (!path.StartsWith(VersionPrefix, StringComparison.OrdinalIgnoreCase)) return path;
            return path.Substring(VersionPrefix.Length);
        }

        public static SacDecision Evaluate(String header, String method, String path,
                                           byte[] body, byte[] secret,
                                           SacNonceBook nonces, DateTimeOffset now)
        {
            // Checks run in order: no secret gives NotPaired, no header gives Required, then
            // header format, nonce book and MAC. The nonce is consumed last, only after the MAC
            // verifies, so a request that fails verification never reaches TryConsume. A null body
            // is verified as empty.
            if (secret == null || secret.Length == 0) return SacDecision.NotPaired;
            if (String.IsNullOrEmpty(header)) return SacDecision.Required;

            String mac, ts;
            if (!SacMac.TryParseHeader(header, out mac, out ts)) return SacDecision.Invalid;
            if (nonces == null) return SacDecision.Invalid;
            if (!SacMac.Verify(secret, ts, mac, method, path, body ?? EmptyBody)) return SacDecision.Invalid;
            if (!nonces.TryConsume(mac, now)) return SacDecision.Invalid;
            return SacDecision.Valid;
        }

        public static bool MustRefuse(bool isLocal, bool headerPresented, SacDecision decision)
        {
            // Only remote callers that sent a header and did not get Valid are refused here. A
            // remote caller with no header is left to the caller's handling of Required or
            // NotPaired.
            return !isLocal && headerPresented && decision != SacDecision.Valid;
        }

        public static OpenSettingsOutcome EvaluateOpenSettings(bool isLocal, bool disableOpenSettings,
                                                               bool headerPresented, SacDecision sac)
        {
            // Local callers skip the signature checks and meet only the disable flag. Example: a
            // remote call with a header and a NotPaired decision gets SacInvalid through
            // MustRefuse, not Forbidden.
            if (!isLocal)
            {
                if (MustRefuse(isLocal, headerPresented, sac))
                    return OpenSettingsOutcome.SacInvalid;

                switch (sac)
                {
                    case SacDecision.NotPaired: return OpenSettingsOutcome.Forbidden;
                    case SacDecision.Required: return OpenSettingsOutcome.SacRequired;
                    case SacDecision.Invalid: return OpenSettingsOutcome.SacInvalid;
                }
            }

            // A remote Valid decision falls through the switch to here, so the disable flag
            // applies to every caller that reaches this point.
            if (disableOpenSettings) return OpenSettingsOutcome.Disabled;
            return OpenSettingsOutcome.Allowed;
        }
    }
}
