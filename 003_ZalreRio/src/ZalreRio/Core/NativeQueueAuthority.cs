using System;
using System.Threading;
using PRIVIVIK.Cast;

namespace ZalreRio.Core
{
    /// <summary>
    /// Refusal with a machine-readable code, so callers can state why a queue action did not
    /// happen.
    /// </summary>
    public sealed class NativeQueueAuthorityException : InvalidOperationException
    {
        /// <summary>
        /// CAST_DEDICATED for Dedicated mode; CAST_MODE_CHANGING during an unconfirmed change;
        /// CAST_MODE_BUSY when a change must wait for in-flight edits; CAST_QUEUE_CHANGED when
        /// ownership moved after a request had already started.
        /// </summary>
        public string Code { get; }

        public NativeQueueAuthorityException(string code, string message) : base(message)
        {
            Code = code;
        }
    }

    /// <summary>
    /// Whether the native client or MusicBee owns MusicBee's one playing queue, with the
    /// conditions behind a safe change of that ownership.
    ///
    /// A client-authored mutation begins a request; the mode cannot change while any started
    /// request is open, so a request can never straddle a confirmation. The epoch closes the
    /// remaining window: a request that began before ownership moved refuses to write.
    ///
    /// The current request rides an AsyncLocal, and equality between request and authority
    /// is reference identity. Writers that never open a request stay unrestricted.
    /// </summary>
    public sealed class NativeQueueAuthority
    {
        /// <summary>
        /// Guards _mode, _change, _writers, _epoch and every Request's flags. The nested scopes and
        /// the static EnterMutation lock this same object.
        /// </summary>
        private readonly object _gate = new object();

        /// <summary>
        /// The mode the queue is operated in right now. During a change this still names the
        /// previous mode until the change is confirmed.
        /// </summary>
        public CastQueueMode Mode
        {
            get { lock (_gate) { return _mode; } }
        }

        /// <summary>
        /// True from a requested change until it is confirmed or refused.
        /// </summary>
        public bool Changing
        {
            get { lock (_gate) { return _change != null; } }
        }

        /// <summary>The pending change, or null when none is awaiting confirmation.</summary>
        internal Change CurrentChange
        {
            get { lock (_gate) { return _change; } }
        }

        private CastQueueMode _mode;
        private Change _change;
        /// <summary>
        /// Counts started requests plus each open Mutation handle. BeginChange proceeds only at
        /// zero.
        /// </summary>
        private int _writers;

        /// <summary>
        /// Advances on every confirmation or refusal of a change and when a change begins. A
        /// request refuses its first write once this advanced under it.
        /// </summary>
        private long _epoch;

        /// <summary>
        /// The current request for the executing logical thread of execution.
        /// </summary>
        private static readonly AsyncLocal<Request> Current = new AsyncLocal<Request>();

        /// <summary>
        /// The persisted mode read from live settings on each admission, so a save by any
        /// other process counts the moment it lands. A null read passes as not dedicated.
        /// </summary>
        public Func<string> LiveCastMode { get; set; }

        private string ReadLiveCastMode()
        {
            // With no delegate set this yields null, which CheckClientWriteLocked lets through as
            // not dedicated.
            return LiveCastMode?.Invoke();
        }

        public NativeQueueAuthority(CastQueueMode mode = CastQueueMode.Shared)
        {
            ValidateMode(mode);
            _mode = mode;
        }

        /// <summary>
        /// Opens a remote write request for the calling task. Dispose the result to end it.
        /// </summary>
        public IDisposable BeginRemoteRequest()
        {
            lock (_gate)
            {
                // The epoch is read under the gate because a long read is not guaranteed atomic on
                // every platform.
                return new RequestScope(new Request { Authority = this, Epoch = _epoch }, ownsRequest: true);
            }
        }

        /// <summary>
        /// A controller-placement attempt's own request. Opens and owns a request exactly like
        /// BeginRemoteRequest, then marks it as a controller placement, so the attempt's own
        /// nested writes pass the ownership checks.
        /// </summary>
        internal IDisposable BeginControllerPlacement()
        {
            lock (_gate)
            {
                return new RequestScope(new Request { Authority = this, Epoch = _epoch, ControllerPlacement = true }, ownsRequest: true);
            }
        }

        /// <summary>
        /// Captures the calling task's request context for a continuation that outlives its
        /// immediate lexical scope.
        /// </summary>
        internal static object CaptureRequest()
        {
            // Returned as object so the private Request type never leaves this class.
            return Current.Value;
        }

        /// <summary>
        /// Restores a context captured by CaptureRequest inside a later continuation. Owns
        /// nothing itself: the request's lifetime stays with its original owner.
        /// </summary>
        internal static IDisposable RestoreRequest(object request)
        {
            // Not owning means disposing this only puts back the previous context. It never ends
            // the request or decrements _writers.
            return new RequestScope((Request)request);
        }

