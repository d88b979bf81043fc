/*
 * A thread-safe phase machine for one runtime: Created, SetupDone, Starting, then Started or
 * Faulted, with Closed reachable from any phase. Each transition checks and writes the phase under
 * a private lock, so concurrent callers see a single winner. SetupDone and TryBeginStart gate
 * entry. CompleteStart and FailStart settle a start in progress. Close reports whether anything
 * beyond setup needs tearing down.
 */
namespace MusicBeePlugin
{
    // Startup order: Plugin Setup, then Plugin Start.
    internal sealed class PluginLifecycle
    {
        private readonly object _gate = new object();

        private LifecyclePhase _phase = LifecyclePhase.Created;

        public LifecyclePhase Phase
        {
            get
            {
                lock (this._gate)
                {
                    return this._phase;
                }
            }
        }

        /// <summary>
        /// Each of these reads takes the lock separately through Phase, so IsStarted followed by
        /// IsClosed can observe two different phases.
        /// </summary>
        public bool IsStarted => this.Phase == LifecyclePhase.Started;

        public bool IsClosed => this.Phase == LifecyclePhase.Closed;

        // Exact once: MusicBee may call setup repeatedly when the user retries.
        public bool SetupDone()
        {
            lock (this._gate)
            {
                if (this._phase != LifecyclePhase.Created)
                {
                    return false;
                }

                this._phase = LifecyclePhase.SetupDone;
                return true;
            }
        }

        public bool TryBeginStart(out string? refusal)
        {
            lock (this._gate)
            {
                // Only SetupDone moves forward; every other phase yields a refusal text, and
                // Closed lands in the default branch. Example: a second call after a successful
                // one sees Starting and gets "runtime already started".
                switch (this._phase)
                {
                    case LifecyclePhase.SetupDone:
                        this._phase = LifecyclePhase.Starting;
                        refusal = null;
                        return true;
                    case LifecyclePhase.Created:
                        refusal = "setup has not completed";
                        return false;
                    case LifecyclePhase.Starting:
                    case LifecyclePhase.Started:
                        refusal = "runtime already started";
                        return false;
                    case LifecyclePhase.Faulted:
                        refusal = "runtime start failed earlier and is not retried";
                        return false;
                    default:
                        refusal = "plugin is closed";
                        return false;
                }
            }
        }

        public void CompleteStart()
        {
            lock (this._gate)
            {
                // This is a no-op outside Starting, so a Close that lands during start keeps the
                // phase Closed instead of being overwritten.
                if (this._phase == LifecyclePhase.Starting)
                {
                    this._phase = LifecyclePhase.Started;
                }
            }
        }

        public void FailStart()
        {
            lock (this._gate)
            {
                // This uses the same guard as CompleteStart: Faulted is entered only from
                // Starting.
                if (this._phase == LifecyclePhase.Starting)
                {
                    this._phase = LifecyclePhase.Faulted;
                }
            }
        }

        // Returns whether teardown should run. Setup rollback stays lightweight
        // and idempotent.
        public bool Close()
        {
            lock (this._gate)
            {
                // Example: Close after SetupDone returns false, and Close after Faulted returns
                // true. A second Close sees Closed and returns false, and no method leaves Closed,
                // so teardown is signalled at most once.
                var needsTeardown = this._phase == LifecyclePhase.Starting ||
                                    this._phase == LifecyclePhase.Started ||
                                    this._phase == LifecyclePhase.Faulted;
                this._phase = LifecyclePhase.Closed;
                return needsTeardown;
            }
        }
    }
}
