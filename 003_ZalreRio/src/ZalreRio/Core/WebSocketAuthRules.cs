namespace ZalreRio.Core
{
    /// <summary>
    /// The one place that decides how much of the websocket authorisation stands — deriving it,
    /// naming it, and describing it, so every reader gets the same answer about which setting
    /// governs.
    /// </summary>
    /// <remarks>
    /// <para>The stored authorisation choice only takes effect when remote connections are
    /// allowed and the access profile is the shared network one; under any other network choice
    /// the authorisation resolves to clear, whatever is stored.</para>
    /// </remarks>
    public static class WebSocketAuthRules
    {
        /// <summary>
        /// What the hub will require of a websocket, given the network choice, the access
        /// profile, and the authorisation choice as stored. Clear unless all three point one way.
        /// </summary>
        public static WebSocketAuthMode Resolve(bool allowRemoteConnections, NetworkAccessProfile? profile, WebSocketAuthMode stored)
        {
            // Refusing remote connections wins over everything else, including a stored
            // Restricted.
            if (!allowRemoteConnections) return WebSocketAuthMode.Clear;
            // A null profile also lands here: it never equals SharedLan, so it resolves to Clear.
            if (profile != NetworkAccessProfile.SharedLan) return WebSocketAuthMode.Clear;
            // Only an explicit Clear stays clear. Any other stored value, including one added to
            // the enum later, becomes Restricted.
            return stored == WebSocketAuthMode.Clear ? WebSocketAuthMode.Clear : WebSocketAuthMode.Restricted;
        }

        /// <summary>
        /// With no settings at all, the answer is Clear, the same as an unanswered network choice.
        /// </summary>
        public static WebSocketAuthMode Resolve(HubSettings settings)
            => settings == null
                ? WebSocketAuthMode.Clear
                : Resolve(settings.AllowRemoteConnections, settings.AccessProfile, settings.WebSocketAuth);

        /// <summary>The settings-document string: "clear" or "restricted".</summary>
        public static string Name(WebSocketAuthMode resolved)
            => resolved == WebSocketAuthMode.Restricted ? "restricted" : "clear";

        /// <summary>The reader-facing description of the resolved authorisation.</summary>
        public static string Describe(WebSocketAuthMode resolved)
            => resolved == WebSocketAuthMode.Restricted
                ? "Require a ticket or key"
                : "Open";

        /// <summary>
        /// Whether the stored authorisation choice takes effect under the network choice that is
        /// answered now. False for every other boundary, whatever it stores.
        /// </summary>
        public static bool StoredValueApplies(bool allowRemoteConnections, NetworkAccessProfile? profile)
            => allowRemoteConnections && profile == NetworkAccessProfile.SharedLan;

        /// <summary>
        /// The shape that refuses every non-loopback socket: restricted, with neither accepted
        /// credential in force, so there is nothing a remote caller could present.
        /// </summary>
        public static bool RefusesEveryRemoteSocket(WebSocketAuthMode resolved, bool basicEffective, bool apiKeyEffective)
            => resolved == WebSocketAuthMode.Restricted && !basicEffective && !apiKeyEffective;
    }
}
