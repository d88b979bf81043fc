/*
 * Runs an action on a UI synchronization context and waits for it with a timeout. With no context,
 * or when already on the target context or UI thread, the action runs inline; otherwise it is
 * posted, and a three-state flag decides whether a timeout cancels it before it starts or keeps
 * waiting for it to finish.
 */
using System;
using System.Threading;

namespace ZalreRio.Core
{
    public static class UiMarshal
    {
        public const int DefaultTimeoutMs = 15000;

        /// <summary>
        /// Pending until the posted callback claims Running or the timed-out caller claims
        /// Abandoned; whichever compare-exchange wins decides the outcome.
        /// </summary>
        private const int Pending = 0;
        private const int Running = 1;
        private const int Abandoned = 2;

        public enum Outcome
        {
            Completed,
            Failed,
            NotStarted
        }

        public static Outcome Run(
            SynchronizationContext context,
            Action action,
            int timeoutMs = DefaultTimeoutMs,
            Action<int> onTimeout = null,
            Action<Exception> onError = null,
            Action<int> onOverrun = null)
        {
            if (action == null) return Outcome.Completed;

            var ui = context as IUiThreadContext;
            if (context == null || context == SynchronizationContext.Current || (ui != null && ui.IsOnUiThread))
            {
                try
                {
                    action();
                    return Outcome.Completed;
                }
                catch (Exception ex)
                {
                    if (onError != null) onError(ex);
                    return Outcome.Failed;
                }
            }

            var state = Pending;
            var failed = 0;
            var done = new ManualResetEventSlim(false);
            // The native queue request is captured on the calling thread and restored around the
            // action on the UI thread.
            var nativeRequest = NativeQueueAuthority.CaptureRequest();
            context.Post(_ =>
            {
                if (Interlocked.CompareExchange(ref state, Running, Pending) != Pending) return;
                try
                {
                    using (NativeQueueAuthority.RestoreRequest(nativeRequest))
                    {
                        action();
                    }
                }
                catch (Exception ex)
                {
                    Volatile.Write(ref failed, 1);
                    if (onError != null) { try { onError(ex); } catch { } }
                }
                finally
                {
                    done.Set();
                }
            }, null);

            // On timeout, winning Abandoned means the action never ran and now never will, so
            // NotStarted is returned; losing means it is already running, so onOverrun is called
            // and the wait continues without limit.
            if (!done.Wait(timeoutMs))
            {
                if (Interlocked.CompareExchange(ref state, Abandoned, Pending) == Pending)
                {
                    if (onTimeout != null) onTimeout(timeoutMs);
                    return Outcome.NotStarted;
                }
                if (onOverrun != null) onOverrun(timeoutMs);
                done.Wait();
            }
            // failed is written inside the callback before done is signalled, so its value is
            // final here.
            return Volatile.Read(ref failed) == 0 ? Outcome.Completed : Outcome.Failed;
        }

        public static bool TryRun(SynchronizationContext context, Action action,
            int timeoutMs = DefaultTimeoutMs, Action<int> onTimeout = null, Action<Exception> onError = null)
        {
            return Run(context, action, timeoutMs, onTimeout, onError) == Outcome.Completed;
        }
    }
}
