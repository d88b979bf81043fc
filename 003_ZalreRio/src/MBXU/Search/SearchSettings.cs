/*
 * Plain settings classes that hold only default values and carry `SettingsSection` and
 * `ConfigSetting` metadata (category, tier, range, step, options); none of them contain logic.
 * `SearchSettings` is the root: it holds `Live`, `Dsl`, `Endpoint` and `SavedSearch`. `Endpoint`
 * in turn holds `TopHit`, `Facets` and `Highlights`, and `TopHit` holds `Bias`.
 * `SearchEngineSettings` stands apart from that tree and holds its own `FieldBoosts` and
 * `Personalization` sections. Every nested section is created by its property initializer, so a
 * default-constructed instance can be walked to any leaf without null checks.
 */
using ZalreRio.Core;

namespace MBXU.Search
{
    /// <summary>
    /// Search-engine settings.
    ///
    /// Section layout:
    ///   Search              — top-level toggles (DisableStrictSearch, SearchEngine) + Live + Dsl.
    ///   Search.Endpoint     — federated /search endpoint.
    ///   Search.SavedSearch  — saved-search settings.
    /// </summary>
    [SettingsSection]
    public class SearchSettings
    {
        [ConfigSetting(Category = "Search", Description = "When true, defaults to substring matching instead of strict whole-word. Per-call ?substring=true|false override on /library/search still wins.")]
        public bool DisableStrictSearch { get; set; } = false;

        /// <summary>
        /// `Live` and `Dsl` have no `ConfigSetting` attribute because they are whole sub-sections
        /// rather than single values. Assigning null through these setters would undo the non-null
        /// default.
        /// </summary>
        public LiveSearchSettings Live { get; set; } = new LiveSearchSettings();
        public SearchDslSettings Dsl { get; set; } = new SearchDslSettings();

        /// <summary>
        /// The engine choice is an ordinary string. Only the `Options` metadata lists the accepted
        /// values, so code that reads it has to compare against the literal "mb" or "fts5".
        /// </summary>
        [ConfigSetting(Category = "Search", Description = "Selected search engine. 'mb' = MusicBee-API path (default); 'fts5' = SQLite FTS5 with BM25 + personalization.", Options = new[] { "mb", "fts5" })]
        public string SearchEngine { get; set; } = "mb";

        /// <summary>
        /// `Endpoint` and `SavedSearch` become the dotted sections `Search.Endpoint` and
        /// `Search.SavedSearch` described in the summary above.
        /// </summary>
        public SearchEndpointSettings Endpoint { get; set; } = new SearchEndpointSettings();
        public SavedSearchSettings SavedSearch { get; set; } = new SavedSearchSettings();
    }

    [SettingsSection]
    public class SearchEndpointSettings
    {
        [ConfigSetting(Category = "Search Endpoint", Description = "Master toggle for the federated /search endpoint. false removes /search (404); /library/search is unaffected.")]
        public bool Enabled { get; set; } = true;

        /// <summary>
        /// Applies to each bucket separately. With the four default buckets and no `?limit=`, a
        /// response can hold up to 4 × 20 = 80 items.
        /// </summary>
        [ConfigSetting(Category = "Search Endpoint", Description = "Per-bucket default page size when ?limit= is omitted.", Min = 5, Max = 200)]
        public int DefaultBucketLimit { get; set; } = 20;

        /// <summary>
        /// Has no `ConfigSetting` attribute, so it carries no range or option metadata. The array
        /// is mutable and is shared by anything that reads this instance.
        /// </summary>
        public string[] DefaultBuckets { get; set; } = new[] { "artists", "albums", "tracks", "playlists" };

        public TopHitSettings TopHit { get; set; } = new TopHitSettings();
        public FacetSettings Facets { get; set; } = new FacetSettings();
        public HighlightSettings Highlights { get; set; } = new HighlightSettings();

        /// <summary>
        /// With the default of 5, a cursor issued at minute 0 is still usable at minute 4 but not
        /// after minute 5.
        /// </summary>
        [ConfigSetting(Category = "Search Endpoint", Description = "Cursor TTL in minutes. Cursors older than this return HTTP 410 Gone.", Min = 1, Max = 60)]
        public int CursorTtlMinutes { get; set; } = 5;
    }

    [SettingsSection]
    public class TopHitSettings
    {
        [ConfigSetting(Category = "Search Endpoint", Description = "Show top-hit chooser in /search response. false omits topHit without disabling bucket evaluation.")]
        public bool Enabled { get; set; } = true;

        /// <summary>
        /// Bias is nested under `TopHit`, so turning off `TopHit.Enabled` leaves these weights
        /// stored but unused in the response.
        /// </summary>
        public TopHitBias Bias { get; set; } = new TopHitBias();
    }

    [SettingsSection]
    public class TopHitBias
    {
        /// <summary>
        /// Worked example, assuming the same base score of 10 for every kind: the defaults yield
        /// artist 15, album 13, playlist 12 and track 10. On a tie, artists therefore win the top
        /// hit.
        /// </summary>
        [ConfigSetting(Category = "Top Hit Bias", Tier = SettingTier.Advanced, Description = "Multiplier for artist matches in top-hit selection. 0 excludes artists from top-hit.", Min = 0, Max = 5, Step = 0.1)]
        public double Artist { get; set; } = 1.5;

