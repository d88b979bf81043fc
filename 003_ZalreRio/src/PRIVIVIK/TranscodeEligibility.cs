/*
 * Asks MediaTypes whether a kind's codec needs transcoding, adding no logic.
 */
namespace PRIVIVIK
{
    public static class TranscodeEligibility
    {
        public static bool NeedsByCodec(string kind)
        {
            return MediaTypes.NeedsTranscodeByCodec(kind);
        }
    }
}
