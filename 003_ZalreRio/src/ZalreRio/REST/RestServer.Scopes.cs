/*
 * Implements the CheckScopes hook that Pipeline runs after the access profile gate. It collects
 * the header ticket, the query ticket and the verb header and asks ScopeGate for a decision. When
 * the only failure is a scope not yet granted, RuntimeGrantPrompt decides again. Any refusal that
 * remains is logged, answered with the decision's status and code, and reported back through the
 * refused flag.
 */
using System;
using ZalreRio.Core;
using ZalreRio.REST.Handlers;

namespace ZalreRio.REST
{
    // A charm's ticket or verb header is held to its granted scopes; a scope not yet
    // granted may be asked for at the desktop (RuntimeGrantPrompt) before the refusal stands.
    public sealed partial class RestServer
    {
        public const int GrantPromptTimeoutMs = 30000;
        /// <summary>
        /// One nonce book per server instance, shared by every request that carries a verb header.
        /// </summary>
        private readonly VerbNonceBook _verbNonces = new VerbNonceBook();

        partial void CheckScopes(System.Net.HttpListenerRequest request, System.Net.HttpListenerResponse response, string pathLower, bool isLocal, ref bool refused)
        {
            string folder = CharmsFolder;
            string ticket = request.Headers["X-ZalreRio-Ticket"];
            string queryTicket = request.QueryString["ticket"];
            // Looks charms up by ticket digest in the charms folder read once for this request.
            Func<string, CharmManifest> byDigest = digest => CharmRegistry.FindByTicketDigest(folder, digest);
            var decision = ScopeGate.Decide(pathLower, request.HttpMethod, ticket, queryTicket, isLocal, Settings.HubId, byDigest,
                DateTime.UtcNow, RuntimeAllowances.Shared, null, request.Headers[VerbNonceBook.HeaderName], _verbNonces,
                id => CharmRegistry.TryGet(folder, id));
            // Only the "not-granted" state reaches the desktop prompt; every other refusal stands
            // at once. The prompt may hold this request for up to GrantPromptTimeoutMs (30000 ms).
            if (!decision.Allow && decision.State == "not-granted")
                decision = RuntimeGrantPrompt.AskAndReDecide(decision, pathLower, request.HttpMethod, ticket, queryTicket, isLocal,
                    Settings, byDigest, RuntimeAllowances.Shared, null, GrantPromptTimeoutMs, Log);
            if (decision.Allow) return;
            Log.Info("Charm {CharmId} refused on {Path}: {Code}", decision.CharmId, pathLower, decision.ErrorCode);
            ResponseHelper.SendError(response, decision.StatusCode, decision.ErrorCode, decision.Message);
            // Pipeline checks this flag and returns without running the route's handler.
            refused = true;
        }
    }
}
