using System;
using System.Collections.Generic;

namespace ZalreRio.Core.Stations
{
    /// <summary>
    /// A radio program: an ordered, dwell-based schedule of stations,
    /// persisted by <see cref="ProgramStore"/>.
    /// </summary>
    public class Program
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public List<ProgramEntry> Entries { get; set; } = new();
        /// <summary>Start over at the first entry after the last one.</summary>
        public bool Loop { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
    }

    /// <summary>
    /// One step of a program: a station and how long it plays, in tracks or in
    /// minutes (at most one of them; the last entry may have neither).
    /// </summary>
    public class ProgramEntry
    {
        public string StationId { get; set; } = string.Empty;
        public int? DwellTracks { get; set; }
        public int? DwellMinutes { get; set; }
        /// <summary>Ease the hand-over into the next station instead of cutting at the boundary.</summary>
        public bool EaseBoundary { get; set; }
    }
}
