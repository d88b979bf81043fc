/*
 * Limits each client address with a queue of the times of its recent allowed actions, one
 * dictionary for reactions and one for votes, checked against a one-minute sliding window.
 * GetClientIp gives the key, AllowReaction or AllowVote checks and records, and
 * SendRateLimitResponse writes the 429.
 */
using System;
using System.Collections.Generic;
using System.Net;
using ZalreRio.Core;
using ZalreRio.REST.Handlers;

namespace ZalreRio.REST
{
    /// <summary>Per-client budgets for party reactions and influence votes over a sliding minute.</summary>
    public sealed class RateLimiter
    {
        public const int ReactionsPerMinute = 10;
        public const int VotesPerMinute = 20;
        private static readonly TimeSpan Window = TimeSpan.FromMinutes(1);
        private readonly object _gate = new object();
        private readonly Dictionary<string, Queue<DateTime>> _reactions = new Dictionary<string, Queue<DateTime>>();
        private readonly Dictionary<string, Queue<DateTime>> _votes = new Dictionary<string, Queue<DateTime>>();
        private readonly Func<DateTime> _utcNow;

        public RateLimiter(Func<DateTime> utcNow = null) { _utcNow = utcNow ?? (() => DateTime.UtcNow); }

        /// <summary>
        /// Without a remote endpoint the key is the empty string, the same bucket a null ip falls
        /// into in Allow.
        /// </summary>
        public string GetClientIp(HttpListenerRequest request)
            => request?.RemoteEndPoint == null ? "" : ClientAccessRules.Canonical(request.RemoteEndPoint.Address);

        public bool AllowReaction(string ip) => Allow(_reactions, ip, ReactionsPerMinute);

        public bool AllowVote(string ip) => Allow(_votes, ip, VotesPerMinute);

        private bool Allow(Dictionary<string, Queue<DateTime>> book, string ip, int limit)
        {
            var now = _utcNow();
            lock (_gate)
            {
                if (!book.TryGetValue(ip ?? "", out var times)) book[ip ?? ""] = times = new Queue<DateTime>();
                while (times.Count > 0 && now - times.Peek() >= Window) times.Dequeue();
                if (times.Count >= limit) return false;
                // Only allowed calls are recorded, so refused attempts do not lengthen a client's
                // wait.
                times.Enqueue(now);
                return true;
            }
        }

        public static void SendRateLimitResponse(HttpListenerResponse response)
            => ResponseHelper.SendError(response, 429, "RATE_LIMITED", "Too many requests; try again shortly.");
    }
}
