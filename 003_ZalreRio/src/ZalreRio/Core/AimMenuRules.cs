/*
 * Builds the label and enabled flag for each of the three aiming-menu rows. A row whose input is
 * missing turns into a disabled placeholder, except the same-pool row, which stays enabled.
 */
using System;

namespace ZalreRio.Core
{
    /// <summary>Rows of the aiming menu.</summary>
    public static class AimMenuRules
    {
        /// <summary>
        /// Always enabled: a null or blank pool name gives the generic "new picks" label, otherwise
        /// the trimmed name is appended.
        /// </summary>
        public static Entry SamePool(string poolName)
        {
            string name = string.IsNullOrWhiteSpace(poolName) ? null : poolName.Trim();
            return new Entry(name == null ? "Same pool - new picks" : "Same pool - " + name, true);
        }

        public static Entry ThisTrack(string nowPlayingTitle)
        {
            string title = string.IsNullOrWhiteSpace(nowPlayingTitle) ? null : nowPlayingTitle.Trim();
            if (title == null)
                return new Entry("This track - nothing playing", false);
            return new Entry("This track - " + title, true);
        }

        public static Entry QueueAhead(int queuedAheadCount)
        {
            if (queuedAheadCount <= 0)
                return new Entry("The queue ahead - nothing queued", false);

            // A count of 1 reads "1 track", and 3 reads "3 tracks"; zero or negative counts were
            // disabled above.
            string suffix = queuedAheadCount == 1 ? "1 track" : queuedAheadCount + " tracks";
            return new Entry("The queue ahead - " + suffix, true);
        }

        public struct Entry
        {
            public string Label;
            public bool Enabled;

            public Entry(string label, bool enabled)
            {
                Label = label;
                Enabled = enabled;
            }
        }
    }
}
