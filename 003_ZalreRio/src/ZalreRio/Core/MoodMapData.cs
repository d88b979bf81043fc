using System.Collections.Generic;

namespace ZalreRio.Core
{
    /// <summary>One plotted track.</summary>
    public sealed class MoodMapPoint
    {
        public string Url;
        public double Valence;
        public double Arousal;
        /// <summary>Index into <see cref="MoodMapData.Genres"/>, -1 when the track has no genre.</summary>
        public int GenreIndex;
        /// <summary>Index into <see cref="MoodMapData.Moods"/>, -1 when no channel matches.</summary>
        public int MoodIndex = -1;
    }

    /// <summary>One mood channel as the map shows it.</summary>
    public sealed class MoodMapMood
    {
        public string Name;
        public string Emoji;
    }

    /// <summary>Everything the map draws: chips, their totals and the plotted points.</summary>
    public sealed class MoodMapData
    {
        /// <summary>
        /// Build never sets this. With zero points and this false, the note reads as still loading.
        /// </summary>
        public bool Ready;
        public int LibraryCount;
        /// <summary>
        /// The placed tracks, as opposed to LibraryCount, which counts every url that was asked
        /// about.
        /// </summary>
        public int Count => Points.Count;
        public List<string> Genres = new List<string>();
        /// <summary>
        /// Parallel to Genres, and MoodCounts is parallel to Moods in the same way.
        /// </summary>
        public List<int> GenreCounts = new List<int>();
        public List<MoodMapMood> Moods = new List<MoodMapMood>();
        public List<int> MoodCounts = new List<int>();
        public List<MoodMapPoint> Points = new List<MoodMapPoint>();
    }
}