        [ConfigSetting(Category = "Top Hit Bias", Tier = SettingTier.Advanced, Description = "Multiplier for album matches.", Min = 0, Max = 5, Step = 0.1)]
        public double Album { get; set; } = 1.3;

        [ConfigSetting(Category = "Top Hit Bias", Tier = SettingTier.Advanced, Description = "Multiplier for playlist matches.", Min = 0, Max = 5, Step = 0.1)]
        public double Playlist { get; set; } = 1.2;

        [ConfigSetting(Category = "Top Hit Bias", Tier = SettingTier.Advanced, Description = "Multiplier for track matches.", Min = 0, Max = 5, Step = 0.1)]
        public double Track { get; set; } = 1.0;
    }

    [SettingsSection]
    public class FacetSettings
    {
        [ConfigSetting(Category = "Search Endpoint", Description = "Compute facets when ?facets= is requested. false makes ?facets= a no-op (response: {}).")]
        public bool Enabled { get; set; } = true;

        /// <summary>
        /// Lists the facet names, four by default. This is a plain array with no option metadata.
        /// </summary>
        public string[] Allowed { get; set; } = new[] { "genre", "decade", "rating", "year" };
    }

    [SettingsSection]
    public class HighlightSettings
    {
        [ConfigSetting(Category = "Search Endpoint", Description = "Server-side match highlights in /search response (position pairs, never markup).")]
        public bool Enabled { get; set; } = true;

        /// <summary>
        /// With the default of 5, a field containing eight matches reports only five ranges.
        /// </summary>
        [ConfigSetting(Category = "Search Endpoint", Description = "Maximum highlight ranges returned per field per result.", Min = 1, Max = 20)]
        public int MaxRangesPerField { get; set; } = 5;
    }

    /// <summary>
    /// Settings for the FTS5 search engine.
    /// </summary>
    [SettingsSection]
    public class SearchEngineSettings
    {
        /// <summary>
        /// Defaults to off. It is marked Advanced because of the storage cost noted in its
        /// description.
        /// </summary>
        [ConfigSetting(Category = "FTS5 Engine", Tier = SettingTier.Advanced, Description = "Index full lyrics text. Adds 3-5 GB at 200k tracks. Reserved for C3 schema.")]
        public bool IndexLyrics { get; set; } = false;

        [ConfigSetting(Category = "FTS5 Engine", Description = "Index Comment field for full-text search.")]
        public bool IndexComments { get; set; } = true;

        /// <summary>
        /// The default tokenizer is the one that `RemoveDiacritics` below refers to.
        /// </summary>
        [ConfigSetting(Category = "FTS5 Engine", Tier = SettingTier.Advanced, Description = "FTS5 tokenizer. unicode61=default, porter=stemmer, ascii=faster no diacritic folding.", Options = new[] { "unicode61", "porter", "ascii" })]
        public string Tokenizer { get; set; } = "unicode61";

        /// <summary>
        /// The default of 2 is the broadest folding level in the 0–2 range.
        /// </summary>
        [ConfigSetting(Category = "FTS5 Engine", Tier = SettingTier.Advanced, Description = "FTS5 unicode61 remove_diacritics. 0=off, 1=ASCII-only, 2=Unicode-wide.", Min = 0, Max = 2)]
        public int RemoveDiacritics { get; set; } = 2;

        /// <summary>
        /// Zero is a sentinel value rather than a size, so a check against this setting has to
        /// treat 0 separately from real caps.
        /// </summary>
        [ConfigSetting(Category = "FTS5 Engine", Tier = SettingTier.Advanced, Description = "Cap on index size in megabytes. 0 = no cap.", Min = 0, Max = 100000)]
        public int MaxIndexSizeMb { get; set; } = 0;

        [ConfigSetting(Category = "FTS5 Engine", Tier = SettingTier.Advanced, Description = "Parallel readers during cold-start index build.", Min = 1, Max = 16)]
        public int ColdStartParallelism { get; set; } = 2;

        /// <summary>
        /// The minimum of 100 keeps at least a few pages of results available to paginate.
        /// </summary>
        [ConfigSetting(Category = "FTS5 Engine", Tier = SettingTier.Advanced, Description = "Hard cap on FTS5 result rows considered before pagination.", Min = 100, Max = 100000)]
        public int MaxCandidates { get; set; } = 10000;

        /// <summary>
        /// `FieldBoosts` and `Personalization` are nested sections, eagerly created like those in
        /// `SearchSettings`.
        /// </summary>
        public FieldBoostsSettings FieldBoosts { get; set; } = new FieldBoostsSettings();
        public PersonalizationSettings Personalization { get; set; } = new PersonalizationSettings();

        [ConfigSetting(Category = "FTS5 Engine", Tier = SettingTier.Advanced, Description = "Emit per-query BM25 score breakdowns to Debug log.")]
        public bool Debug { get; set; } = false;
    }
}
