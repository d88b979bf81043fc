/*
 * Runs a native queue edit, or a read-only recovery, as one step on the UI synchronization
 * context, and reports the result as an outcome with an optional fresh snapshot. Both entry points
 * go through UiMarshal.Run, then take the process-wide write fence with
 * NativeQueueWriteGate.TryProject, then CursorLock.Lock. Each lock is taken without waiting, so
 * contention comes back as Busy instead of blocking the UI thread. Marshalling results are then
 * mapped onto transaction outcomes.
 */
using System;
using System.Threading;

namespace ZalreRio.Core
{
    internal static class NativeQueueTransaction
    {
        /// <summary>
        /// Revokes prepared observations and rereads the queue without editing it. Superseded
        /// carries the fresh snapshot; a read that fails or is already stale gives Unknown.
        /// </summary>
        public static NativeQueueTransactionResult Resolve(
            SynchronizationContext ui, IMusicBeeApi api, Func<long> readVersion,
            Action revokeObservations, Action<string> log = null, int timeoutMs = 15000)
        {
            if (api == null) throw new ArgumentNullException("api");
            if (revokeObservations == null)
                throw new ArgumentNullException("revokeObservations");
            if (timeoutMs <= 0) throw new ArgumentOutOfRangeException("timeoutMs");
            // A logger that throws is swallowed, so logging can never change the outcome.
            Action<string> trace = delegate(string line)
            {
                try { if (log != null) log("native cast projection recovery: " + line); }
                catch { }
            };
            // Without a UI context nothing is marshalled and nothing is revoked.
            if (ui == null)
                return new NativeQueueTransactionResult(NativeQueueTransactionOutcome.Unavailable);
            NativeQueueTransactionResult result =
                new NativeQueueTransactionResult(NativeQueueTransactionOutcome.Unknown);
            // The last argument is null, so Resolve logs nothing for an edit that is still
            // running.
            UiMarshal.Outcome outcome = UiMarshal.Run(ui, delegate
            {
                // When the fence is held elsewhere, or this thread already holds it, TryProject
                // returns false and leaves result null, so it is replaced by Busy.
                if (!NativeQueueWriteGate.TryProject(delegate
                {
                    // The early return sits outside the try, so the finally only releases a lock
                    // this call actually acquired.
                    if (!Monitor.TryEnter(CursorLock.Lock))
                        return new NativeQueueTransactionResult(
                            NativeQueueTransactionOutcome.Busy);
                    try
                    {
                        // Revocation comes first, so the snapshot read after it, under both locks,
                        // is newer than any observation just revoked.
                        revokeObservations();
                        trace("prepared observations revoked; reading fresh identity without a queue edit");
                        NativeQueueSnapshot fresh;
                        string reason;
                        // The snapshot must both read successfully, including raw track numbers,
                        // and still be current when checked against the version reader.
                        if (!NativeQueueSnapshot.TryRead(
                                api, readVersion, out fresh, out reason, includeRaw: true) ||
                            !fresh.IsCurrent(api, readVersion, out reason))
                            return new NativeQueueTransactionResult(
                                NativeQueueTransactionOutcome.Unknown);
                        return new NativeQueueTransactionResult(
                            NativeQueueTransactionOutcome.Superseded, fresh);
                    }
                    finally { Monitor.Exit(CursorLock.Lock); }
                }, out result))
                    result = new NativeQueueTransactionResult(
                        NativeQueueTransactionOutcome.Busy);
            }, timeoutMs, null, delegate(Exception e)
            {
                trace("UI fence threw " + e.GetType().Name);
            }, null);
            // NotStarted from the marshaller passes through unchanged. Failed becomes Unknown,
            // because the state of the read is not known.
            if (outcome == UiMarshal.Outcome.NotStarted)
                result = new NativeQueueTransactionResult(
                    NativeQueueTransactionOutcome.NotStarted);
            else if (outcome == UiMarshal.Outcome.Failed)
                result = new NativeQueueTransactionResult(NativeQueueTransactionOutcome.Unknown);
            trace("result=" + result.Outcome);
            return result;
        }

