using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace PRIVIVIK.Cast
{
    public sealed partial class CastCoordinator
    {
        /// <summary>The whole-start ceiling: what is left of it, a task that completes when it runs out,
        /// and a bound for one step's own wait.</summary>
        public sealed class StartClock
        {
            private readonly Stopwatch _watch = Stopwatch.StartNew();
            private readonly TimeSpan _spent;

            public StartClock(TimeSpan deadline, TimeSpan spent)
            {
                Ceiling = deadline;
                _spent = spent < TimeSpan.Zero ? TimeSpan.Zero : spent;
                var left = Left;
                Over = left <= TimeSpan.Zero ? Task.CompletedTask : Task.Delay(left);
            }

            public TimeSpan Ceiling { get; }
            public TimeSpan Left { get { var left = Ceiling - _spent - _watch.Elapsed; return left > TimeSpan.Zero ? left : TimeSpan.Zero; } }
            public Task Over { get; }
            public TimeSpan Cap(TimeSpan own) { var left = Left; return own < left ? own : left; }
        }

        /// <summary>A start that did not finish within its ceiling.</summary>
        public sealed class StartDeadlineException : Exception
        {
            public StartDeadlineException(string message) : base(message) { }
        }

        /// <summary>The MusicBee row a native Play targets, and how it reached the speaker.</summary>
        public sealed class NativePlaybackSelection
        {
            public NativePlaybackSelection(string observation, int physicalIndex)
            {
                Observation = observation;
                PhysicalIndex = physicalIndex;
            }

            /// <summary>The id of the MusicBee queue observation the row was chosen from.</summary>
            public string Observation { get; }
            public int PhysicalIndex { get; }
            internal NativeBinding Binding { get; set; }
            public string ContentId { get; internal set; }
            public bool NeedsInsertion { get; internal set; }
        }

        /// <summary>One logical queue occurrence and what is known of its MusicBee row and receiver copy.</summary>
        internal sealed class NativeBinding
        {
            public CastNativeSourceReference Source;
            public CastQueueSource RemoteSource;
            public long? OccurrenceId;
            public bool Consumed;
            public CastItem Metadata;
            public bool NativePlaybackInsertion;
            public string ReceiverToken;
            public HashSet<string> AmbiguousContents;
        }

        /// <summary>One unconfirmed edit of MusicBee's queue and the bindings it was planned from.</summary>
        internal sealed class NativeProjection
        {
            public NativeCastQueueProjection Edit;
            public Dictionary<int, NativeBinding> Before;
            public NativeBinding[] Added;
        }

        /// <summary>Accepted additions carried into MusicBee's queue after the media ended.</summary>
        internal sealed class CarriedAdditions
        {
            public List<CastQueueSource> Sources;
            public int Gen;
            public string IdleCommands;
            public List<CastPlayReport> HeldEnd;
            public int Reported;
            public bool TakenByPlay;
        }

        /// <summary>Where a Play Now occurrence stands in MusicBee's list.</summary>
        internal sealed class PlayNowAnchor
        {
            public int? MbIndex;
            public string Key;
            public string Url;
            public CastStopPlacement StopPlacement;
        }

        /// <summary>One Play Now request: its command queue and the occurrence it sent.</summary>
        internal sealed class PlayNowLedger
        {
            public string SessionId;
            public string RequestId;
            public CastCommandQueue Commands;
            public CastItem Sent;
        }

        /// <summary>A queue mode or policy change and how it settled ("pending", "applied", "refused").</summary>
        internal sealed class QueueConfiguration
        {
            public string Token;
            public string RequestId;
            public string SessionId;
            public CastQueueMode Mode;
            public CastRemoteQueuePolicy Policy;
            public string Outcome;
            public string ErrorCode;
            public string Error;
        }

        /// <summary>One connected channel and the cancellation that ends its read loop.</summary>
        internal sealed class CastRun
        {
            private int _released;
            public CastRun(CastChannel channel) { Channel = channel; }
            public CastChannel Channel { get; }
            public CancellationTokenSource Cts { get; } = new CancellationTokenSource();
            /// <summary>Closes the channel and frees the token once, however many paths end the run.</summary>
            public void Release()
            {
                if (Interlocked.Exchange(ref _released, 1) != 0) return;
                try { Channel.Abort(); } catch { }
                Cts.Dispose();
            }
        }

        /// <summary>A receiver queue answer: its (itemId, contentId) rows and the ids it left out.</summary>
        internal sealed class AskedQueue
        {
            public List<Tuple<int, string>> Items = new List<Tuple<int, string>>();
            public List<int> LeftOut = new List<int>();
        }

        /// <summary>The tail of a departed session kept for a resume within its window.</summary>
        internal sealed class RetainedCast
        {
            public CastReceiver Receiver;
            public string Application;
            public string Transport;
            public int Media;
            public bool Joined;
            public string Configuration;
            public DateTime Expires;
            public TimeSpan Window;
            public readonly Stopwatch Lifetime = Stopwatch.StartNew();
        }

        /// <summary>One read of MusicBee's queue for the mirror: the receiver list it wants, or a cleared queue.</summary>
        private sealed class ControllerWindow
        {
            public bool NativeCleared;
            public long Revision;
            public List<CastItem> Items;
            public int CurrentId;
            public bool MetadataChanged;
        }

        /// <summary>A confirmation token handed out for taking over a busy receiver.</summary>
        internal sealed class TakeoverConsent
        {
            public string Receiver;
            public string Observation;
            public string Caller;
            public DateTime Expires;
            public int JoinMedia;
        }
    }
}
