/*
 * Issues random single-use tokens tied to an id and accepts each one once within 15 seconds. A
 * dictionary maps live tokens to their entries while a queue keeps issue order, so Mint can sweep
 * expired tokens from the front and evict the oldest once 256 are held.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace ZalreRio.Core
{
    public sealed class VerbNonceBook
    {
        public const string HeaderName = "X-ZalreRio-Verb";
        public const int LifetimeSeconds = 15;
        public const int MaxEntries = 256;
        private static readonly TimeSpan Lifetime = TimeSpan.FromSeconds(LifetimeSeconds);

        private readonly object _gate = new object();
        private readonly Dictionary<string, Entry> _live = new Dictionary<string, Entry>(StringComparer.Ordinal);
        private readonly Queue<string> _byAge = new Queue<string>();

        public int Count
        {
            get { lock (_gate) return _live.Count; }
        }

        public string Mint(string charmId, DateTime nowUtc)
        {
            var bytes = new byte[32];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            // 32 random bytes as URL-safe base64 without padding.
            var nonce = Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            lock (_gate)
            {
                Sweep(nowUtc);
                // At the cap, the oldest queued tokens are dropped until there is room.
                while (_live.Count >= MaxEntries && _byAge.Count > 0)
                    _live.Remove(_byAge.Dequeue());
                _live[nonce] = new Entry { CharmId = charmId, Issued = nowUtc };
                _byAge.Enqueue(nonce);
                return nonce;
            }
        }

        public bool TryConsume(string nonce, DateTime nowUtc, out string charmId)
        {
            charmId = null;
            if (string.IsNullOrEmpty(nonce)) return false;
            lock (_gate)
            {
                Entry entry;
                if (!_live.TryGetValue(nonce, out entry)) return false;
                // Removed before the age check, so an expired token is also gone after one
                // attempt.
                _live.Remove(nonce);
                if (nowUtc - entry.Issued > Lifetime) return false;
                charmId = entry.CharmId;
                return true;
            }
        }

        private void Sweep(DateTime nowUtc)
        {
            while (_byAge.Count > 0)
            {
                var head = _byAge.Peek();
                Entry entry;
                // Stops at the first live token still within its lifetime; heads that were
                // consumed or have expired are dropped from both collections.
                if (_live.TryGetValue(head, out entry) && nowUtc - entry.Issued <= Lifetime) break;
                _byAge.Dequeue();
                _live.Remove(head);
            }
        }

        private struct Entry
        {
            public string CharmId;
            public DateTime Issued;
        }
    }
}
