using System;

namespace ZalreRio.Core
{
    /// <summary>A named preset of the AutoQ tuning knobs, persisted by <see cref="TuningStore"/>.</summary>
    public class SavedTuning
    {
        public string Name { get; set; }
        /// <summary>The tuning fields captured from the live AutoQ settings.</summary>
        public AutoQSettings Values { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
    }
}