        /// <summary>
        /// The gate at every Cast client write's boundary: refuses while a change is pending
        /// or while MusicBee owns the queue in Dedicated mode. For a request of this authority
        /// it also refuses once ownership moved since the request began, and counts the
        /// request as a writer at its first write.
        /// </summary>
        public void CheckClientWrite()
        {
            // Read before taking the gate, so the settings callback never runs while _gate is
            // held.
            string liveCast = ReadLiveCastMode();
            lock (_gate)
            {
                Request request = Current.Value;

                // A controller-placement attempt's own nested client write passes straight
                // through the ownership checks below.
                if (request != null && request.Authority == this && request.ControllerPlacement
                    && !request.Ended)
                {
                    // A live placement's writes skip the pending-change, dedicated and epoch
                    // checks, and are never counted as writers.
                    return;
                }

                CheckClientWriteLocked(liveCast);

                // Requests of another authority still get the change and dedicated checks above.
                if (request == null || request.Authority != this)
                {
                    // No request of this authority: nothing further to check or count.
                    return;
                }
                // Example: a request begins at epoch 4. BeginChange makes it 5 and Refuse makes it
                // 6, so the request's first write refuses even though the mode never changed.
                if (request.Epoch != _epoch)
                {
                    // Ownership moved after this request began.
                    throw new NativeQueueAuthorityException(
                        "CAST_QUEUE_CHANGED",
                        "Queue ownership changed after this request began. Refresh before sending another request.");
                }
                // Counted at this first write rather than at Begin so a request already
                // refused here is never counted as a writer.
                if (!request.Ended && !request.Started)
                {
                    // Started makes the count once per request, however many writes follow. An
                    // ended request is never counted, because its Dispose has already run and
                    // would not take the count back.
                    request.Started = true;
                    _writers++;
                }
            }
        }

        private void CheckClientWriteLocked(string liveCast)
        {
            if (_change != null)
            {
                throw new NativeQueueAuthorityException(
                    "CAST_MODE_CHANGING",
                    "Queue ownership is changing. Wait for MusicBee's Cast controls to confirm the result.");
            }
            // Only this exact lower-case value refuses. Null or any other string passes as not
            // dedicated.
            if (liveCast == "dedicated")
            {
                // Refused before touching the executor.
                throw new NativeQueueAuthorityException(
                    "CAST_DEDICATED",
                    "MusicBee owns this queue in Dedicated mode. Change the queue in MusicBee.");
            }
        }

