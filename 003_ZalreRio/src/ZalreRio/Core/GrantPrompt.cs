using System;

namespace ZalreRio.Core
{
    /// <summary>
    /// One client asking for a capability the charm is not yet trusted for.
    /// </summary>
    public sealed class GrantPromptRequest
    {
        public string CharmId { get; set; }
        public string CharmLabel { get; set; }
        public string Tier { get; set; }
        /// <summary>The capability being asked for.</summary>
        public string Capability { get; set; }
        public string CapabilityName { get; set; }
        public string Agreeing { get; set; }
        public string Rationale { get; set; }
        public string Target { get; set; }
        public string Nonce { get; set; }
        public int TimeoutMs { get; set; }
    }

    /// <summary>
    /// Ask the user, through the shell, whether a charm may use what it just asked for.
    /// </summary>
    public static class GrantPrompt
    {
        /// <summary>
        /// A fresh nonce for one prompt round.
        /// </summary>
        public static string NewNonce()
        {
            return CharmTicket.Mint();
        }

        /// <summary>Set by the shell; null means no prompt can be shown.</summary>
        public static GrantPromptAsker Asker { get; set; }

        /// <summary>
        /// Run the banner through the asker and return how it ended. No asker, no request,
        /// or an asker that fails all count as not asked.
        /// </summary>
        public static GrantPromptOutcome Ask(GrantPromptRequest request)
        {
            // Read once into a local: the shell may swap or clear Asker on another thread between
            // the null check and the call.
            var asker = Asker;
            if (asker == null || request == null) return GrantPromptOutcome.NotAsked;
            // The exception is swallowed here and not logged; the caller sees only NotAsked.
            try { return asker(request); }
            catch { return GrantPromptOutcome.NotAsked; }
        }
    }

    /// <summary>
    /// Tracks the nonces of requests waiting on an answer and decides which one
    /// an arriving command belongs to.
    /// </summary>
    public sealed class PromptWaiter
    {
        private readonly object _gate = new object();
        /// <summary>
        /// Ordinal comparison, so nonces match character for character and case matters.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<string> _pending =
            new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);

        /// <summary>
        /// Mark a request as waiting for an answer. A request without a nonce is ignored.
        /// </summary>
        public void Expect(string nonce)
        {
            if (string.IsNullOrEmpty(nonce)) return;
            // Expecting the same nonce twice keeps one entry, so a single answer releases it.
            lock (_gate) { _pending.Add(nonce); }
        }

        /// <summary>
        /// Offer an arriving command to the request its nonce names; a command naming
        /// no waiting request is never claimed.
        /// </summary>
        public bool TryAccept(string nonce, string answer)
        {
            if (string.IsNullOrEmpty(nonce)) return false;
            // answer is deliberately ignored: any answer releases the waiter,
            // and a stale answer arriving later finds nothing waiting.
            lock (_gate) { return _pending.Remove(nonce); }
        }

        /// <summary>Close the wait with no answer.</summary>
        public void Forget(string nonce)
        {
            if (string.IsNullOrEmpty(nonce)) return;
            lock (_gate) { _pending.Remove(nonce); }
        }

