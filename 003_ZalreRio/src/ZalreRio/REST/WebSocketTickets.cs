using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace ZalreRio.REST
{
    /// <summary>Short-lived, single-use tickets admitting a browser onto /event.</summary>
    public sealed class WebSocketTickets
    {
        /// <summary>How long a minted ticket is redeemable — connect, or it dies.</summary>
        public const int LifetimeSeconds = 30;

        /// <summary>Mint cap. A flooded store must fail loudly, not grow silently.</summary>
        public const int MaxEntries = 4096;

        /// <summary>
        /// The age check is inclusive: a ticket redeemed exactly 30 s after minting still passes.
        /// </summary>
        private static readonly TimeSpan Lifetime = TimeSpan.FromSeconds(LifetimeSeconds);
        private readonly object _gate = new object();
        private readonly Dictionary<string, DateTimeOffset> _live = new Dictionary<string, DateTimeOffset>(StringComparer.Ordinal);
        private readonly Queue<KeyValuePair<string, DateTimeOffset>> _byAge = new Queue<KeyValuePair<string, DateTimeOffset>>();

        /// <summary>
        /// Includes expired tickets not yet swept; they leave only on the next Mint or on Redeem.
        /// </summary>
        public int Count { get { lock (_gate) return _live.Count; } }

        /// <summary>A 32-byte random token (base64url), or null if the store is full (caller: 503).</summary>
        public string Mint(DateTimeOffset now)
        {
            var bytes = new byte[32];
            // 32 bytes encode to 43 base64url characters once the single '=' pad is trimmed.
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            string ticket = Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

            lock (_gate)
            {
                // Sweeping before the cap check lets expired tickets free room before a full store
                // refuses.
                Sweep(now);
                if (_live.Count >= MaxEntries) return null;
                _live[ticket] = now;
                _byAge.Enqueue(new KeyValuePair<string, DateTimeOffset>(ticket, now));
                return ticket;
            }
        }

        /// <summary>Redeem: single-use — a known ticket is removed whether or not it is still fresh.</summary>
        public bool Redeem(string ticket, DateTimeOffset now)
        {
            if (string.IsNullOrEmpty(ticket)) return false;
            lock (_gate)
            {
                if (!_live.TryGetValue(ticket, out var minted)) return false;
                // Removed before the age check, so a stale ticket is spent by its first attempt
                // and a second attempt fails as unknown.
                _live.Remove(ticket);
                return now - minted <= Lifetime;
            }
        }

        private void Sweep(DateTimeOffset now)
        {
            // The queue stays in mint order as long as now never goes backwards, which is what
            // lets the sweep stop at the first live, fresh entry.
            while (_byAge.Count > 0)
            {
                var head = _byAge.Peek();
                // A ticket already redeemed is gone from _live but still queued; it is dequeued
                // here even while young.
                if (_live.ContainsKey(head.Key) && now - head.Value <= Lifetime) break;
                _byAge.Dequeue();
                _live.Remove(head.Key);
            }
        }
    }
}
