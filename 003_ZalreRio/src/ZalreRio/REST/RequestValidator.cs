using System;
using System.Collections.Generic;
using System.Net;
using ZalreRio.REST.Handlers;

namespace ZalreRio.REST
{
    /// <summary>
    /// Turns a refusal from the scope gate into a user prompt when policy says the user would be
    /// asked. It only ever returns the original refusal, a refusal with a different message, or a
    /// fresh gate decision.
    /// </summary>
    public static class RuntimeGrantPrompt
    {
        /// <summary>
        /// With no settings, hubId is null and prompts count as enabled, so the caller can still be
        /// asked.
        /// </summary>
        public static ScopeDecision AskAndReDecide(ScopeDecision refusal, string pathLower, string method, string ticketHeader, string queryTicket, bool isLocal, ZalreRio.Core.HubSettings settings, Func<string, ZalreRio.Core.CharmManifest> resolveByDigest, ZalreRio.Core.RuntimeAllowances allowances, string target, int timeoutMs, ZalreRio.Core.Logger logger, DateTime? nowUtc = null)
        {
            return AskAndReDecide(refusal, pathLower, method, ticketHeader, queryTicket, isLocal,
                                  settings == null ? null : settings.HubId,
                                  resolveByDigest, allowances, target, timeoutMs,
                                  settings == null || settings.RuntimePromptsEnabled,
                                  logger, nowUtc);
        }

        /// <summary>
        /// When a refused call would have been answered by asking the user, raise the
        /// prompt and return the decision for what was approved. In every other case
        /// the refusal is returned unchanged, with no UI and no delay.
        /// </summary>
        public static ScopeDecision AskAndReDecide(ScopeDecision refusal, string pathLower, string method, string ticketHeader, string queryTicket, bool isLocal, string hubId, Func<string, ZalreRio.Core.CharmManifest> resolveByDigest, ZalreRio.Core.RuntimeAllowances allowances, string target, int timeoutMs, bool promptsEnabled, ZalreRio.Core.Logger logger, DateTime? nowUtc = null)
        {
            try
            {
                // Only local callers can be prompted. A null refusal comes straight back as null.
                if (!isLocal || allowances == null || refusal == null) return refusal;

                // The Charm is found by the digest of the ticket header. An unknown digest, or a
                // Charm with no registration, keeps the refusal.
                var charm = resolveByDigest(ZalreRio.Core.CharmTicket.Digest(ticketHeader));
                if (charm == null || charm.Registration == null) return refusal;

                var capability = refusal.Capability;
                // Refusals that the policy would never put to the user, such as other tiers or
                // capabilities, leave here untouched.
                if (!ZalreRio.Core.PromptPolicy.WouldAsk(charm.ResolvedKind, charm.Registration.Tier,
                                                      capability, charm.Id, target))
                {
                    return refusal;
                }

                // Before any of the asking machinery. With prompts off, an absent Shell must
                // not later store a NotAsked named "not present", which nothing distinguishes
                // from "the user said no". Nobody was asked, so nothing is remembered.
                if (!ZalreRio.Core.PromptPolicy.ShouldAsk(charm.ResolvedKind, charm.Registration.Tier,
                                                        capability, charm.Id, target, promptsEnabled))
                {
                    return PromptsOff(refusal, allowances, charm.Id, capability, target, logger,
                                      nowUtc ?? DateTime.UtcNow);
                }

                var now = nowUtc ?? DateTime.UtcNow;
                // A prior answer settles this without dialling out, and a Charm whose tier
                // changed since it was given concedes nothing of what it was given against.
                if (allowances.HasAnswer(charm.Id, capability, target, now, charm.Registration.TicketDigest))
                {
                    return refusal;
                }

                // Only one ask per Charm and capability can be open at a time. Every successful
                // TryBeginAsk must be paired with EndAsk.
                if (!allowances.TryBeginAsk(charm.Id, capability))
                {
                    // The common case: a Charm that connects over and over, and a delegate
                    // that takes a while to come back. One dialog, many callers.
                    if (logger != null)
                        logger.Debug("A prompt for {Capability} on {CharmId} is already on screen; this call is refused rather than parked behind it.",
                            capability, charm.Id);
                    return refusal;
                }

                try
                {
                    return Ask(refusal, pathLower, method, ticketHeader, queryTicket, isLocal, hubId,
                               resolveByDigest, allowances, target, timeoutMs, logger, charm, capability,
                               nowUtc);
                }
                finally
                {
                    // Runs even when Ask throws. Without it the slot would stay taken and every
                    // later call for this pair would be refused here.
                    allowances.EndAsk(charm.Id, capability);
                }
            }
            catch (Exception ex)
            {
                // A prompt that cannot be raised must not turn a refusal into an accident, and
                // it must not take the listener down.
                if (logger != null) logger.Warn("Runtime grant prompt failed: {Error}", ex.Message);
                // Any failure, including one thrown by resolveByDigest or the policy checks,
                // collapses to the refusal.
                return refusal;
            }
        }

