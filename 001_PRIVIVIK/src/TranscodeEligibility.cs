namespace PRIVIVIK
{
    /// <summary>
    /// Transcode eligibility, kept separate so it is testable without a running Hub.
    /// </summary>
    public static class TranscodeEligibility
    {
        /// <summary>Whether a file of this codec kind needs transcoding.</summary>
        public static bool NeedsByCodec(string kind)
        {
            // All of the rule lives in MediaTypes; this only names it for tests.
            return MediaTypes.NeedsTranscodeByCodec(kind);
        }
    }
}
