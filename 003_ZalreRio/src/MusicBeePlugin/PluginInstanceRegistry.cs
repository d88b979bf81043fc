/*
 * Tracks which plugin instance currently owns the runtime, and the PluginStartupLifetime tied to
 * that instance, all under one Gate lock. TryAcquire hands out a new lifetime only when there is
 * none yet, or when the previous one finished cleanup without error. Otherwise callers read
 * RefusalReason for the message. ResolveConfigurationTarget sends configuration from a closed
 * caller to the live owner.
 */
namespace MusicBeePlugin
{
    using System;

    // MusicBee can keep closed plugin app domains alive; ownership must not
    // ride a static type within a domain.
    internal sealed class PluginInstanceRegistry<T>
        where T : class
    {
        private T? _current;

        private PluginStartupLifetime? _lifetime;

        public object Gate { get; } = new object();

        /// <summary>
        /// The text assumes an acquire was refused. A recorded cleanup error asks for a restart,
        /// and any other refusal means cleanup is still pending.
        /// </summary>
        public string? RefusalReason
        {
            get
            {
                lock (this.Gate)
                {
                    Exception? cleanupError = this._lifetime?.CleanupError;
                    if (cleanupError != null)
                    {
                        return "previous runtime cleanup failed: " + cleanupError.Message + ". Restart MusicBee before enabling ZalreRio again.";
                    }

                    return "the previous runtime has not finished closing; retry after cleanup completes, or restart MusicBee if it remains stuck";
                }
            }
        }

        public bool TryAcquire(
            T instance,
            Action cleanup,
            out PluginStartupLifetime? lifetime)
        {
            if (instance == null)
            {
                throw new ArgumentNullException(nameof(instance));
            }

            lock (this.Gate)
            {
                lifetime = null;
                // A lifetime whose cleanup is unfinished or threw blocks the next owner. The very
                // first call sees null and succeeds.
                if (this._lifetime != null && !this._lifetime.CanReinitialize)
                {
                    return false;
                }

                lifetime = new PluginStartupLifetime(cleanup);
                this._current = instance;
                this._lifetime = lifetime;
                return true;
            }
        }

        public T ResolveConfigurationTarget(T caller, bool callerClosed)
        {
            lock (this.Gate)
            {
                // A closed caller is swapped for the current owner only while that owner's
                // lifecycle is still open; in every other case the caller itself is returned.
                // _lifetime is non-null here because TryAcquire sets it together with _current.
                return callerClosed
                    && this._current != null
                    && !this._lifetime!.Lifecycle.IsClosed
                    ? this._current
                    : caller;
            }
        }
    }
}