        /// <summary>
        /// Applies one prepared edit only if the expected snapshot is still current, then rereads
        /// the queue and lets confirms judge the result. The outcome is Changed, NotStarted, Busy,
        /// Unknown, Confirmed or Divergent, or Unavailable when there is no UI.
        /// </summary>
        public static NativeQueueTransactionResult Run(
            SynchronizationContext ui, IMusicBeeApi api, NativeQueueSnapshot expected,
            Func<long> readVersion, Func<bool> write,
            Func<NativeQueueSnapshot, bool> confirms, Action<string> log = null,
            int timeoutMs = 15000, Func<bool> canStart = null,
            string operation = null)
        {
            if (api == null) throw new ArgumentNullException("api");
            if (expected == null) throw new ArgumentNullException("expected");
            if (write == null) throw new ArgumentNullException("write");
            if (confirms == null) throw new ArgumentNullException("confirms");
            if (timeoutMs <= 0) throw new ArgumentOutOfRangeException("timeoutMs");
            Action<string> trace = delegate(string line)
            {
                try { if (log != null) log("native cast projection: " + line); }
                catch { }
            };
            if (ui == null)
            {
                // No current UI means no write.
                trace("UI context unavailable; no write");
                return new NativeQueueTransactionResult(NativeQueueTransactionOutcome.Unavailable);
            }
            NativeQueueTransactionResult transactionResult =
                new NativeQueueTransactionResult(NativeQueueTransactionOutcome.Unknown);
            bool attempted = false;
            // Unlike Resolve, this passes a callback that logs when the edit is still running.
            UiMarshal.Outcome outcome = UiMarshal.Run(ui, delegate
            {
                if (!NativeQueueWriteGate.TryProject(delegate
                {
                    // The same nonblocking cursor lock as Resolve; the finally only runs after it
                    // has been acquired.
                    if (!Monitor.TryEnter(CursorLock.Lock))
                        return new NativeQueueTransactionResult(
                            NativeQueueTransactionOutcome.Busy);
                    try
                    {
                        string reason;
                        // canStart is asked only after the expected snapshot checks out, and while
                        // both locks are held.
                        if (!expected.IsCurrent(api, readVersion, out reason) ||
                            (canStart != null && !canStart()))
                        {
                            trace("expected observation changed; no write");
                            return new NativeQueueTransactionResult(
                                NativeQueueTransactionOutcome.Changed);
                        }
                        IDisposable authority;
                        // A refusal here comes before attempted is set, so no write has happened
                        // and the result is NotStarted.
                        try { authority = NativeQueueAuthority.EnterMutation(operation); }
                        catch (NativeQueueAuthorityException e)
                        {
                            trace("native authority refused " + e.Code + "; no write started");
                            return new NativeQueueTransactionResult(
                                NativeQueueTransactionOutcome.NotStarted);
                        }
                        using (authority)
                        {
                        // Setting attempted before the write means a marshalling failure from here
                        // on maps to Divergent, not Unavailable.
                        attempted = true;
                        trace("applying one prepared list edit");
                        // A false return or an exception from write is only logged; the outcome
                        // depends on the reread below, not on what write reported.
                        try
                        {
                            if (!write()) trace("native call returned false; reading actual result");
                        }
                        catch (Exception e)
                        {
                            trace("native call threw " + e.GetType().Name + "; reading actual result");
                        }
                        NativeQueueSnapshot actual;
                        // Raw track numbers are requested only when the expected snapshot carried
                        // them.
                        if (!NativeQueueSnapshot.TryRead(api, readVersion, out actual, out reason,
                            includeRaw: expected.RawTrackNumbers != null))
                            return new NativeQueueTransactionResult(
                                NativeQueueTransactionOutcome.Unknown);
                        bool ok;
                        // A verifier that throws counts as a rejection, so the outcome becomes
                        // Divergent.
                        try { ok = confirms(actual); }
                        catch (Exception e)
                        {
                            trace("result verifier threw " + e.GetType().Name);
                            ok = false;
                        }
                        return new NativeQueueTransactionResult(
                            ok ? NativeQueueTransactionOutcome.Confirmed :
                            NativeQueueTransactionOutcome.Divergent, actual);
                        }
                    }
                    finally { Monitor.Exit(CursorLock.Lock); }
                }, out transactionResult))
                    transactionResult =
                        new NativeQueueTransactionResult(NativeQueueTransactionOutcome.Busy);
            }, timeoutMs, null, delegate(Exception e)
            {
                trace("UI transaction threw " + e.GetType().Name);
            }, delegate
            {
                trace("native edit is still running on UI; waiting for its outcome");
            });
            // Failed means Divergent once a write may have run, and Unavailable before that. For
            // example, a failure after the authority was entered gives Divergent.
            if (outcome == UiMarshal.Outcome.NotStarted)
                transactionResult = new NativeQueueTransactionResult(
                    NativeQueueTransactionOutcome.NotStarted);
            else if (outcome == UiMarshal.Outcome.Failed)
                transactionResult = new NativeQueueTransactionResult(
                    attempted ? NativeQueueTransactionOutcome.Divergent :
                    NativeQueueTransactionOutcome.Unavailable);
            trace("result=" + transactionResult.Outcome);
            return transactionResult;
        }
    }
}
