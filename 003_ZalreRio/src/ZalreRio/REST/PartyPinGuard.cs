/*
 * Throttles PIN guesses per peer and remembers PINs that already validated, so repeat requests
 * with a known PIN skip the attempt count. One Peer record per peer key is kept under a single
 * lock. Records idle for ten minutes are evicted at most once a minute, and the table is capped at
 * 4096 peers. Evaluate checks the memo first, then the one-minute attempt window, and only then
 * calls validate.
 */
using System;
using System.Collections.Generic;

namespace ZalreRio.REST
{
    /// <summary>
    /// Role is null when the PIN was missing, wrong or refused; RateLimited tells a throttled
    /// refusal apart from a wrong PIN.
    /// </summary>
    internal sealed class PartyPinDecision
    {
        internal PartyPinDecision(string role, bool rateLimited = false)
        {
            Role = role;
            RateLimited = rateLimited;
        }

        internal string Role { get; }
        internal bool RateLimited { get; }
    }

    internal sealed class PartyPinGuard
    {
        private const int MaxPeers = 4096;
        private readonly Func<DateTime> _utcNow;
        private readonly object _sync = new object();
        private readonly Dictionary<string, Peer> _peers = new Dictionary<string, Peer>(StringComparer.Ordinal);
        private DateTime _nextCleanup;

        internal PartyPinGuard(Func<DateTime> utcNow = null)
        {
            // The clock can be injected so time can be moved in tests; it defaults to
            // DateTime.UtcNow.
            _utcNow = utcNow ?? (() => DateTime.UtcNow);
        }

        internal PartyPinDecision Evaluate(string peer, string pin, int maxAttempts, Func<string, string> validate)
        {
            // An empty PIN neither counts as an attempt nor touches peer state.
            if (string.IsNullOrEmpty(pin)) return new PartyPinDecision(null);
            lock (_sync)
            {
                var now = _utcNow();
                if (now >= _nextCleanup)
                {
                    var stale = new List<string>();
                    foreach (var entry in _peers)
                        if (now - entry.Value.LastSeen >= TimeSpan.FromMinutes(10)) stale.Add(entry.Key);
                    foreach (var key in stale) _peers.Remove(key);
                    _nextCleanup = now.AddMinutes(1);
                }

                peer = peer ?? "unknown";
                if (!_peers.TryGetValue(peer, out var state))
                {
                    // When the table is full, new peers are refused as rate limited while known
                    // peers carry on until cleanup frees room.
                    if (_peers.Count >= MaxPeers) return new PartyPinDecision(null, rateLimited: true);
                    state = new Peer { WindowStart = now };
                    _peers.Add(peer, state);
                }
                state.LastSeen = now;

                // Correct PINs expire as well; a stale memo must never outlive the party's PIN.
                if (pin == state.Guest || pin == state.Dj)
                {
                    // A remembered PIN is still revalidated each time; if validate no longer
                    // accepts it, the memo is cleared and the request falls through to a counted
                    // attempt.
                    var memoRole = validate(pin);
                    if (memoRole != null) return new PartyPinDecision(memoRole);
                    if (pin == state.Guest) state.Guest = null;
                    if (pin == state.Dj) state.Dj = null;
                }

                if (now - state.WindowStart >= TimeSpan.FromMinutes(1))
                {
                    state.WindowStart = now;
                    state.Attempts = 0;
                }
                // maxAttempts is clamped to 1..30 per minute: 0 gives 1 attempt and 100 gives 30.
                if (state.Attempts >= Math.Max(1, Math.Min(30, maxAttempts)))
                    return new PartyPinDecision(null, rateLimited: true);
                state.Attempts++;

                // Only 4 to 8 character PINs reach validate; other lengths still use up an attempt
                // and return a null role.
                var role = pin.Length >= 4 && pin.Length <= 8 ? validate(pin) : null;
                // Only guest and dj roles are remembered; other roles are returned without a memo.
                if (role == "guest") state.Guest = pin;
                if (role == "dj") state.Dj = pin;
                return new PartyPinDecision(role);
            }
        }

        private sealed class Peer
        {
            internal DateTime WindowStart;
            internal DateTime LastSeen;
            internal int Attempts;
            internal string Guest;
            internal string Dj;
        }
    }
}
