using System;
using System.Globalization;
using System.Security.Cryptography;

namespace PRIVIVIK
{
    // SAC nonce: `<unixMs>-<base32>`.
    public static class SacNonce
    {
        const char Separator = '-';
        /// <summary>
        /// 16 random bytes become 26 base32 characters.
        /// </summary>
        const int RandomBytes = 16;

        // The last millisecond of the year 9999.
        const long MaxUnixMs = 253402300799999L;

        public static string Mint()
        {
            return MintAt(DateTimeOffset.UtcNow);
        }

        public static string MintAt(DateTimeOffset at)
        {
            var raw = new byte[RandomBytes];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(raw);
            }
            var tail = SacEncoding.ToBase32(raw);
            return at.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture) +
                   Separator + tail;
        }

        // Reads back when a nonce was minted, and whether its timestamp part is
        // in a readable shape at all.
        public static bool TryReadMintedAt(string nonce, out DateTimeOffset mintedAt)
        {
            mintedAt = default(DateTimeOffset);
            if (string.IsNullOrEmpty(nonce)) return false;

            // The base32 tail never contains `-`, so the first `-` is the separator. The tail
            // itself is not checked here.
            int separator = nonce.IndexOf(Separator);
            if (separator <= 0) return false;
            if (separator == nonce.Length - 1) return false;

            long unixMs;
            // NumberStyles.None accepts digits only: no sign, no spaces and no group separators,
            // so negative times cannot be read.
            if (!long.TryParse(
                    nonce.Substring(0, separator),
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out unixMs))
            {
                return false;
            }
            // Beyond this value FromUnixTimeMilliseconds throws; the check turns that case into a
            // false.
            if (unixMs > MaxUnixMs) return false;

            mintedAt = DateTimeOffset.FromUnixTimeMilliseconds(unixMs);
            return true;
        }
    }

    // The ledger of nonces already seen. A nonce is accepted once, only while
    // it is within the window of the current time.
    public sealed class SacNonceBook
    {
        public const int WindowSeconds = 30;

        /// <summary>
        /// This must stay equal to WindowSeconds.
        /// </summary>
        static readonly TimeSpan Window = TimeSpan.FromSeconds(30);

        // Hard cap on remembered nonces. When full, new nonces are refused
        // rather than evicting remembered ones.
        public const int MaxEntries = 4096;

        readonly object _gate = new object();
        /// <summary>
        /// _seen and _byAge always hold the same nonces; every add and remove touches both, under
        /// _gate.
        /// </summary>
        readonly System.Collections.Generic.Dictionary<string, DateTimeOffset> _seen =
            new System.Collections.Generic.Dictionary<string, DateTimeOffset>(StringComparer.Ordinal);

        // Oldest-first, keyed on (minted-at ticks, nonce) so that two nonces
        // minted in the same tick stay separate entries.
        readonly System.Collections.Generic.SortedSet<Entry> _byAge =
            new System.Collections.Generic.SortedSet<Entry>(EntryOrder.Instance);

        struct Entry
        {
            public readonly long MintedAtTicks;
            public readonly string Nonce;
            public Entry(long mintedAtTicks, string nonce)
            {
                MintedAtTicks = mintedAtTicks;
                Nonce = nonce;
            }
        }

        // Oldest first, then ordinal by nonce.
        sealed class EntryOrder : System.Collections.Generic.IComparer<Entry>
        {
            public static readonly EntryOrder Instance = new EntryOrder();
            public int Compare(Entry a, Entry b)
            {
                // The ordinal tie-break matters because the SortedSet would otherwise treat two
                // nonces from the same tick as one entry and drop one of them.
                int byAge = a.MintedAtTicks.CompareTo(b.MintedAtTicks);
                return byAge != 0
                    ? byAge
                    : string.CompareOrdinal(a.Nonce, b.Nonce);
            }
        }

        public int Count
        {
            get { lock (_gate) return _seen.Count; }
        }

        // True the first time a fresh nonce is seen; false for anything already
        // seen, outside the window, unreadable, or arriving while the ledger is
        // full.
        public bool TryConsume(string nonce, DateTimeOffset now)
        {
            DateTimeOffset mintedAt;
            if (!SacNonce.TryReadMintedAt(nonce, out mintedAt))
            {
                return false;
            }

            // Refused on both sides: too old, or too far in the future.
            if ((now - mintedAt).Duration() > Window) return false;

            lock (_gate)
            {
                // Prune from the oldest end, stopping at the first nonce still
                // inside the window.
                while (_byAge.Count > 0)
                {
                    var oldest = _byAge.Min;
                    // Pruning is safe because a pruned nonce is more than 30 s old, so the window
                    // check above already refuses any replay of it.
                    if (oldest.MintedAtTicks + Window.Ticks < now.UtcTicks)
                    {
                        _byAge.Remove(oldest);
                        _seen.Remove(oldest.Nonce);
                    }
                    else
                    {
                        break;
                    }
                }

                if (_seen.ContainsKey(nonce))
                {
                    return false;
                }

                // The full check runs after pruning, so expired entries free their room first.
                if (_seen.Count >= MaxEntries)
                {
                    return false;
                }

                // ContainsKey was checked above, so Add cannot throw on a duplicate.
                _seen.Add(nonce, mintedAt);
                _byAge.Add(new Entry(mintedAt.UtcTicks, nonce));
                return true;
            }
        }
    }

    // The path and method of the notify endpoint.
    public static class SacNotifyContract
    {
        public static readonly string Path = "/meta/notify";
        public static readonly string Method = "POST";
    }

    // Where SAC keys and peer records are stored.
    public static class SacPaths
    {
        public const string FolderName = "sac";

        public static bool TryRootFrom(string localAppData, out string root)
        {
            root = null;
            if (string.IsNullOrEmpty(localAppData)) return false;
            // The result is `<localAppData>\ZalreRio\sac`.
            root = System.IO.Path.Combine(localAppData, "ZalreRio", FolderName);
            return true;
        }

        // Resolves LOCALAPPDATA through a settable resolver, so a test can force
        // the unresolved branch.
        public static Func<string> LocalAppDataResolver { get; set; } =
            () => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        public static bool TryDefaultRoot(out string root)
        {
            return TryRootFrom(LocalAppDataResolver(), out root);
        }

        // When resolution fails, a relative path rather than a rooted one.
        public static string DefaultRoot
        {
            get
            {
                string root;
                // A relative path resolves against the current directory.
                return TryDefaultRoot(out root) ? root : System.IO.Path.Combine("ZalreRio", FolderName);
            }
        }

        public static string HubKey(string root, string hubId)
        {
            return System.IO.Path.Combine(root ?? DefaultRoot,
                                          "hub-" + Sanitize(hubId) + ".key");
        }

        public static string HubPeer(string root, string hubId)
        {
            return System.IO.Path.Combine(root ?? DefaultRoot,
                                          "hub-" + Sanitize(hubId) + ".peer.json");
        }

        public static string ShellKey(string root, string hubId)
        {
            return System.IO.Path.Combine(root ?? DefaultRoot,
                                          "shell-" + Sanitize(hubId) + ".key");
        }

        public static string ShellPeer(string root)
        {
            return System.IO.Path.Combine(root ?? DefaultRoot, "shell.peer.json");
        }

        // Keeps a hub id safe to use as a file name: letters, digits, `-` and
        // `.` only, at most 64 characters, no leading or trailing dots.
        public static string Sanitize(string s)
        {
            if (string.IsNullOrEmpty(s)) return "unknown";
            var sb = new System.Text.StringBuilder(s.Length);
            foreach (var ch in s)
            {
                bool ok = (ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z')
                       || (ch >= '0' && ch <= '9') || ch == '-' || ch == '.';
                // Bad characters are replaced, not dropped, so "a/b" and "a:b" both become "a-b".
                sb.Append(ok ? ch : '-');
                // The 64-character cap applies before trimming, so the result can be shorter than
                // 64.
                if (sb.Length >= 64) break;
            }
            // Trimming dots keeps "." and ".." from forming path segments. For example, "..hub.."
            // becomes "hub".
            var cleaned = sb.ToString().Trim('.');
            return cleaned.Length == 0 ? "unknown" : cleaned;
        }
    }
}
