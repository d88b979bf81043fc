using System;
using System.Collections.Generic;

namespace ZalreRio.Core
{
    /// <summary>
    /// Queue Connect's mechanics: the shape check, the rows the effect
    /// removes, and the budgeted fill, NPL-row addressed and host-free.
    /// </summary>
    public static class QueueConnect
    {
        /// <summary>The message shown when the queued shape does not fit.</summary>
        public const string TeachMessage =
            "Queue 2-3 tracks next, then Connect fills the journey between them.";

        /// <summary>
        /// Connect needs two or three tracks ahead; null when the shape fits.
        /// </summary>
        public static string ShapeError(int aheadCount)
        {
            // Only 2 or 3 fit; 0, 1 or 4 tracks ahead get the message.
            return aheadCount == 2 || aheadCount == 3 ? null : TeachMessage;
        }

        /// <summary>
        /// The rows the effect removes, deepest first: removing backward
        /// means no removal ever shifts a row still to be removed.
        /// </summary>
        public static IReadOnlyList<int> RemovalIndices(int currentIndex, int aheadCount)
        {
            if (aheadCount < 0) throw new ArgumentOutOfRangeException("aheadCount");
            var indices = new List<int>(aheadCount);
            // For example, current 5 with 3 ahead gives 8, 7, 6. With 0 ahead the list is empty.
            for (int index = currentIndex + aheadCount; index > currentIndex; index--)
                indices.Add(index);
            return indices;
        }

        /// <summary>
        /// Prefix of an already-ordered pool up to the budget. Negative
        /// (unknown) durations contribute zero.
        /// </summary>
        public static List<T> TakeUntilBudget<T>(
            IReadOnlyList<T> ordered, Func<T, int> durationSeconds, int budgetSeconds)
        {
            var taken = new List<T>();
            if (ordered == null) return taken;
            int spent = 0;
            foreach (var item in ordered)
            {
                taken.Add(item);
                // The item that crosses the budget is included. For example, budget 600 with
                // durations 240, -1, 240, 200 gives spent 240, 240, 480, 680, so all four are
                // taken. A budget of zero or less takes just the first item.
                spent += Math.Max(0, durationSeconds(item));
                if (spent >= budgetSeconds) break;
            }
            return taken;
        }
    }
}