        private static ScopeDecision Ask(ScopeDecision refusal, string pathLower, string method, string ticketHeader, string queryTicket, bool isLocal, string hubId, Func<string, ZalreRio.Core.CharmManifest> resolveByDigest, ZalreRio.Core.RuntimeAllowances allowances, string target, int timeoutMs, ZalreRio.Core.Logger logger, ZalreRio.Core.CharmManifest charm, string capability, DateTime? nowUtc)
        {
            Core.Capability known;
            // The return value is ignored. For a capability outside the known set, known stays
            // null and the dialog gets no name or agreeing text.
            Core.Capabilities.TryGet(capability, out known);

            var request = new ZalreRio.Core.GrantPromptRequest
            {
                CharmId       = charm.Id,
                CharmLabel    = string.IsNullOrEmpty(charm.Label) ? charm.Id : charm.Label,
                Tier          = charm.Registration.Tier,
                Capability    = capability,
                CapabilityName = known == null ? null : known.Name,
                Agreeing      = known == null ? null : known.Agreeing,
                Rationale     = ZalreRio.Core.ScopeRationales.For(charm, capability),
                Target        = target,
                Nonce         = ZalreRio.Core.GrantPrompt.NewNonce(),
                TimeoutMs     = timeoutMs
            };

            if (logger != null)
                logger.Info("Runtime grant prompt raised: {CharmId} ({Tier}) wants {Capability} for {Method} {Path}",
                    charm.Id, charm.Registration.Tier, capability, method, pathLower);

            var outcome = ZalreRio.Core.GrantPrompt.Ask(request);

            if (logger != null)
                logger.Info("Runtime grant prompt for {CharmId} on {Capability}: {Outcome}",
                    charm.Id, capability, outcome);

            // Remembered before anything else, and for the whole process rather than for one
            // connection. A Charm framework connects afresh for each command, so an answer
            // kept only on the connection that asked would never be an answer.
            allowances.Remember(charm.Id, capability, target, outcome, nowUtc ?? DateTime.UtcNow,
                                charm.Registration.TicketDigest);

            // Trusted does not mean allowed here. The gate runs again over the allowances that now
            // hold the answer, so the result follows the same rules as the first call.
            if (outcome == ZalreRio.Core.GrantPromptOutcome.Trusted)
            {
                return ReDecide(pathLower, method, ticketHeader, queryTicket, isLocal, hubId,
                                resolveByDigest, allowances, target);
            }

            if (outcome == ZalreRio.Core.GrantPromptOutcome.NotAsked)
            {
                // No Shell to be seen. Stays closed, but not as "the user said no": they were
                // never asked, and nothing was put in front of anyone.
                if (logger != null)
                    logger.Info("Nobody could be asked about {Capability} for {CharmId}: no Shell on this machine to show the prompt. Grant it in ZalreRio settings, Charm Manager tab.",
                        capability, charm.Id);
                // Copies every field of the refusal and changes only the message. Allow stays
                // false.
                return new ScopeDecision
                {
                    Allow      = false,
                    StatusCode = refusal.StatusCode,
                    ErrorCode  = refusal.ErrorCode,
                    State      = refusal.State,
                    Capability = refusal.Capability,
                    CharmId    = refusal.CharmId,
                    Message    = "Capability '" + capability + "' is not granted, and no ZalreRio Shell on this machine could show the prompt, so nobody was asked. Grant it in ZalreRio settings, Charm Manager tab."
                };
            }

            // Every other outcome returns the refusal exactly as it arrived.
            return refusal;
        }

