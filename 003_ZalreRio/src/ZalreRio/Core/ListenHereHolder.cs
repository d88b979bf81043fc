using System;
using System.Text;

namespace ZalreRio.Core
{
    /// <summary>
    /// The listen-here field: which client has claimed the hub's page, and what page it holds.
    ///
    /// Held in the hub rather than in either browser deliberately. A page that asked who was
    /// allowed to navigate it could force the other one off its own page just by knowing the
    /// hub's address; a claim recorded in the hub's console cannot, because nothing a client can
    /// fetch changes it.
    ///
    /// One plain value, and the only thing the server and the tests both read: no HttpListener,
    /// so the rule it implements is covered by the suite.
    /// </summary>
    public sealed class ListenHereHolder
    {
        /// <summary>
        /// The interval used when none is injected, or when the injected one is unusable.
        /// </summary>
        public static readonly TimeSpan DefaultAbandonAfter = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Also applied to activation and ownership tokens; a GUID in "N" form is 32 characters and
        /// passes.
        /// </summary>
        public const int MaxIdLength = 64;

        /// <summary>Bounds the console and its JSON output as well as throughput.</summary>
        public const int MaxPageLength = 64;

        /// <summary>
        /// The streamed URL the way the application sent it — <b>not</b> the page's address.
        ///
        /// Capped the way every other client-supplied string the hub echoes is: the console embeds
        /// it in an HTML attribute, so an uncapped one is a page-rendering amplifier, and headers
        /// are held for the lifetime of the connection.
        ///
        /// 2048 matches HTTP's de facto request-target limit and is nowhere near what a
        /// streaming URL, including its query token, needs.
        /// </summary>
        public const int MaxUrlLength = 2048;

        /// <summary>
        /// Sheds the two families of character that let a URL cross its one safe home.
        ///
        /// The console is the only place this value goes, and it goes there within a string —
        /// JSON escapes control characters and the HTML attribute encoder escapes the quote and
        /// angle-bracket set, so the console is safe already. But HTML parsing happens before
        /// JavaScript, and <c>&amp;#10;</c> is not a delimiter to the renderer: used as an entity
        /// it decodes to a newline inside the stored attribute, and a later copy into an
        /// <c>href</c> navigates across everything the string sanitiser was meant to stop.
        ///
        /// This one deletes at the source.
        /// </summary>
        public static string CleanUrl(string url)
        {
            if (string.IsNullOrEmpty(url))
                return null;

            var sb = new StringBuilder(Math.Min(url.Length, MaxUrlLength));
            // DEL (U+007F) is dropped along with everything below U+0020.
            foreach (char c in url)
            {
                // The cap counts characters kept, not characters read, so dropped control
                // characters do not use up the 2048.
                if (sb.Length >= MaxUrlLength)
                    break;

                // Everything below U+0020 is unambiguously a control character and none of it
                // belongs in a navigable URL. U+0020 itself is kept rather than percent-encoded:
                // a space in a stream URL is a thing that has genuinely needed to round-trip.
                if (c >= ' ' && c != '\x7f')
                    sb.Append(c);
            }

            // A URL made only of control characters becomes null, and callers then discard the
            // whole reading.
            return sb.Length == 0 ? null : sb.ToString();
        }

