using System.Collections.Generic;
using System.Linq;

namespace ZalreRio.Core
{
    /// <summary>
    /// The prompt policy, as pure data and pure functions over it.
    /// </summary>
    public static class PromptPolicy
    {
        /// <summary>
        /// Outward-acting scopes, declared by name. A scope absent from this
        /// list is not prompted about.
        /// </summary>
        public static readonly IReadOnlyList<string> OutwardActing = new[]
        {
            "proxy:lan",
            "bridge:internet",
            "aria:input",
            "automation:wake",
            "automation:presets",
        };

        /// <summary>Tiers loud enough to reach the user.</summary>
        private static readonly string[] LoudTiers = new[] { "unsigned", "pinned" };

        public static bool IsOutwardActing(string scope)
        {
            // The comparison is ordinal and case-sensitive, so "Proxy:LAN" is not outward acting.
            // A null scope never is.
            return scope != null && OutwardActing.Contains(scope, System.StringComparer.Ordinal);
        }

        public static bool ShouldAsk(string kind, string tier, string scope, string charmId,
            string target, bool promptsEnabled)
        {
            // When promptsEnabled is false the result is false, whatever WouldAsk says.
            return promptsEnabled && WouldAsk(kind, tier, scope, charmId, target);
        }

        /// <summary>
        /// ShouldAsk without promptsEnabled: whether a prompt would be shown
        /// if prompts were on.
        /// </summary>
        public static bool WouldAsk(string kind, string tier, string scope, string charmId, string target)
        {
            if (string.IsNullOrEmpty(charmId)) return false;
            if (kind != "proc") return false;
            // A null tier passes this check; only a non-null tier outside LoudTiers suppresses the
            // prompt. For example, kind "proc", tier null, scope "proxy:lan" with a non-empty
            // charmId asks.
            if (tier != null && !LoudTiers.Contains(tier, System.StringComparer.Ordinal)) return false;
            return IsOutwardActing(scope);
        }
    }
}
