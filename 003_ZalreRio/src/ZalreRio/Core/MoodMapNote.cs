using System.Globalization;

namespace ZalreRio.Core
{
    /// <summary>The note shown above the mood map.</summary>
    /// <remarks>
    /// Pure, for the same reason <see cref="MoodMapBuilder"/> is: the strings are the user's
    /// description of the map, and they can be checked without a view.
    /// </remarks>
    public static class MoodMapNote
    {
        /// <summary>
        /// The note for this map, or the state it is in: a build still running, nothing placed, or how many placed.
        /// Never empty, because the note is visible the whole time and a blank space above the canvas is what
        /// this exists to avoid.
        /// </summary>
        public static string For(MoodMapData map)
        {
            if (map == null) return "Loading the map…";
            // Zero points before Ready means the build has not finished. After Ready, zero means
            // nothing was placed.
            if (map.Count == 0 && !map.Ready) return "Moods are still loading…";
            if (map.Count == 0) return "No tracks have a mood position yet — scan your library in AutoQ to place them.";
            // Invariant culture keeps the digit grouping fixed, so 23000 shows as "23,000"
            // whatever the device locale.
            var inv = CultureInfo.InvariantCulture;
            return map.Count.ToString("N0", inv) + " of " + map.LibraryCount.ToString("N0", inv)
                + " tracks have a mood position.";
        }
    }
}
