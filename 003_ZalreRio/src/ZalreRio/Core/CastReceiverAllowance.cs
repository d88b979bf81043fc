/*
 * Tracks which receiver addresses may fetch media while casting: one current entry plus retained
 * entries kept for a while after the speaker changes. State lives in an immutable Snapshot that
 * writers rebuild under _gate and publish with Volatile.Write, so Allows and Current read it
 * without locking. Set installs a non-expiring current entry, RetainUntil or RetainPlaybackUntil
 * later give it a capped expiry, and ClearCurrent or Clear remove it. CastStatusBarRules turns
 * cast state changes into status bar text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;

namespace ZalreRio.Core
{
    public sealed class CastReceiverAllowance
    {
        /// <summary>
        /// Clock for every expiry comparison; the public constructor supplies UTC now, and the
        /// internal one lets a caller pass another.
        /// </summary>
        private readonly Func<DateTime> _now;

        public CastReceiverAllowance()
            : this(static () => DateTime.UtcNow)
        {
        }

        /// <summary>
        /// Serializes writers only; readers take the snapshot with Volatile.Read and never lock, so
        /// a published snapshot must not change.
        /// </summary>
        private readonly object _gate = new object();
        private Snapshot _snapshot = new Snapshot(null, Array.Empty<Entry>());
        /// <summary>
        /// Matches /library/file/&lt;anything&gt;/artwork with nothing after it; \z also rejects a
        /// trailing newline, which $ would allow.
        /// </summary>
        private static readonly Regex ArtworkPath = new Regex("^/library/file/.+/artwork\\z", RegexOptions.CultureInvariant);

        internal CastReceiverAllowance(Func<DateTime> now)
        {
            _now = now ?? throw new ArgumentNullException("now");
        }

        /// <summary>
        /// An entry without ExpiresUtc stays live until replaced or cleared. One with an expiry
        /// needs the clock before ExpiresUtc and its stopwatch below Window, so setting the clock
        /// back cannot extend it.
        /// </summary>
        private bool IsLive(Entry entry)
        {
            return entry != null &&
                   (!entry.ExpiresUtc.HasValue || (entry.ExpiresUtc.Value > _now() &&
                    entry.Lifetime.Elapsed < entry.Window));
        }

        private Entry LiveEntry
        {
            get
            {
                var current = Volatile.Read(ref _snapshot).Current;
                return IsLive(current) ? current : null;
            }
        }

        /// <summary>
        /// Copies live retained entries except those for the given canonical address (null keeps
        /// all), tracing each expired one it drops.
        /// </summary>
        private Entry[] RetainedExcept(Snapshot snapshot, string canonical)
        {
            var retained = new List<Entry>();
            foreach (var retainedEntry in snapshot.Retained)
            {
                var live = IsLive(retainedEntry);
                if (live && retainedEntry.Canonical != canonical)
                {
                    retained.Add(retainedEntry);
                }
                else if (!live)
                {
                    Log.Trace("Retained media permission expired: {Address}", retainedEntry.Canonical);
                }
            }
            return retained.ToArray();
        }

        /// <summary>
        /// A null address clears everything. The new entry has no expiry, and a retained entry for
        /// the same address is dropped because the new one covers it. The old current entry is kept
        /// as retained only if it is live, already expiring, and for another address.
        /// </summary>
        public void Set(IPAddress address, string name)
        {
            if (address == null)
            {
                Clear();
                return;
            }
            var canonical = ClientAccessRules.Canonical(address);
            lock (_gate)
            {
                var snapshot = _snapshot;
                var retained = new List<Entry>(RetainedExcept(snapshot, canonical));
                var old = snapshot.Current;
                if (IsLive(old) && old.ExpiresUtc.HasValue && old.Canonical != canonical)
                {
                    retained.Add(old);
                    Log.Debug("Preserving media permission for {Address} until {Expires}; new speaker={NewAddress}",
                        old.Canonical, old.ExpiresUtc, canonical);
                }
                Volatile.Write(ref _snapshot, new Snapshot(
                    new Entry { Address = address, Canonical = canonical, Name = name }, retained.ToArray()));
            }
        }

        public void Clear()
        {
            lock (_gate)
            {
                Volatile.Write(ref _snapshot, new Snapshot(null, Array.Empty<Entry>()));
            }
            Log.Debug("All receiver media permissions cleared");
        }

        /// <summary>
        /// Returns false without change when there is no current entry or a non-null
        /// expectedAddress names another address; otherwise removes it, prunes retained entries,
        /// and reports whether it was still live.
        /// </summary>
        internal bool ClearCurrent(IPAddress expectedAddress)
        {
            lock (_gate)
            {
                var snapshot = _snapshot;
                var current = snapshot.Current;
                if (current == null || (expectedAddress != null && current.Canonical != ClientAccessRules.Canonical(expectedAddress)))
                {
                    return false;
                }
                var wasLive = IsLive(current);
                Volatile.Write(ref _snapshot, new Snapshot(null, RetainedExcept(snapshot, null)));
                Log.Debug("Current receiver media permission cleared: {Address}; retained={Count}",
                    current.Canonical, _snapshot.Retained.Length);
                return wasLive;
            }
        }

        internal bool RetainUntil(IPAddress address, DateTime expiresUtc)
        {
            return RetainUntil(address, expiresUtc, TimeSpan.FromMinutes(2));
        }

        internal bool RetainPlaybackUntil(IPAddress address, DateTime expiresUtc)
        {
            return RetainUntil(address, expiresUtc, TimeSpan.FromHours(24));
        }

        /// <summary>
        /// Caps the expiry at now plus maximum and never moves an existing expiry later or widens
        /// Window. Example: fresh entry, RetainUntil asks now+5 min: clamped to now+2 min, Window
        /// 0+2 min. A call 30 s later asking now+1 min gives Window 30 s+1 min, below 2 min, so
        /// kept.
        /// </summary>
        private bool RetainUntil(IPAddress address, DateTime expiresUtc, TimeSpan maximum)
        {
            lock (_gate)
            {
                var snapshot = _snapshot;
                var current = snapshot.Current;
                if (!IsLive(current) || address == null || current.Canonical != ClientAccessRules.Canonical(address))
                {
                    return false;
                }
                var retained = RetainedExcept(snapshot, null);
                var now = _now();
                // An expiry already past drops the current entry instead of retaining it.
                if (expiresUtc <= now)
                {
                    Volatile.Write(ref _snapshot, new Snapshot(null, retained));
                    return false;
                }
                var absoluteLimit = now.Add(maximum);
                if (expiresUtc > absoluteLimit)
                {
                    expiresUtc = absoluteLimit;
                }
                if (current.ExpiresUtc.HasValue && current.ExpiresUtc.Value < expiresUtc)
                {
                    expiresUtc = current.ExpiresUtc.Value;
                }
                // Started on first retention and reused later, so Window counts from that first
                // call.
                var lifetime = current.Lifetime ?? Stopwatch.StartNew();
                var window = lifetime.Elapsed + (expiresUtc - now);
                if (current.ExpiresUtc.HasValue && current.Window < window)
                {
                    window = current.Window;
                }
                var retainedEntry = new Entry
                {
                    Address = current.Address,
                    Canonical = current.Canonical,
                    Name = current.Name,
                    ExpiresUtc = expiresUtc,
                    Lifetime = lifetime,
                    Window = window
                };
                Volatile.Write(ref _snapshot, new Snapshot(retainedEntry, retained));
                Log.Trace("Receiver media permission retained: {Address}; expires={Expires}; windowSeconds={Window}",
                    retainedEntry.Canonical, expiresUtc, window.TotalSeconds);
                return true;
            }
        }

        /// <summary>
        /// Null when no live current entry exists; retained entries are not reported.
        /// </summary>
        public (IPAddress addr, string name)? Current
        {
            get
            {
                var entry = LiveEntry;
                return entry == null ? ((IPAddress, string)?)null : (entry.Address, entry.Name);
            }
        }

        /// <summary>
        /// Only GET requests for /stream/ or artwork paths qualify; pathLower is compared as given.
        /// The peer's canonical form is matched against the live current entry, then any live
        /// retained entry, all from one snapshot.
        /// </summary>
        public bool Allows(IPAddress peer, string method, string pathLower)
        {
            if (peer == null || pathLower == null)
            {
                return false;
            }
            if (!string.Equals(method, "GET", StringComparison.Ordinal))
            {
                return false;
            }
            if (!pathLower.StartsWith("/stream/", StringComparison.Ordinal) && !ArtworkPath.IsMatch(pathLower))
            {
                return false;
            }
            var snapshot = Volatile.Read(ref _snapshot);
            var canonical = ClientAccessRules.Canonical(peer);
            if (IsLive(snapshot.Current) && snapshot.Current.Canonical == canonical)
            {
                return true;
            }
            foreach (var entry in snapshot.Retained)
            {
                if (entry.Canonical == canonical && IsLive(entry))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// With settings given, an invalid access profile or a peer described as Banned denies even
        /// a matching receiver; with null settings Allows alone decides.
        /// </summary>
        public bool AllowsDespiteAdmission(HubSettings s, IPAddress peer, string method, string pathLower)
        {
            if (s != null && !AccessProfilePolicy.IsValid(s))
            {
                return false;
            }
            if (s != null && ClientAccessRules.DescribeLegacy(s, peer, false) == "Banned")
            {
                return false;
            }
            return Allows(peer, method, pathLower);
        }

        private sealed class Entry
        {
            public IPAddress Address;
            public string Canonical;
            public string Name;
            public DateTime? ExpiresUtc;
            public Stopwatch Lifetime;
            public TimeSpan Window;
        }

        private sealed class Snapshot
        {
            public readonly Entry Current;
            public readonly Entry[] Retained;

            public Snapshot(Entry current, Entry[] retained)
            {
                Current = current;
                Retained = retained;
            }
        }
        private static readonly Logger Log = HubLogger.GetLogger("Cast.Allowance");
    }

    public static class CastStatusBarRules
    {
        public const string Prefix = "ZALRERIO: casting to ";

        /// <summary>
        /// Returns null to leave the bar alone, an empty string to clear it, or prefixed text.
        /// Names are trimmed first, so active twice with "Den " then "Den" gives null; a blank name
        /// gives "a speaker"; going inactive clears only if it was active.
        /// </summary>
        public static string MessageFor(bool wasActive, bool active, string wasName, string name)
        {
            var cleanName = Clean(name);
            if (active)
            {
                if (wasActive && string.Equals(Clean(wasName), cleanName, StringComparison.Ordinal))
                {
                    return null;
                }
                return Prefix + (cleanName.Length > 0 ? cleanName : "a speaker");
            }
            return wasActive ? string.Empty : null;
        }

        private static string Clean(string s)
        {
            return (s ?? string.Empty).Trim();
        }
    }
}
