using System;
using System.Collections.Generic;
using System.Net;
using System.Text.Json;

namespace PRIVIVIK
{
    /// <summary>
    /// Which source supplied LocalRestPort for a plan.
    /// </summary>
    public enum LocalRestPortSource
    {
        /// <summary>
        /// The plugin's configured REST port.
        /// </summary>
        PluginConfig,

        /// <summary>
        /// The Shell's configured port, used only for a loopback target.
        /// </summary>
        ShellConfig,

        /// <summary>
        /// The ordinary fresh default, 8080.
        /// </summary>
        Default,

        /// <summary>
        /// No configured source is usable for a remote target. Port is zero.
        /// </summary>
        Probe,

        /// <summary>
        /// Resolve never returns this value or the two Rollback values below it.
        /// </summary>
        RollbackLastFinalized,

        RollbackLkg,

        RollbackFloor,
    }

    /// <summary>
    /// Immutable port selection: the chosen source and port, whether the Shell
    /// target is remote, and the ordered candidate list.
    /// </summary>
    public readonly struct LocalRestPortPlan
    {
        public LocalRestPortSource Source { get; }

        /// <summary>
        /// Selected port. Zero when Source is Probe.
        /// </summary>
        public int Port { get; }

        public bool ShellTargetIsRemote { get; }

        /// <summary>
        /// Priority order, no duplicates, no value at or below zero, at most MaxCandidates entries.
        /// Port equals Candidates[0] for every source Resolve returns except Probe.
        /// </summary>
        public int[] Candidates { get; }

        internal LocalRestPortPlan(
            LocalRestPortSource source, int port, bool remote, int[] candidates)
        {
            Source = source;
            Port = port;
            ShellTargetIsRemote = remote;
            Candidates = candidates;
        }
    }

    public static class LocalRestPort
    {
        /// <summary>
        /// Ordinary default, and the first member of the port ladder.
        /// </summary>
        public const int DefaultPort = 8080;

        /// <summary>
        /// Maximum number of candidates in a plan, configured and ladder ports together.
        /// </summary>
        public const int MaxCandidates = 4;

        /// <summary>
        /// True for a blank host, <c>localhost</c>, or a loopback IP literal
        /// (brackets allowed).
        /// </summary>
        public static bool IsLoopback(string host)
        {
            // A missing host counts as the local machine, so Resolve will then consider the
            // Shell's port.
            if (string.IsNullOrWhiteSpace(host)) return true;

            // Brackets are stripped so an IPv6 literal such as "[::1]" parses like "::1".
            var trimmed = host.Trim().Trim('[', ']');
            if (string.Equals(trimmed, "localhost", StringComparison.OrdinalIgnoreCase))
                return true;

            // Any 127.x.x.x address and ::1 count, not only 127.0.0.1.
            return IPAddress.TryParse(trimmed, out var address)
                && IPAddress.IsLoopback(address);
        }

        /// <summary>
        /// Builds the plan. Candidates are kept in priority order with stable
        /// de-duplication: plugin port, then (loopback only) Shell port, then the
        /// port ladder, up to <see cref="MaxCandidates"/>.
        /// </summary>
        public static LocalRestPortPlan Resolve(
            string shellHost, int? shellPort, int? pluginRestPort)
        {
            bool remote = !IsLoopback(shellHost);
            var candidates = new List<int>();

            // Added first so the plugin's port always heads the list when it is set.
            Add(pluginRestPort, candidates);

            // The Shell's configured port counts only for a loopback target.
            if (!remote)
                Add(shellPort, candidates);

            // The ladder fills the remaining slots. For example, plugin 9000 with a loopback Shell
            // on 8080 gives 9000, 8080, 8082, 8084, because the ladder's 8080 is a duplicate and
            // is skipped.
            foreach (var pair in PortLadder.CandidatePairs())
            {
                // Stops walking the ladder once the list is full; Add enforces the same cap.
                if (candidates.Count >= MaxCandidates) break;
                Add(pair.RestPort, candidates);
            }

            // The plugin port wins over the Shell port whether the target is local or remote. As
            // in Add, a value of zero or below counts as unset.
            if (pluginRestPort is int fromPlugin && fromPlugin > 0)
                return new LocalRestPortPlan(
                    LocalRestPortSource.PluginConfig,
                    fromPlugin,
                    remote,
                    candidates.ToArray());

            // Reached only when no usable plugin port exists, so the Shell port is Candidates[0]
            // here.
            if (!remote && shellPort is int fromShell && fromShell > 0)
                return new LocalRestPortPlan(
                    LocalRestPortSource.ShellConfig,
                    fromShell,
                    remote,
                    candidates.ToArray());

            // A remote target with no plugin port has nothing configured to use. Port stays zero
            // and the candidates are ladder ports only: 8080, 8082, 8084, 8086.
            if (remote)
                return new LocalRestPortPlan(
                    LocalRestPortSource.Probe,
                    port: 0,
                    remote: true,
                    candidates.ToArray());

            // Loopback with no usable configured port. Candidates were empty before the ladder, so
            // 8080 is also Candidates[0].
            return new LocalRestPortPlan(
                LocalRestPortSource.Default,
                DefaultPort,
                remote: false,
                candidates.ToArray());
        }

