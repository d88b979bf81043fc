using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZalreRio.Core;

namespace ZalreRio.REST.Handlers
{
    /// <summary>
    /// Register response body. StatusCode drives the HTTP status; the rest is the stable
    /// machine-readable outcome the charm logs (ZALRERIO-CHARM-REG-045). externalId is shown in
    /// manage listings and lets the charm detect a reinstall.
    /// </summary>
    public class RegisterResponse
    {
        public int StatusCode { get; set; }
        /// <summary>
        /// System.Text.Json skips this property, so the registered id never reaches the response
        /// body.
        /// </summary>
        [JsonIgnore] public string RegisteredId { get; set; }

        public string CharmId { get; set; }
        /// <summary>
        /// Charms branch on Status together with GrantedScopes, which is why both are always
        /// present.
        /// </summary>
        public string Status { get; set; }
        public string ApiVersion { get; set; }
        public string ErrorCode { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// ALL FIVE keys are emitted always (e.g. "GrantedScopes": [] on a pending reply and "Ticket": null), so
        /// a charm following the contract's own shape - which iterates GrantedScopes and branches on Status - works on every reply.
        /// </summary>
        public string[] GrantedScopes { get; set; }
        /// <summary>The CHARM's bearer credential. A present value is new or rotated; grants
        /// and presence never mutate it. The host stores only a salted hash beside the ban.
        /// </summary>
        public string Ticket { get; set; }
        /// <summary>If a bearer needed secure random rotation but none was available, the response
        /// reports absence and persists this retryable marker. After upgrade, a later register
        /// call retries out-of-band without manual editing or per-command reinstall.</summary>
        public string TicketWithheld { get; set; }
        /// <summary>live reload decided this change is not per-command-safe here; restart. Empty otherwise.</summary>
        public string[] RestartRequired { get; set; }
    }

    /// <summary>
    /// Describe response: the charm's own manifest HUMAN fields (the ZALRERIO-CHARM-LOADER-007 metadata a registering
    /// charm legitimately owns - id/kind/publisher/label/icon/version) plus its host-assigned
    /// status/tier, paired with the same grants count. A loaded charm's manifest is parsed, never
    /// serialized state, so the assigned fields surface read-only beside it and manifest carry-over
    /// never assigns them (ZALRERIO-CHARM-RELOAD-042). The authoritative read for re-identification
    /// after changes.json loss (ZALRERIO-CHARM-REG-015).
    /// </summary>
    public class DescribeResponse
    {
        /// <summary>
        /// Same role as RegisterResponse.StatusCode: it selects the HTTP status of the reply.
        /// </summary>
        public int StatusCode { get; set; }

        public string ErrorCode { get; set; }
        public string Message { get; set; }
        public string Id { get; set; }
        public string Kind { get; set; }
        public string Publisher { get; set; }
        public string Version { get; set; }
        public string Status { get; set; }
        public string Tier { get; set; }
        /// <summary>
        /// Granted and requested scopes are separate arrays, so a charm can see which requests were
        /// not granted.
        /// </summary>
        public string[] GrantedScopes { get; set; }
        public string[] RequestedScopes { get; set; }
    }
}