        /// <summary>
        /// Whether the given MusicBee command operation changes the playing queue or how it
        /// plays.
        /// </summary>
        public static bool IsQueueMutation(string operation)
        {
            switch (operation)
            {
                case "NowPlayingList_Clear":
                case "NowPlayingList_PlayNow":
                case "NowPlayingList_QueueNext":
                case "NowPlayingList_QueueLast":
                case "NowPlayingList_MoveFiles":
                case "Player_QueueRandomTracks":
                case "NowPlayingList_QueueFilesNext":
                case "NowPlayingList_QueueFilesLast":
                case "NowPlayingList_RemoveAt":
                case "NowPlayingList_PlayLibraryShuffled":
                case "Playlist_PlayNow":
                case "Player_EndAutoDj":
                case "Player_SetRepeat":
                case "Player_StartAutoDj":
                case "Player_SetShuffle":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Gates one playback queue mutation invoked directly through MusicBee's
        /// invokeCommand. Returns null for anything but a queue mutation inside a request;
        /// otherwise applies the same checks as CheckClientWrite and returns a handle that
        /// counts the mutation as a writer until it is disposed.
        /// </summary>
        internal static IDisposable EnterMutation(string operation)
        {
            Request request = Current.Value;
            // Outside a request nothing is checked. Callers get null and must accept a null
            // handle.
            if (request == null)
            {
                return null;
            }
            if (!IsQueueMutation(operation))
            {
                return null;
            }
            // The authority comes from the request itself, so no match against an instance is
            // needed here.
            NativeQueueAuthority authority = request.Authority;
            string liveCast = authority.ReadLiveCastMode();
            lock (authority._gate)
            {
                // Only PlayNow is exempt here. A placement's other queue mutations still go
                // through every check below.
                if (request.ControllerPlacement && !request.Ended
                    && operation == "NowPlayingList_PlayNow")
                {
                    // Deliberately sole exception: a controller placement's own play-now
                    // command is neither checked nor counted.
                    return null;
                }

                authority.CheckClientWriteLocked(liveCast);

                if (request.Epoch != authority._epoch)
                {
                    throw new NativeQueueAuthorityException(
                        "CAST_QUEUE_CHANGED",
                        "Queue ownership changed after this request began. Refresh before sending another request.");
                }

                // Example: the first mutation of a request raises _writers from 0 to 2. Disposing
                // the Mutation brings it to 1, and ending the request's scope brings it back to 0.
                if (!request.Ended && !request.Started)
                {
                    request.Started = true;
                    authority._writers++;
                }
                authority._writers++;
                return new Mutation(authority);
            }
        }

        /// <summary>
        /// Enters a confirmation. The returned handle must be completed with Confirm or
        /// Refuse; until then Changing answers and no client write runs.
        /// </summary>
        public Change BeginChange()
        {
            lock (_gate)
            {
                if (_change != null)
                {
                    throw new NativeQueueAuthorityException(
                        "CAST_MODE_CHANGING",
                        "A queue ownership change is still awaiting confirmation.");
                }
                // Counted writers are started requests and open Mutation handles. A request that
                // has begun but not yet written does not block; the epoch bump refuses its later
                // write instead.
                if (_writers != 0)
                {
                    // A client edit is in flight; refuse rather than wait.
                    throw new NativeQueueAuthorityException(
                        "CAST_MODE_BUSY",
                        "A client queue edit is still running. Let it finish before changing ownership.");
                }

                // Bumped at the start as well as at the exit. This way a request opened before the
                // change cannot write during it or after it.
                _epoch++;
                return _change = new Change();
            }
        }

        /// <summary>Exit: the change was confirmed and the given mode takes effect.</summary>
        public void Confirm(Change change, CastQueueMode mode)
        {
            // Checked before RequireChange, so an invalid mode throws and leaves the change
            // pending. It still has to be confirmed or refused.
            ValidateMode(mode);
            lock (_gate)
            {
                RequireChange(change);
                _mode = mode;
                _change = null;
                _epoch++;
            }
        }

        /// <summary>
        /// Exit: the change was refused and the mode stays as it was.
        /// </summary>
        public void Refuse(Change change)
        {
            lock (_gate)
            {
                RequireChange(change);
                _change = null;
                _epoch++;
            }
        }

        private void RequireChange(Change change)
        {
            // Reference identity refuses a handle that has already exited. A second Confirm or
            // Refuse on the same handle fails because _change is then null or a newer instance.
            if (change == null || !ReferenceEquals(change, _change))
            {
                throw new InvalidOperationException("This queue ownership change is no longer pending.");
            }
        }

        private static void ValidateMode(CastQueueMode mode)
        {
            if (mode != CastQueueMode.Shared && mode != CastQueueMode.Dedicated)
            {
                throw new ArgumentOutOfRangeException("mode");
            }
        }

        /// <summary>One pending confirmation; opaque, and valid for exactly one exit.</summary>
        public sealed class Change
        {
            internal Change()
            {
            }
        }

        private sealed class Request
        {
            public NativeQueueAuthority Authority;
            public long Epoch;
            public bool Started;
            public bool Ended;

            /// <summary>
            /// Set only by BeginControllerPlacement; lets the attempt's own nested writes pass
            /// the ownership checks.
            /// </summary>
            public bool ControllerPlacement;
        }

        private sealed class RequestScope : IDisposable
        {
            private readonly Request _previous;
            private readonly Request _owned;
            private int _disposed;

            public RequestScope(Request request, bool ownsRequest = false)
            {
                // Scopes must be disposed in reverse order of creation for _previous to restore
                // the right context.
                _previous = Current.Value;
                _owned = ownsRequest ? request : null;
                Current.Value = request;
            }

            public void Dispose()
            {
                // Makes Dispose idempotent, so a second call never decrements _writers again.
                if (Interlocked.Exchange(ref _disposed, 1) != 0)
                {
                    return;
                }

                if (_owned != null)
                {
                    lock (_owned.Authority._gate)
                    {
                        // Set under the gate. Later writes through a restored context then no
                        // longer count or pass as a placement.
                        _owned.Ended = true;
                        if (_owned.Started)
                        {
                            _owned.Authority._writers--;
                        }
                    }
                }
                Current.Value = _previous;
            }
        }

        private sealed class Mutation : IDisposable
        {
            private NativeQueueAuthority _authority;

            public Mutation(NativeQueueAuthority authority)
            {
                _authority = authority;
            }

            public void Dispose()
            {
                // Taking the reference out atomically makes only the first Dispose decrement.
                NativeQueueAuthority authority = Interlocked.Exchange(ref _authority, null);
                if (authority != null)
                {
                    lock (authority._gate)
                    {
                        authority._writers--;
                    }
                }
            }
        }
    }
}