        private static void Add(int? p, List<int> candidates)
        {
            // The cap applies to configured ports too, not only to ladder ports.
            if (candidates.Count >= MaxCandidates) return;
            // Null, zero and negative values count as absent. A repeated value keeps the position
            // of its first occurrence.
            if (p is int value
                && value > 0
                && !candidates.Contains(value))
                candidates.Add(value);
        }
    }

    /// <summary>
    /// Expected(8080) is 8081, which matches every ladder pair. ShouldWarn is false for any remote
    /// host, whatever its ports.
    /// </summary>
    public static class SmtcPortConvention
    {
        /// <summary>
        /// SMTC is always REST + 1.
        /// </summary>
        public static int Expected(int restPort) => restPort + 1;

        /// <summary>
        /// Warns only for a loopback configuration whose SMTC port is not REST + 1.
        /// </summary>
        public static bool ShouldWarn(string shellHost, int restPort, int smtcPort)
            => LocalRestPort.IsLoopback(shellHost)
               && smtcPort != Expected(restPort);
    }

    /// <summary>
    /// Structural identity decoder for the ping answer. Free of IO, so it can be
    /// tested without a live listener.
    /// </summary>
    public static class PingIdentity
    {
        /// <summary>What a real hub reports as its service.</summary>
        public const string HubService = "ZalreRio";

        /// <summary>What the Shell stand-in answer reports instead.</summary>
        public const string ShellService = "ZalreRio.Shell";

        /// <summary>
        /// True when the answer looks like a real hub: the hub service name
        /// (top-level or nested under <c>data</c>) and no stand-in flag.
        /// Malformed, empty, or non-object input answers false; this never throws.
        /// </summary>
        public static bool IsZalrerio(string json)
        {
            // Blank input answers false without parsing.
            if (string.IsNullOrWhiteSpace(json)) return false;
            try
            {
                // The using releases the document's pooled buffers.
                using var doc = JsonDocument.Parse(json);
                return HasZalrerioService(doc.RootElement) && !HasStandInFlag(doc.RootElement);
            }
            catch
            {
                // Malformed JSON and any other parse failure end here, which keeps the
                // never-throws promise.
                return false;
            }
        }

        /// <summary>
        /// True when the answer carries the stand-in flag — top-level
        /// <c>standIn</c> or <c>data.standIn</c> set to true.
        /// </summary>
        public static bool IsStandIn(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return false;
            try
            {
                using var doc = JsonDocument.Parse(json);
                return HasStandInFlag(doc.RootElement);
            }
            catch
            {
                return false;
            }
        }

        private static bool HasStandInFlag(JsonElement el)
        {
            // An array, string or other non-object root carries no flag.
            if (el.ValueKind != JsonValueKind.Object) return false;
            // Only a JSON true counts. The string "true" and the number 1 do not.
            if (el.TryGetProperty("standIn", out var flat)
                && flat.ValueKind == JsonValueKind.True)
                return true;
            // standIn is looked for one level down only, unlike HasService, which follows data at
            // any depth.
            return el.TryGetProperty("data", out var inner)
                   && inner.ValueKind == JsonValueKind.Object
                   && inner.TryGetProperty("standIn", out var standIn)
                   && standIn.ValueKind == JsonValueKind.True;
        }

        /// <summary>
        /// True when the answer reports the Shell service name, top-level or
        /// nested under <c>data</c>.
        /// </summary>
        public static bool IsShell(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return false;
            try
            {
                using var doc = JsonDocument.Parse(json);
                return HasService(doc.RootElement, ShellService);
            }
            catch
            {
                return false;
            }
        }

        private static bool HasZalrerioService(JsonElement el) => HasService(el, HubService);

        /// <summary>
        /// Matching is ordinal and case-sensitive, so "zalrerio" does not match. Nesting is
        /// followed at any depth: {"data":{"data":{"service":"ZalreRio"}}} matches.
        /// </summary>
        private static bool HasService(JsonElement el, string expected)
        {
            if (el.ValueKind == JsonValueKind.Object)
            {
                if (el.TryGetProperty("service", out var flat)
                    && flat.ValueKind == JsonValueKind.String
                    && string.Equals(flat.GetString(), expected, StringComparison.Ordinal))
                    return true;
                // A top-level service that does not match falls through to data.
                if (el.TryGetProperty("data", out var inner))
                    return HasService(inner, expected);
            }
            return false;
        }
    }
}
