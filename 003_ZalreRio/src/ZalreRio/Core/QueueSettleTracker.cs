/*
 * Tracks whether queue changes are still unobserved: NoteChange bumps an atomic counter,
 * BeginObserve returns its value as a token, and IsPending stays true until EndObserve stores a
 * token equal to the latest count.
 */
using System.Threading;

namespace ZalreRio.Core
{
    public sealed class QueueSettleTracker
    {
        private int _changes;
        private int _observed;

        public void NoteChange()
        {
            Interlocked.Increment(ref _changes);
        }

        public int BeginObserve()
        {
            return Volatile.Read(ref _changes);
        }

        public void EndObserve(int token)
        {
            Volatile.Write(ref _observed, token);
        }

        public bool IsPending
        {
            get { return !(Volatile.Read(ref _changes) == Volatile.Read(ref _observed)); }
        }
    }
}