        /// <summary>
        /// With prompts off, the answer to an Ask-tier call is the old answer, and the user
        /// is being told why. Stays closed, nothing raised, and what is remembered says what
        /// happened rather than "the user said no".
        /// </summary>
        private static ScopeDecision PromptsOff(ScopeDecision refusal, ZalreRio.Core.RuntimeAllowances allowances,
            string charmId, string capability, string target, ZalreRio.Core.Logger logger, DateTime nowUtc)
        {
            // An answer already on record is never overwritten by a prompts-off NotAsked.
            if (allowances.HasAnswer(charmId, capability, target, nowUtc, null))
                return refusal;

            // Keyed by Charm and capability only. No target or ticket digest is stored with it.
            allowances.RememberNotAsked(charmId, capability, nowUtc, "prompts-off");

            if (logger != null)
                logger.Info("Nobody was asked about {Capability} for {CharmId}: runtime prompts are off, so the answer is not now. Turn \"Show runtime prompts\" back on, or grant the capability, in ZalreRio settings, Charm Manager tab.",
                    capability, charmId);
            return refusal;
        }

        private static ScopeDecision ReDecide(string pathLower, string method, string ticketHeader, string queryTicket, bool isLocal, string hubId, Func<string, ZalreRio.Core.CharmManifest> resolveByDigest, ZalreRio.Core.RuntimeAllowances allowances, string target)
        {
            // A full, fresh pass through the gate, so nothing from the first decision carries
            // over.
            return ScopeGate.Decide(pathLower, method, ticketHeader, queryTicket, isLocal, hubId,
                                    resolveByDigest, null, allowances, target);
        }
    }
    /// <summary>
    /// Small, allocation-conscious request-body validation helpers shared by REST
    /// handlers. Codifies the read-body / required-field Send400-with-field-name
    /// pattern, and preserves the lenient semantics of each call site.
    /// </summary>
    public static class RequestValidator
    {
        /// <summary>
        /// Read the request body as a JSON dictionary and validate it is parseable.
        /// Returns true on success; on failure it has already sent the appropriate
        /// 400 and returns false.
        ///
        /// Error branches:
        ///   - InvalidOperationException -> 400, message surfaced
        ///   - any other parse exception -> 400 "Invalid JSON: ..."
        /// </summary>
        public static bool TryReadBody(
            HttpListenerRequest request,
            HttpListenerResponse response,
            out Dictionary<string, object> body)
        {
            // body stays null on every path that returns false.
            body = null;
            try
            {
                body = ResponseHelper.ReadJson<Dictionary<string, object>>(request);
                // A body that parses to null is reported as missing, not as invalid JSON.
                if (body == null)
                {
                    ResponseHelper.SendError(response, 400, "INVALID_REQUEST",
                        "Missing request body");
                    return false;
                }
                return true;
            }
            catch (InvalidOperationException ex)
            {
                ResponseHelper.SendError(response, 400, "INVALID_REQUEST", ex.Message);
                return false;
            }
            catch (Exception ex)
            {
                ResponseHelper.SendError(response, 400, "INVALID_REQUEST",
                    "Invalid JSON: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Lenient required-field check by key presence. `ContainsKey` (not
        /// `TryGetValue`) is used so an explicitly-null JSON value still satisfies
        /// the required check and can be handled at the call site. Sends 400 with
        /// `Missing required field: '&lt;name&gt;'` when absent. Returns true when present.
        /// </summary>
        public static bool RequireField(
            Dictionary<string, object> body,
            string fieldName,
            HttpListenerResponse response)
        {
            // A null body is reported as a missing field, not as a missing body.
            if (body == null || !body.ContainsKey(fieldName))
            {
                ResponseHelper.SendError(response, 400, "INVALID_REQUEST",
                    "Missing required field: '" + fieldName + "'");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Lenient required-field check over multiple keys. Uses `ContainsKey` (not
        /// `TryGetValue`), so an explicitly null JSON value still satisfies the
        /// check. Sends 400 listing the missing field names.
        /// </summary>
        public static bool RequireFields(
            Dictionary<string, object> body,
            HttpListenerResponse response,
            params string[] fieldNames)
        {
            // An empty list of names is refused with the same message as a missing body, even when
            // a body is present.
            if (body == null || fieldNames == null || fieldNames.Length == 0)
            {
                ResponseHelper.SendError(response, 400, "INVALID_REQUEST", "Missing request body");
                return false;
            }
            // Every absent name is gathered so one response lists them all. For example, checking
            // a, b and c with b and c absent gives "Missing required fields: 'b', 'c'".
            var missing = new List<string>();
            foreach (var name in fieldNames)
            {
                if (!body.ContainsKey(name))
                    missing.Add(name);
            }
            if (missing.Count > 0)
            {
                var quoted = string.Join(", ", missing.ConvertAll(f => "'" + f + "'"));
                var msg = missing.Count == 1
                    ? "Missing required field: " + quoted
                    : "Missing required fields: " + quoted;
                ResponseHelper.SendError(response, 400, "INVALID_REQUEST", msg);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Required-field check that also converts the value to the requested type,
        /// casting directly when it already has that type and otherwise going
        /// through Convert.ChangeType.
        /// </summary>
        public static bool TryGetRequired<T>(
            Dictionary<string, object> body,
            string fieldName,
            HttpListenerResponse response,
            out T value)
        {
            value = default(T);
            // RequireField has already sent the 400, so nothing more is written.
            if (!RequireField(body, fieldName, response)) return false;

            try
            {
                object val = body[fieldName];
                if (val == null)
                {
                    // default(T) is null only for reference types and Nullable<T>. For those, a
                    // JSON null is accepted; for int, bool and the like it is a 400.
                    if (default(T) == null)
                    {
                        value = default(T);
                        return true;
                    }
                    ResponseHelper.SendError(response, 400, "INVALID_REQUEST",
                        "Field '" + fieldName + "' cannot be null");
                    return false;
                }

                if (val is T)
                {
                    value = (T)val;
                    return true;
                }

                // A JSON deserializer can hand the value back as a different
                // numeric boxed type from the one the caller wants.
                value = (T)Convert.ChangeType(val, typeof(T));
                return true;
            }
            catch (InvalidCastException)
            {
                // This is where ChangeType lands for a value that cannot convert at all, such as a
                // nested object or array asked for as a number.
                ResponseHelper.SendError(response, 400, "INVALID_REQUEST",
                    "Field '" + fieldName + "' has invalid type. Expected: " + typeof(T).Name);
                return false;
            }
            catch (FormatException)
            {
                // A string that does not parse, for example "abc" asked for as int, ends here.
                ResponseHelper.SendError(response, 400, "INVALID_REQUEST",
                    "Field '" + fieldName + "' has invalid format for type " + typeof(T).Name);
                return false;
            }
            catch (Exception ex)
            {
                // Overflow ends here. For example, 3000000000 arriving as a long and asked for as
                // int gives "Cannot convert field".
                ResponseHelper.SendError(response, 400, "INVALID_REQUEST",
                    "Cannot convert field '" + fieldName + "': " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Optional-field semantics for handlers that don't have their own lenient
        /// helper: missing key or null value returns the caller-supplied default;
        /// any conversion exception still produces the standard 400.
        /// </summary>
        public static bool TryGetOptional<T>(
            Dictionary<string, object> body,
            string fieldName,
            T defaultValue,
            HttpListenerResponse response,
            out T value)
        {
            // On a failed conversion value is never reassigned, so the caller still holds
            // defaultValue.
            value = defaultValue;
            // A missing key, or no body at all, is success with the default, and nothing is sent.
            if (body == null || !body.ContainsKey(fieldName)) return true;

            try
            {
                object val = body[fieldName];
                if (val == null)
                {
                    // Unlike TryGetRequired, an explicit null also yields the default, even for
                    // value types.
                    value = defaultValue;
                    return true;
                }
                if (val is T)
                {
                    value = (T)val;
                    return true;
                }
                value = (T)Convert.ChangeType(val, typeof(T));
                return true;
            }
            catch (Exception ex)
            {
                // Every conversion failure gets the same message shape, with no separate text for
                // type, format or overflow.
                ResponseHelper.SendError(response, 400, "INVALID_REQUEST",
                    "Cannot convert field '" + fieldName + "': " + ex.Message);
                return false;
            }
        }
    }
}
