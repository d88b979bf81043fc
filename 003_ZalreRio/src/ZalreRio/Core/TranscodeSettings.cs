namespace ZalreRio.Core
{
    /// <summary>
    /// On-the-fly transcoding — converting files whose codec the browser
    /// cannot decode, so the whole library plays in Listen Here.
    ///
    ///   - Enabled off is fully dormant: nothing is searched for, nothing is
    ///     converted, nothing is served differently. This is the default —
    ///     transcoding is opt-in.
    ///   - Converted copies are cached. The cache may be deleted at any time;
    ///     sources are never modified.
    /// </summary>
    [SettingsSection]
    public class TranscodeSettings
    {
        /// <summary>
        /// Convert files in codecs the browser cannot play. Off by default.
        /// Requires ffmpeg.
        /// </summary>
        [ConfigSetting(Category = "Transcoding",
            Description = "Convert files this browser cannot play, so the whole library plays in Listen Here. Requires ffmpeg. Off means fully dormant — nothing is searched for, nothing is converted, and nothing is served differently.")]
        public bool Enabled { get; set; } = false;

        /// <summary>
        /// What unplayable files are converted into. "flac" by default: the
        /// sources are already lossy, and converting into another lossy format
        /// compresses them a second time.
        /// </summary>
        [ConfigSetting(Category = "Transcoding",
            Description = "What unplayable files are converted into. FLAC by default: these sources are already lossy, and converting into another lossy format compresses them a second time.")]
        public string Format { get; set; } = "flac";

        /// <summary>
        /// Explicit path to ffmpeg. Blank = find it automatically and write
        /// back what was found.
        /// </summary>
        [ConfigSetting(Category = "Transcoding",
            Description = "Full path to ffmpeg. Blank = find it automatically — PATH, and alongside a configured truedat — and write back what was found, so you can see which executable is actually in use.")]
        public string FfmpegPath { get; set; } = "";

        /// <summary>
        /// Where converted copies are kept. Blank uses a folder under ZalreRio's
        /// own app data.
        /// </summary>
        [ConfigSetting(Category = "Transcoding", Tier = SettingTier.Advanced,
            Description = "Where converted copies are kept. Blank = a folder under ZalreRio's own app data. Your library is never modified; this cache can be deleted at any time and rebuilds on demand.")]
        public string CacheDir { get; set; } = "";

        /// <summary>
        /// Size limit on the cache. When it is reached the oldest entries are
        /// removed first.
        /// </summary>
        [ConfigSetting(Category = "Transcoding", Tier = SettingTier.Advanced,
            Description = "Size limit for converted copies. When it is reached the oldest are removed first.")]
        public int CacheLimitMb { get; set; } = 2048;
    }
}
