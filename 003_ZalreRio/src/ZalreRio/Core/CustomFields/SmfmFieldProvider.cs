// The SMFM provider: the raw Sony scores of the mood catalog, for inspection only.
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalreRio.Core.CustomFields
{
    /// <summary>
    /// The Sony (SMFM) scores the mood catalog holds per track (MoodCacheEntry.SensmeScores). Its V/A
    /// field writing is retired, so it has no target fields; the scores stay readable through ScoresFor.
    /// </summary>
    internal sealed class SmfmFieldProvider : ICustomFieldProvider
    {
        private static readonly IReadOnlyList<CustomFieldTarget> NoTargets = new CustomFieldTarget[0];
        private readonly Func<MoodCache> _cache;
        private readonly HubSettings _settings;

        public SmfmFieldProvider(Func<MoodCache> cache, HubSettings settings)
        {
            _cache = cache ?? throw new ArgumentNullException(nameof(cache));
            _settings = settings;
        }

        public string Id => "smfm";
        public string DisplayName => "Sony SMFM scores";
        /// <summary>Score inspection is switched on in Labs (customFields.smfmInspection).</summary>
        public bool Enabled => _settings?.CustomFields?.SmfmInspection ?? false;
        public IReadOnlyList<CustomFieldTarget> Targets => NoTargets;

        private IReadOnlyDictionary<string, MoodCacheEntry> Entries
            => _cache()?.GetSnapshot() ?? new Dictionary<string, MoodCacheEntry>();

        public IEnumerable<string> CandidateTracks() => Entries.Keys;

        public bool HasData(string trackUrl) => ScoresFor(trackUrl) != null;

        public IReadOnlyList<string> Produce(string trackUrl)
            => ScoresFor(trackUrl)?.Select(s => s.ToString(System.Globalization.CultureInfo.InvariantCulture)).ToList();

        public CustomFieldCoverage GetCoverage()
        {
            var entries = Entries;
            return new CustomFieldCoverage { Total = entries.Count, WithData = entries.Values.Count(e => e?.SensmeScores?.Length > 0) };
        }

        /// <summary>Reads the live catalog on every call, so there is nothing held to refresh.</summary>
        public void Refresh() { }

        /// <summary>The track's Sony scores; null when the catalog has none for it.</summary>
        public int[] ScoresFor(string trackUrl)
        {
            var scores = _cache()?.LookupMoodCache(trackUrl)?.SensmeScores;
            return scores != null && scores.Length > 0 ? scores : null;
        }
    }
}
