/*
 * Holds one pairing code at a time. Arm draws random bytes, shows them as a grouped text code, and
 * opens a window of five minutes and five wrong guesses. Redeem checks a typed code against the
 * stored bytes and, on a match, calls the injected mint function for the secret. Each close
 * records a reason and detail, which State reports once no code is live.
 */
using System;
using System.Security.Cryptography;
using PRIVIVIK;

namespace ZalreRio.Core
{
    /// <summary>
    /// Pairing window: a short code armed for a limited time and a limited number of guesses.
    /// Redeeming the code mints the SAC secret.
    /// </summary>
    public sealed class SacPairing
    {
        /// <summary>A code gets this many wrong guesses before it is spent for good.</summary>
        public const int MaxAttempts = 5;
        /// <summary>Five minutes, counted from when the code is armed -- not from the first guess.</summary>
        public static readonly TimeSpan Window = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Six random bytes, or 48 bits, per code.
        /// </summary>
        internal const int TokenBytes = 6;
        internal const int GroupSize = 5;
        public const bool UsesFixedTimeTokenCompare = true;

        /// <summary>
        /// Called under the lock after a correct code; its result is the secret Redeem hands back.
        /// </summary>
        private readonly Func<byte[]> _mintSecret;
        private readonly object _gate = new object();
        private byte[] _expected;
        private string _code;
        private DateTimeOffset _expiresUtc;
        private int _attemptsLeft;
        private PairClosedReason _closedReason;
        private string _closedDetail;

        internal static string Alphabet
        {
            get { return "0123456789ABCDEFGHJKMNPQRSTVWXYZ"; }
        }

        public SacPairing(Func<byte[]> mintSecret)
        {
            if (mintSecret == null) throw new ArgumentNullException(nameof(mintSecret));
            _mintSecret = mintSecret;
        }

        /// <summary>
        /// The random bytes are drawn outside the lock. A code that is still live is closed as
        /// Replaced, and any earlier close reason is cleared. The display splits the encoded text
        /// after its fifth character.
        /// </summary>
        public string Arm(DateTimeOffset now)
        {
            var random = new byte[TokenBytes];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(random);
            var text = PRIVIVIK.SacEncoding.ToBase32(random);
            var display = text.Substring(0, 5) + "-" + text.Substring(5);
            lock (_gate)
            {
                if (_expected != null) CloseCurrentLocked(PairClosedReason.Replaced,
                    "a new code was armed.");
                _expected = random;
                _code = display;
                _expiresUtc = now + Window;
                _attemptsLeft = MaxAttempts;
                _closedReason = PairClosedReason.None;
                _closedDetail = null;
            }
            return display;
        }

        public void Cancel()
        {
            lock (_gate)
            {
                // When nothing is armed, the earlier close reason is kept, so cancelling an
                // already-closed window leaves its recorded reason in place.
                if (_expected == null) return;
                CloseCurrentLocked(PairClosedReason.Cancelled,
                    "the window was closed at the console.");
            }
        }

        public bool IsArmed(DateTimeOffset now)
        {
            lock (_gate)
            {
                return _expected != null && now < _expiresUtc && _attemptsLeft > 0;
            }
        }

        public PairState State(DateTimeOffset now)
        {
            lock (_gate)
            {
                if (_expected != null && now < _expiresUtc && _attemptsLeft > 0)
                {
                    return new PairState
                    {
                        IsArmed = true,
                        Code = _code,
                        ExpiresUtc = _expiresUtc,
                        Remaining = _expiresUtc - now,
                        AttemptsRemaining = _attemptsLeft
                    };
                }
                // An armed code that nobody touched lapses on its own; the reader of the
                // state is what notices and reports it.
                if (_expected != null)
                {
                    return new PairState
                    {
                        ClosedReason = PairClosedReason.Expired,
                        ClosedDetail = "the five minutes ran out."
                    };
                }
                // After a close, this returns the stored reason and detail. An instance that was
                // never armed reports the default reason with no detail.
                return new PairState { ClosedReason = _closedReason, ClosedDetail = _closedDetail };
            }
        }

        /// <summary>
        /// The checks run in this order: closed, lapsed, the guess, then minting. A lapsed window
        /// is recorded as closed only here, on the next attempt.
        /// </summary>
        public PairOutcome Redeem(string token, DateTimeOffset now, out byte[] secret, string peer = null)
        {
            secret = null;
            lock (_gate)
            {
                if (_expected == null) return PairOutcome.Closed;
                if (now >= _expiresUtc || _attemptsLeft <= 0)
                {
                    CloseCurrentLocked(now >= _expiresUtc ? PairClosedReason.Expired : PairClosedReason.AttemptsExhausted,
                        now >= _expiresUtc ? "the five minutes ran out." :
                            "the attempt budget was spent" + From(peer) + ".");
                    return PairOutcome.Closed;
                }
                byte[] bytes;
                // An unparseable token costs a guess, just like a wrong one. The fifth wrong guess
                // takes attempts to 0, closes the window as AttemptsExhausted and still returns
                // Refused; the sixth returns Closed.
                if (!TryParseToken(token, out bytes) || !FixedTimeEquals(bytes, _expected))
                {
                    _attemptsLeft--;
                    if (_attemptsLeft <= 0)
                        CloseCurrentLocked(PairClosedReason.AttemptsExhausted,
                            MaxAttempts + " wrong codes were tried" + From(peer) + ".");
                    return PairOutcome.Refused;
                }
                var fresh = _mintSecret();
                // A null or empty mint leaves the window armed with its attempts unchanged, so the
                // same code can be redeemed again.
                if (fresh == null || fresh.Length == 0) return PairOutcome.Unavailable;
                CloseCurrentLocked(PairClosedReason.Spent, "the code was redeemed" + From(peer) + ".");
                secret = fresh;
                return PairOutcome.Ok;
            }
        }

        private static string From(string peer)
        {
            return string.IsNullOrEmpty(peer) ? string.Empty : " from " + peer;
        }

        /// <summary>
        /// Clearing _expected is what makes later Redeem calls return Closed and State report the
        /// stored reason. _expiresUtc is left as it was.
        /// </summary>
        private void CloseCurrentLocked(PairClosedReason reason, string detail)
        {
            _expected = null;
            _code = null;
            _attemptsLeft = 0;
            _closedReason = reason;
            _closedDetail = detail;
        }

        /// <summary>
        /// Dashes, spaces, tabs and line breaks are dropped before decoding, so "ABCDE-FGHJK" and
        /// "ABCDE FGHJK" reach the decoder as the same text.
        /// </summary>
        internal static bool TryParseToken(string token, out byte[] bytes)
        {
            bytes = null;
            if (string.IsNullOrEmpty(token)) return false;
            var chars = new System.Text.StringBuilder(token.Length);
            foreach (var ch in token)
            {
                if (ch == '-' || ch == ' ' || ch == '\t' || ch == '\r' || ch == '\n') continue;
                chars.Append(ch);
            }
            return PRIVIVIK.SacEncoding.TryFromBase32(chars.ToString(), out bytes);
        }

        /// <summary>
        /// Each byte pair is XORed and ORed into diff with no early exit, so for equal lengths the
        /// running time does not depend on where the bytes differ. Example: {1,2} against {1,3}
        /// gives diff 1, so the result is false.
        /// </summary>
        private static bool FixedTimeEquals(byte[] a, byte[] b)
        {
            if (a == null || b == null) return false;
            if (a.Length != b.Length) return false;
            int diff = 0;
            for (int i = 0; i < a.Length; i++) diff |= a[i] ^ b[i];
            return diff == 0;
        }
    }
}
