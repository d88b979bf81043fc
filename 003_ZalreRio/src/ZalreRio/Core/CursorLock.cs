/*
 * Runs every MusicBee query-cursor call under one static lock and keeps a live record of who holds
 * it for the wedge report. The two query wrappers both go through Run, which counts callers
 * waiting to enter, records the holder's name, thread and start time while inside, and restores
 * the previous holder on the way out. Snapshot reads those shared fields without taking the lock,
 * so it still reports while the lock is stuck.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace ZalreRio.Core
{
    /// <summary>
    /// The one lock over MusicBee's query cursors: a QueryFilesEx walk and a lookup-table walk
    /// share host state, so every cursor call runs under <see cref="Lock"/>. The two query
    /// wrappers name themselves while they hold it and count who waits, for the wedge report.
    /// </summary>
    public static class CursorLock
    {
        /// <summary>Who holds the lock, for how long, and how many counted callers wait.</summary>
        public struct State
        {
            public string Holder;
            public int ThreadId;
            /// <summary>
            /// Milliseconds since the current holder took the lock; 0 when nobody holds it.
            /// </summary>
            public long HeldMs;
            public int Waiting;
        }

        /// <summary>
        /// Code that locks this object directly is serialised too, but it is not named or counted
        /// in Snapshot.
        /// </summary>
        public static readonly object Lock = new object();

        private static string _holder;
        private static int _holderThread;
        private static long _heldSince;
        private static int _waiting;

        public static bool QueryFilesEx(IMusicBeeApi api, string query, out string[] files)
        {
            // The lambda turns the out parameter into a return value so Run can treat both host
            // calls alike.
            return Run("Library_QueryFilesEx", api, query, (a, q) => { a.Library_QueryFilesEx(q, out var f); return f; }, out files);
        }

        public static bool NowPlayingListQueryFilesEx(IMusicBeeApi api, string query, out string[] files)
        {
            return Run("NowPlayingList_QueryFilesEx", api, query, (a, q) => { a.NowPlayingList_QueryFilesEx(q, out var f); return f; }, out files);
        }

        public static State Snapshot()
        {
            var holder = Volatile.Read(ref _holder);
            long since = Interlocked.Read(ref _heldSince);
            return new State
            {
                Holder = holder,
                ThreadId = holder == null ? 0 : Volatile.Read(ref _holderThread),
                HeldMs = holder == null ? 0 : (Stopwatch.GetTimestamp() - since) * 1000 / Stopwatch.Frequency,
                Waiting = Volatile.Read(ref _waiting)
            };
        }

        private static bool Run(string name, IMusicBeeApi api, string query, Func<IMusicBeeApi, string, string[]> call, out string[] files)
        {
            files = null;
            if (api == null) return false;
            Interlocked.Increment(ref _waiting);
            bool entered = false;
            try
            {
                // entered becomes true only once the lock is actually taken, so the outer finally
                // knows whether to exit the lock or to undo the waiting count.
                Monitor.Enter(Lock, ref entered);
                Interlocked.Decrement(ref _waiting);
                // Monitor is reentrant, so a nested Run on the same thread saves the outer holder
                // here and brings it back in the inner finally.
                string outer = _holder;
                int outerThread = _holderThread;
                long outerSince = _heldSince;
                _holder = name;
                _holderThread = Thread.CurrentThread.ManagedThreadId;
                Interlocked.Exchange(ref _heldSince, Stopwatch.GetTimestamp());
                try
                {
                    files = call(api, query ?? "");
                    // A null result and a thrown host call both report false, and in both cases
                    // files stays null.
                    return files != null;
                }
                catch { return false; }
                finally
                {
                    _holder = outer;
                    _holderThread = outerThread;
                    Interlocked.Exchange(ref _heldSince, outerSince);
                }
            }
            finally
            {
                // When the lock was never entered, the increment made before entering is undone
                // here instead of by the decrement after entering.
                if (entered) Monitor.Exit(Lock);
                else Interlocked.Decrement(ref _waiting);
            }
        }
    }
}
