using System;
using System.Collections.Generic;

namespace PRIVIVIK
{
    /// <summary>
    /// The shell's memory of the SAC nonces it has already accepted inside the
    /// freshness window - the mechanism that turns a fresh-looking nonce into a
    /// single-use one. Without it a captured signed request replays for the whole
    /// 30-second window.
    ///
    /// The window is symmetric: a nonce minted after the shell's clock may still be
    /// accepted, so pruning is bounded by the nonce's own minted instant, never by
    /// when it arrived. The book is bounded, so a local caller cannot grow it without limit.
    /// </summary>
    public sealed class SacNonceBook
    {
        public const int WindowSeconds = 30;
        public const int MaxEntries = 4096;
        public int Count { get { lock (_gate) return _seen.Count; } }

        /// <summary>
        /// Matches WindowSeconds. Both must change together.
        /// </summary>
        private static readonly TimeSpan Window = TimeSpan.FromSeconds(30);

        // True only the first time a fresh nonce is offered; a replayed, stale or unreadable
        // nonce is refused, as is any nonce once the book is full.
        public bool TryConsume(string nonce, DateTimeOffset now)
        {
            DateTimeOffset minted;
            if (!SacNonce.TryReadMintedAt(nonce, out minted)) return false;
            // Duration makes the window symmetric. A nonce minted 20 s before or after now passes;
            // 31 s either way is refused.
            if ((now - minted).Duration() > Window) return false;
            lock (_gate)
            {
                // An entry is dropped once its minted time plus 30 s is before now. When now does
                // not go backwards, such a nonce already fails the check above, so pruning never
                // lets it back in.
                while (_byAge.Count > 0)
                {
                    Entry oldest = _byAge.Min;
                    if (oldest.MintedAtTicks + Window.Ticks >= now.UtcTicks) break;
                    _byAge.Remove(oldest);
                    _seen.Remove(oldest.Nonce);
                }
                if (_seen.ContainsKey(nonce)) return false;
                // A full book refuses new nonces rather than evicting live ones. Space returns as
                // entries age out.
                if (_seen.Count >= MaxEntries) return false;
                _seen.Add(nonce, minted);
                _byAge.Add(new Entry(minted.UtcTicks, nonce));
                return true;
            }
        }

        private readonly object _gate = new object();
        private readonly Dictionary<string, DateTimeOffset> _seen = new Dictionary<string, DateTimeOffset>(StringComparer.Ordinal);
        /// <summary>
        /// Mirrors _seen entry for entry. Both change only together, under _gate.
        /// </summary>
        private readonly SortedSet<Entry> _byAge = new SortedSet<Entry>(EntryOrder.Instance);

        private struct Entry
        {
            public readonly long MintedAtTicks;
            public readonly string Nonce;
            public Entry(long mintedAtTicks, string nonce) { MintedAtTicks = mintedAtTicks; Nonce = nonce; }
        }

        private sealed class EntryOrder : IComparer<Entry>
        {
            public static readonly EntryOrder Instance = new EntryOrder();
            // Ties broken by nonce, so pruning is deterministic.
            public int Compare(Entry a, Entry b)
            {
                int byTime = a.MintedAtTicks.CompareTo(b.MintedAtTicks);
                return byTime != 0 ? byTime : string.CompareOrdinal(a.Nonce, b.Nonce);
            }
        }
    }
}