        public int PendingCount { get { lock (_gate) { return _pending.Count; } } }
    }

    /// <summary>
    /// Session-only memory of prompt answers: trusted grants, not-now declines, short
    /// not-asked cooldowns, and the asks currently in flight. Nothing here is persisted,
    /// so restarting the hub always asks again.
    /// </summary>
    public sealed class RuntimeAllowances
    {
        /// <summary>
        /// One process-wide instance; every reader and writer of prompt answers shares its lock.
        /// </summary>
        public static readonly RuntimeAllowances Shared = new RuntimeAllowances();

        /// <summary>
        /// How long a not-asked verdict blocks the same ask.
        /// </summary>
        public static readonly TimeSpan NotAskedCooldown = TimeSpan.FromSeconds(60);

        public static class NotAskedReasons
        {
            public const string PromptsOff = "prompts-off";
            public const string NoAsker = "no-asker";
        }

        private const string Sep = "\0";
        /// <summary>
        /// Stands for a null target. A trust remembered with no target covers every target (see
        /// IsTrusted).
        /// </summary>
        private const string AnyTarget = "\0any";
        private const string NoDigest = "\0none";

        private readonly object _gate = new object();
        private readonly System.Collections.Generic.HashSet<string> _trusted =
            new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
        private readonly System.Collections.Generic.HashSet<string> _declined =
            new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
        private readonly System.Collections.Generic.Dictionary<string, DateTime> _cooldowns =
            new System.Collections.Generic.Dictionary<string, DateTime>(System.StringComparer.Ordinal);
        private readonly System.Collections.Generic.Dictionary<string, string> _notAskedReasons =
            new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal);
        private readonly System.Collections.Generic.HashSet<string> _asking =
            new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);

        /// <summary>
        /// Example: ("c1", "net", null, null) gives "c1\0net\0\0any\0\0none". An empty target stays
        /// empty, distinct from the null marker.
        /// </summary>
        private static string TrustKey(string charmId, string capability, string target, string ticketDigest)
        {
            // A missing target or ticket digest gets its own marker, so it can never collide
            // with a present one.
            return charmId + "\0" + capability + "\0" + (target ?? AnyTarget) +
                   "\0" + (string.IsNullOrEmpty(ticketDigest) ? NoDigest : ticketDigest);
        }

        /// <summary>
        /// Declines, cooldowns, reasons and in-flight asks are keyed by charm and capability only,
        /// so a "not now" for one target holds for all of them.
        /// </summary>
        private static string DeclineKey(string charmId, string capability)
        {
            return charmId + "\0" + capability;
        }

        public bool IsTrusted(string charmId, string capability, string target, string ticketDigest = null)
        {
            if (string.IsNullOrEmpty(charmId) || string.IsNullOrEmpty(capability)) return false;
            lock (_gate)
            {
                // The any-target grant is checked first and covers every target. Either check
                // needs the same ticket digest, so trust kept under one digest does not carry to
                // another.
                if (_trusted.Contains(TrustKey(charmId, capability, null, ticketDigest))) return true;
                return target != null && _trusted.Contains(TrustKey(charmId, capability, target, ticketDigest));
            }
        }

        public bool WasDeclinedThisSession(string charmId, string capability)
        {
            if (string.IsNullOrEmpty(charmId) || string.IsNullOrEmpty(capability)) return false;
            lock (_gate) { return _declined.Contains(DeclineKey(charmId, capability)); }
        }

        /// <summary>Whether a not-asked verdict for this key is still live at the given UTC time.</summary>
        public bool IsInCooldown(string charmId, string capability, DateTime nowUtc)
        {
            if (string.IsNullOrEmpty(charmId) || string.IsNullOrEmpty(capability)) return false;
            lock (_gate)
            {
                DateTime until;
                if (!_cooldowns.TryGetValue(DeclineKey(charmId, capability), out until)) return false;
                // Expiry is exclusive: at exactly the stored time the cooldown is over.
                return until > nowUtc;
            }
        }

        public bool HasAnswer(string charmId, string capability, string target, DateTime nowUtc, string ticketDigest = null)
        {
            // Any one of the three counts as an answer, so a charm that was declined or is cooling
            // down is not asked again.
            return IsTrusted(charmId, capability, target, ticketDigest)
                || WasDeclinedThisSession(charmId, capability)
                || IsInCooldown(charmId, capability, nowUtc);
        }

        public void RememberTrust(string charmId, string capability, string target, string ticketDigest = null)
        {
            if (string.IsNullOrEmpty(charmId) || string.IsNullOrEmpty(capability)) return;
            lock (_gate) { _trusted.Add(TrustKey(charmId, capability, target, ticketDigest)); }
        }

        public void RememberNotNow(string charmId, string capability)
        {
            if (string.IsNullOrEmpty(charmId) || string.IsNullOrEmpty(capability)) return;
            lock (_gate) { _declined.Add(DeclineKey(charmId, capability)); }
        }

        public void RememberNotAsked(string charmId, string capability, DateTime nowUtc, string reason = null)
        {
            if (string.IsNullOrEmpty(charmId) || string.IsNullOrEmpty(capability)) return;
            var key = DeclineKey(charmId, capability);
            lock (_gate)
            {
                // A repeat verdict restarts the full 60 seconds from nowUtc rather than adding to
                // what was left.
                _cooldowns[key] = nowUtc + NotAskedCooldown;
                // A null reason clears any older one, so a stale reason cannot outlive the verdict
                // it explained.
                if (reason == null) _notAskedReasons.Remove(key); else _notAskedReasons[key] = reason;
            }
        }

        /// <summary>The reason behind a still-live not-asked verdict, or null (none recorded, or none live).</summary>
        public string NotAskedReason(string charmId, string capability, DateTime nowUtc)
        {
            if (string.IsNullOrEmpty(charmId) || string.IsNullOrEmpty(capability)) return null;
            lock (_gate)
            {
                var key = DeclineKey(charmId, capability);
                DateTime until;
                // The reason lives only as long as its cooldown; once the cooldown has lapsed, a
                // stored reason is hidden.
                if (!_cooldowns.TryGetValue(key, out until) || until <= nowUtc) return null;
                string reason;
                return _notAskedReasons.TryGetValue(key, out reason) ? reason : null;
            }
        }

        public void Remember(string charmId, string capability, string target,
                             GrantPromptOutcome outcome, DateTime nowUtc, string ticketDigest = null)
        {
            switch (outcome)
            {
                case GrantPromptOutcome.NotNow:   RememberNotNow(charmId, capability); break;
                case GrantPromptOutcome.Trusted:  RememberTrust(charmId, capability, target, ticketDigest); break;
                // Every outcome other than NotNow and Trusted, NotAsked included, becomes a
                // cooldown tagged NoAsker.
                default:                          RememberNotAsked(charmId, capability, nowUtc, NotAskedReasons.NoAsker); break;
            }
        }

        /// <summary>
        /// One-shot ownership of an ask per (charm, capability): true when the caller owns it
        /// and must call <see cref="EndAsk"/>; false when one is already running.
        /// </summary>
        public bool TryBeginAsk(string charmId, string capability)
        {
            if (string.IsNullOrEmpty(charmId) || string.IsNullOrEmpty(capability)) return false;
            // HashSet.Add returns false on a duplicate, which is what makes ownership one-shot.
            lock (_gate) { return _asking.Add(DeclineKey(charmId, capability)); }
        }

        public void EndAsk(string charmId, string capability)
        {
            if (string.IsNullOrEmpty(charmId) || string.IsNullOrEmpty(capability)) return;
            lock (_gate) { _asking.Remove(DeclineKey(charmId, capability)); }
        }

        /// <summary>
        /// Whether an ask is currently in flight for this key.
        /// </summary>
        public bool IsAsking(string charmId, string capability)
        {
            if (string.IsNullOrEmpty(charmId) || string.IsNullOrEmpty(capability)) return false;
            lock (_gate) { return _asking.Contains(DeclineKey(charmId, capability)); }
        }

        public void Clear()
        {
            // _asking is left as it is, so an owner that began before Clear still ends its ask
            // through EndAsk.
            lock (_gate)
            {
                _trusted.Clear();
                _declined.Clear();
                _cooldowns.Clear();
                _notAskedReasons.Clear();
            }
        }
    }
}
