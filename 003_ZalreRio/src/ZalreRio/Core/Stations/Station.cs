using System;
using System.Collections.Generic;

namespace ZalreRio.Core.Stations
{
    /// <summary>
    /// A curated station: the recipe that drives a station's playback.
    /// Name/Flow/SeedUrls/GenreQuotaExempt/Filter/Tightness describe the session shape;
    /// Freshness/TargetMinutes/Mood/Journey are metadata the seed path doesn't consume.
    /// </summary>
    public class Station
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Flow { get; set; } = string.Empty;
        /// <summary>Always a list in memory (the seed pool).</summary>
        public List<string> SeedUrls { get; set; } = new();
        public bool GenreQuotaExempt { get; set; } = true;
        public string Filter { get; set; } = string.Empty;
        /// <summary>
        /// This default applies when the value is unset; nothing here checks its range.
        /// </summary>
        public double Tightness { get; set; } = 0.38;
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        /// <summary>Metadata kept with the station; the seed path does not consume it.</summary>
        public AutoQFreshness? Freshness { get; set; }
        public int? TargetMinutes { get; set; }
        public string? Mood { get; set; }
        public JourneySpec? Journey { get; set; }
    }

    /// <summary>Desired journey shape - metadata kept on the curated station.</summary>
    public class JourneySpec
    {
        /// <summary>Waypoint URLs, shaping order.</summary>
        public List<string> Waypoints { get; set; } = new();
        public bool Fresh { get; set; } = true;
        /// <summary>
        /// Independent of Station.TargetMinutes; nothing here keeps the two in step.
        /// </summary>
        public int? TargetMinutes { get; set; }
    }

    /// <summary>
    /// One station recipe - <b>Flow</b>, <b>Seeds</b>,
    /// <b>GenreQuotaExempt</b>, <b>Tightness</b>, plus optional metadata.
    /// </summary>
    public sealed class StationRecipe
    {
        /// <summary>
        /// Null flow and mood become empty strings, and null seeds become an empty array. A seeds
        /// list passed in is kept as given, not copied.
        /// </summary>
        public StationRecipe(string flow, IReadOnlyList<string>? seeds,
            bool genreQuotaExempt, double tightness,
            AutoQFreshness? freshness, int? targetMinutes, string? mood)
        {
            Flow = flow ?? string.Empty;
            Seeds = seeds ?? Array.Empty<string>();
            GenreQuotaExempt = genreQuotaExempt;
            Tightness = tightness;
            Freshness = freshness;
            TargetMinutes = targetMinutes;
            Mood = mood ?? string.Empty;
        }

        public string Flow { get; }
        public IReadOnlyList<string> Seeds { get; }
        public bool GenreQuotaExempt { get; }
        public double Tightness { get; }
        /// <summary>Metadata - carried, not consumed by the seed path.</summary>
        public AutoQFreshness? Freshness { get; }
        public int? TargetMinutes { get; }
        public string Mood { get; }
    }
}