        /// <summary>
        /// Letters, digits, <c>-</c> and <c>_</c> only: the console interpolates a claimer's id
        /// into an HTML attribute, and these four are characters with no markup meaning in any
        /// position an element name or an attribute value allows.
        /// </summary>
        public static bool IsValidId(string id)
        {
            // The length is checked first, so a 65-character id is refused before its characters
            // are looked at.
            if (string.IsNullOrEmpty(id) || id.Length > MaxIdLength)
                return false;

            foreach (char c in id)
            {
                // ASCII ranges only: a non-ASCII letter such as "é" is refused, unlike with
                // char.IsLetter.
                bool ok = (c >= 'a' && c <= 'z') ||
                          (c >= 'A' && c <= 'Z') ||
                          (c >= '0' && c <= '9') ||
                          c == '-' || c == '_';
                if (!ok)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Unlike the id, an unusable page is coerced rather than refused: it would displace the
        /// current holder, and a claimer that cannot say where it is should not be able to take
        /// the page just by not being able to say where it is.
        ///
        /// Only letters, digits, <c>-</c>, <c>_</c>, <c>/</c> and <c>.</c> are kept, so the value
        /// is safe wherever the console puts it, but it is deliberately not restricted to two
        /// segments: refusing deeper pages would make the feature unusable in the one place it
        /// is wanted.
        /// </summary>
        public static string CleanPage(string page)
        {
            // Never returns null: missing input becomes an empty page.
            if (string.IsNullOrEmpty(page))
                return "";

            var sb = new StringBuilder(Math.Min(page.Length, MaxPageLength));
            foreach (char c in page)
            {
                // Disallowed characters are dropped, not replaced: "a b?c" becomes "abc". At most
                // 64 characters are kept.
                if (sb.Length >= MaxPageLength)
                    break;
                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') ||
                    (c >= '0' && c <= '9') || c == '-' || c == '_' || c == '/' || c == '.')
                    sb.Append(c);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Guards every mutable field below; each read or write of them happens inside it.
        /// </summary>
        private readonly object _lock = new object();
        private readonly Func<TimeSpan> _abandonAfter;

        /// <summary>
        /// Null means unclaimed. The other fields may still hold the last claim's values, which
        /// Current masks.
        /// </summary>
        private string _holder;
        private string _page;
        private DateTime _sinceUtc;
        /// <summary>
        /// Set by a claim, by the holder's heartbeat and by an accepted report. Abandonment is
        /// measured from here, not from _sinceUtc.
        /// </summary>
        private DateTime _lastSeenUtc;

        private Progress _progress;

        /// <summary>
        /// Null for a claim made without activation. Such a claim accepts reports with any token
        /// and cannot be released.
        /// </summary>
        private string _activation;

        /// <summary>
        /// The progress-owning claim's process-local secret. Private deliberately: nothing
        /// outside the type can read it, which is what keeps it off the wire — the hub's port
        /// binds every interface and its console is openly readable, so holder and since go on
        /// the air while this does not.
        /// </summary>
        private string _ownershipToken;

        /// <summary>Monotonic per-claim identity. Two distinct claims therefore differ even
        /// when a fast same-instance replacement leaves every observable field identical.</summary>
        private long _revision;

        /// <summary>
        /// A new value for each holder instance, so revisions, which restart at 1, can be told
        /// apart across instances.
        /// </summary>
        public string HubEpoch { get; } = Guid.NewGuid().ToString("N");

        /// <summary>
        /// The interval after which a silent holder's claim is treated as gone — longer than
        /// the application's own five-second heartbeat twice over, so a dropped packet and a
        /// short player freeze do not relinquish, and far shorter than the old two-hour
        /// inactivity rule, so a device left behind does not block switching indefinitely.
        ///
        /// Injected so a test can shorten it to milliseconds instead of sleeping for real.
        /// Read fresh on every call — a value cached at construction would not reflect a
        /// change made afterwards.
        /// </summary>
        public TimeSpan AbandonAfter => _abandonAfter();

        public ListenHereHolder() : this(null) { }

        public ListenHereHolder(Func<TimeSpan> abandonAfter)
        {
            // Null, zero, negative and throwing intervals all fall back to 30 seconds.
            _abandonAfter = () =>
            {
                if (abandonAfter == null)
                    return DefaultAbandonAfter;
                try
                {
                    TimeSpan interval = abandonAfter();
                    return interval > TimeSpan.Zero ? interval : DefaultAbandonAfter;
                }
                catch
                {
                    // An injected interval that faults must not escape into the server's request
                    // handling. The contract copes with a bad value; the call has to as well.
                    return DefaultAbandonAfter;
                }
            };
        }

        /// <summary>
        /// Takes the page if nobody holds it, if the holder is the one making the call, or if
        /// the holder has been silent for longer than <see cref="AbandonAfter"/>.
        /// </summary>
        public bool Claim(string holder, string page, DateTime nowUtc)
        {
            // Only says whether the holder changed: a refusal and a same-holder heartbeat both
            // return false.
            return Claim(holder, page, nowUtc, null).Changed;
        }

        /// <summary>
        /// Converts the claiming click's known playback into a held progress report. The
        /// endpoint supplies it only for a device currently playing the page's stream.
        /// </summary>
        public static Progress ProgressFrom(string url, double? positionMs, bool playing)
        {
            // 1500.7 gives 1500 ms. NaN, infinities, negatives and anything at or above 1e12 give
            // no reading.
            if (url == null || positionMs == null) return null;
            var position = positionMs.Value;
            if (double.IsNaN(position) || double.IsInfinity(position) || position < 0 || position >= 1e12)
                return null;
            return new Progress { Url = url, PositionMs = (long)position, Playing = playing };
        }

        public ClaimOutcome Claim(string holder, string page, DateTime nowUtc,
                                  Progress progress, string activation = null)
        {
            // Invalid ids throw rather than return a result, so callers must validate first. A
            // null activation is allowed.
            if (!IsValidId(holder))
                throw new ArgumentException("invalid holder id", nameof(holder));
            if (activation != null && !IsValidId(activation))
                throw new ArgumentException("invalid activation", nameof(activation));

            // Sanitised before the lock, so what is stored is always the cleaned value.
            if (progress != null)
            {
                // The caller's Progress is modified in place and later stored as it is, not
                // copied.
                progress.Url = CleanUrl(progress.Url);
                if (progress.PositionMs < 0) progress.PositionMs = 0;
                // The hub's clock always overrides any time the reporter supplied.
                progress.ReportedUtc = nowUtc;
                if (progress.Url == null) progress = null;
            }

            lock (_lock)
            {
                // Holder and activation must both match. The same holder with a different
                // activation goes on to take a new claim, which gets a fresh token and a new
                // revision.
                if (string.Equals(_holder, holder, StringComparison.Ordinal) && _activation == activation)
                {
                    // A claimer that reaches the hub while already holding the page cannot
                    // lose it here: anything that makes this wrong also stops the clicks
                    // arriving in the first place.
                    //
                    // A heartbeat without a reading changes nothing. A reading replaces the held
                    // one — without this the progress stays pinned at whatever arrived first.
                    if (progress != null)
                        _progress = progress;

                    _lastSeenUtc = nowUtc;
                    return new ClaimOutcome { Changed = false, Current = Current(),
                                              OwnershipToken = activation == null ? null : _ownershipToken };
                }

                // Only a different holder is refused, and only while the holder has been silent
                // for less than AbandonAfter. With 30 s and last seen at 10:00:00, a claim at
                // 10:00:29 is refused and one at 10:00:30 succeeds.
                if (_holder != null &&
                    !string.Equals(_holder, holder, StringComparison.Ordinal) &&
                    nowUtc - _lastSeenUtc < AbandonAfter)
                {
                    return new ClaimOutcome { Changed = false, Refused = true, Current = Current() };
                }

                // Null when the page was free, including right after a release.
                Snapshot previous = _holder == null ? null : new Snapshot
                {
                    Holder = _holder, Page = _page, SinceUtc = _sinceUtc, Progress = _progress
                };
                _holder = holder;
                _lastSeenUtc = nowUtc;
                // Captured before it is regenerated, so the change record carries both the old and
                // the new token.
                string previousToken = _ownershipToken;
                _activation = activation;
                // Every change mints a token, but it is only handed out when the claim has an
                // activation.
                _ownershipToken = Guid.NewGuid().ToString("N");
                // The page is stored only when the holder changes; a heartbeat's page argument is
                // ignored.
                _page = CleanPage(page);
                _sinceUtc = nowUtc;
                _progress = progress;
                var outcome = new ClaimOutcome { Changed = true, Previous = previous, Current = Current(),
                                                 OwnershipToken = activation == null ? null : _ownershipToken };
                // Incremented under the lock, so revisions only increase within this instance.
                outcome.OwnershipChange = new PlaybackOwnershipChange {
                    HubEpoch = HubEpoch, Revision = ++_revision, ChangedUtc = nowUtc,
                    PreviousHolder = previous?.Holder, PreviousToken = previousToken,
                    CurrentHolder = _holder, CurrentToken = _ownershipToken, Cause = "claimed" };
                return outcome;
            }
        }

        /// <summary>
        /// Refreshes the holder's play position, without which the console's "where it is"
        /// column would be accurate only at the instant of the click that created the claim.
        /// Reports from anyone else, and any while the page is unclaimed, are ignored.
        /// </summary>
        public bool Report(string holder, Progress progress, DateTime nowUtc)
        {
            return ReportOwned(holder, progress, nowUtc, null).Accepted;
        }

        public ReportOutcome ReportOwned(string holder, Progress progress, DateTime nowUtc,
                                         string ownershipToken)
        {
            // Bad input here returns an empty outcome rather than throwing as Claim does.
            if (!IsValidId(holder) || progress == null)
                return new ReportOutcome();

            // The caller's object is cleaned before the lock, even when the report then goes on to
            // be rejected.
            progress.Url = CleanUrl(progress.Url);
            if (progress.Url == null)
                return new ReportOutcome();

            if (progress.PositionMs < 0) progress.PositionMs = 0;
            progress.ReportedUtc = nowUtc;

            lock (_lock)
            {
                // A claim without activation accepts any token, null included; a claim with one
                // needs an exact match.
                if (!string.Equals(_holder, holder, StringComparison.Ordinal) ||
                    (_activation != null && ownershipToken != _ownershipToken))
                    return new ReportOutcome();
                _progress = progress;
                // An accepted report also counts as the holder's heartbeat.
                _lastSeenUtc = nowUtc;
                return new ReportOutcome { Accepted = true, Page = _page,
                                           OwnershipToken = _activation == null ? null : _ownershipToken };
            }
        }

        public ReleaseOutcome Release(string holder, string ownershipToken, DateTime nowUtc)
        {
            if (!IsValidId(holder) || !IsValidId(ownershipToken))
                throw new ArgumentException("invalid ownership identity");
            lock (_lock)
            {
                // A claim without activation never passes, so it ends only by being abandoned and
                // taken over.
                if (_activation == null || holder != _holder || ownershipToken != _ownershipToken)
                    return new ReleaseOutcome { Reason = "not-current" };
                var change = new PlaybackOwnershipChange { HubEpoch = HubEpoch, Revision = ++_revision,
                    ChangedUtc = nowUtc, PreviousHolder = _holder, PreviousToken = _ownershipToken,
                    Cause = "released" };
                // _sinceUtc, _lastSeenUtc and _revision are kept; Current hides the first two
                // while _holder is null.
                _holder = _page = _activation = _ownershipToken = null;
                _progress = null;
                return new ReleaseOutcome { Released = true, Reason = "released", OwnershipChange = change };
            }
        }

        public Snapshot Current()
        {
            lock (_lock)
            {
                // Progress here is the stored object itself, so a change made through a snapshot
                // reaches the held state.
                return new Snapshot
                {
                    Holder = _holder,
                    Page = _holder == null ? null : _page,
                    SinceUtc = _holder == null ? (DateTime?)null : _sinceUtc,
                    // A vacant claim reported the old holder's progress unchanged, which a consumer
                    // reads as a device paused and freezes mirroring instead of resuming.
                    Progress = _holder == null ? null : _progress
                };
            }
        }

        public sealed class Progress
        {
            public string Url { get; set; }
            public long PositionMs { get; set; }
            public bool Playing { get; set; }
            public DateTime ReportedUtc { get; set; }
        }

        public sealed class Snapshot
        {
            public string Holder { get; set; }
            public string Page { get; set; }
            public DateTime? SinceUtc { get; set; }
            public Progress Progress { get; set; }
        }

        public sealed class ClaimOutcome
        {
            public bool Changed { get; set; }
            public Snapshot Previous { get; set; }
            public Snapshot Current { get; internal set; }
            public string OwnershipToken { get; internal set; }
            public PlaybackOwnershipChange OwnershipChange { get; internal set; }
            public bool Refused { get; internal set; }
        }

        public sealed class ReleaseOutcome
        {
            public bool Released { get; internal set; }
            public string Reason { get; internal set; }
            public PlaybackOwnershipChange OwnershipChange { get; internal set; }
        }

        public sealed class ReportOutcome
        {
            public bool Accepted { get; internal set; }
            public string OwnershipToken { get; internal set; }
            public string Page { get; internal set; }
        }
    }
}
