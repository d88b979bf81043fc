/*
 * Holds the transaction result type and the process-wide fence that orders native queue work.
 * Ordinary mutations share a read lock through TryRun and may run side by side. A projection takes
 * the exclusive write lock through TryProject, and work nested inside that projection runs
 * directly. Both locks are taken with a zero timeout, so a conflict is reported and never waited
 * out.
 */
using System;
using System.Threading;

namespace ZalreRio.Core
{
    /// <summary>
    /// Pairs an outcome with the snapshot read for it. The snapshot is null for outcomes produced
    /// without a read, such as Busy or Unavailable.
    /// </summary>
    internal sealed class NativeQueueTransactionResult
    {
        public NativeQueueTransactionOutcome Outcome { get; }
        public NativeQueueSnapshot Observation { get; }

        internal NativeQueueTransactionResult(
            NativeQueueTransactionOutcome outcome,
            NativeQueueSnapshot observation = null)
        {
            Outcome = outcome;
            Observation = observation;
        }
    }

    /// <summary>
    /// Process-wide fence for MusicBee's native queue editor. Candidate
    /// construction may read concurrently and may never mutate. The one
    /// actual authoring attempt takes the write fence nonblockingly; a
    /// caller already inside an accepted edit owns the fence and may run
    /// its recount/repair continuation inside that same edit.
    /// </summary>
    public static class NativeQueueWriteGate
    {
        /// <summary>
        /// Recursion support lets a thread that already holds the read lock enter it again, which
        /// allows nested TryRun calls.
        /// </summary>
        private static readonly ReaderWriterLockSlim Gate =
            new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

        /// <summary>
        /// Takes native authority, then the shared fence. A refusal is rethrown, and a busy fence
        /// throws InvalidOperationException; in both cases the mutation has not run.
        /// </summary>
        public static T Run<T>(string operation, Func<T> mutation, Action<string> log = null)
        {
            if (mutation == null) throw new ArgumentNullException("mutation");
            Action<string> trace = delegate(string line)
            {
                try { if (log != null) log("native queue " + operation + ": " + line); }
                catch { }
            };
            IDisposable authority;
            try { authority = NativeQueueAuthority.EnterMutation(operation); }
            catch (NativeQueueAuthorityException e)
            {
                trace("refused " + e.Code + "; no write");
                // The refusal is rethrown as it is; logging it does not swallow it.
                throw;
            }
            using (authority)
            {
                T result;
                // The authority is disposed after both success and the busy throw.
                if (TryRun(delegate { trace("applying"); return mutation(); }, out result))
                    return result;
                trace("busy; no write");
                throw new InvalidOperationException(
                    "MusicBee's queue is busy with another edit; retry after it settles");
            }
        }

        public static bool TryRun<T>(Func<T> mutation, out T result)
        {
            if (mutation == null) throw new ArgumentNullException("mutation");
            result = default(T);
            // Inside this thread's own projection the write lock already excludes everyone else,
            // so the mutation runs without taking another lock.
            if (Gate.IsWriteLockHeld) { result = mutation(); return true; }
            if (!Gate.TryEnterReadLock(0)) return false;
            try { result = mutation(); return true; }
            finally { Gate.ExitReadLock(); }
        }

        internal static bool TryProject<T>(Func<T> projection, out T result)
        {
            result = default(T);
            // A thread holding the read lock cannot move up to the write lock, since
            // ReaderWriterLockSlim throws on that, and a thread holding the write lock may not
            // nest a projection. Both cases return false, as does contention.
            if (Gate.IsReadLockHeld || Gate.IsWriteLockHeld ||
                !Gate.TryEnterWriteLock(0))
                return false;
            try { result = projection(); return true; }
            finally { Gate.ExitWriteLock(); }
        }
    }
}
