using System.Collections.Generic;

namespace MBXU.Search
{
    /// <summary>Search.Dsl: the query language's options.</summary>
    public class SearchDslSettings
    {
        /// <summary>Named date expansions ("now-Nd" or absolute dates) the DSL accepts for date keys.</summary>
        public Dictionary<string, string> DateAliases { get; set; } = new Dictionary<string, string>();

        /// <summary>Lets the lyrics post-filter search lyrics text.</summary>
        public bool AllowLyricSearch { get; set; }

        /// <summary>Above this many candidates the post-filters are skipped and the result is capped; 0 = no cap.</summary>
        public int MaxPostFilterCandidates { get; set; }
    }

    /// <summary>Search.Live: search-as-you-type.</summary>
    public class LiveSearchSettings
    {
    }

    /// <summary>Search.SavedSearch: saved searches.</summary>
    public class SavedSearchSettings
    {
        /// <summary>Runs the saved-search scheduler's ticks.</summary>
        public bool Enabled { get; set; } = true;

        /// <summary>Mutes every saved search's SearchMatched push at once.</summary>
        public bool AllMuted { get; set; }

        /// <summary>Scheduler tick interval (floor 30 s).</summary>
        public int EvaluateIntervalSeconds { get; set; } = 60;

        /// <summary>Broadcast cap per hour for a saved search that sets none of its own.</summary>
        public int DefaultThrottlePerHour { get; set; } = 10;
    }

    /// <summary>Search.FieldBoosts: per-field ranking weights.</summary>
    public class FieldBoostsSettings
    {
    }

    /// <summary>Search.Personalization: ranking by listening history.</summary>
    public class PersonalizationSettings
    {
    }
}
