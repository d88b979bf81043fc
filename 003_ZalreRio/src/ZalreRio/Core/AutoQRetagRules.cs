using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalreRio.Core
{
    /// <summary>
    /// Pure data-driven rule for when a library track's cached auto-tags need
    /// regenerating after a tag-engine settings change. Lives in the pure
    /// Core layer (no Win32/WinForms/Media dependencies) so it's testable
    /// without MusicBeePlugin.dll loaded.
    /// </summary>
    internal static class AutoQRetagRules
    {
        /// <summary>
        /// True when a config.ini write touched anything that feeds the
        /// tag/feature engine and therefore invalidates every cached auto-tag.
        /// <paramref name="updatedKeys"/> are the keys changed by the write.
        ///
        /// AutoQ (the song selector) and training save constantly and never
        /// touch `estimation.*` or `moodChannels` — so an AutoQ-only change is
        /// correctly not-a-match here, leaving the whole library's auto-tags
        /// valid.
        /// </summary>
        public static bool NeedsRetag(IEnumerable<string> updatedKeys)
        {
            // A null key list and null keys both mean no retag. Matching is ordinal and
            // case-sensitive. "moodChannels" has no trailing dot, so it matches that key and any
            // key that begins with it.
            return updatedKeys != null && updatedKeys.Any(u =>
                u != null &&
                (u.StartsWith("estimation.", StringComparison.Ordinal) ||
                 u.StartsWith("moodChannels", StringComparison.Ordinal)));
        }
    }
}
