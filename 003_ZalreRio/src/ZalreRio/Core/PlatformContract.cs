using System;
using PRIVIVIK;

namespace ZalreRio.Core
{
    /// <summary>The rules a registering charm's identity follows.</summary>
    public static class PlatformContract
    {
        /// <summary>
        /// A registered id is publisher-namespaced (com.example.thing): two or more dot-separated
        /// segments of letters, digits, '-' and '_', and it can name a record file.
        /// </summary>
        public static bool IsValidRegisteredId(string id)
        {
            if (!CharmRecords.IsStorableId(id)) return false;
            var segments = id.Split('.');
            if (segments.Length < 2) return false;
            foreach (var segment in segments)
            {
                if (segment.Length == 0) return false;
                foreach (var ch in segment)
                    if (!(ch < 128 && (char.IsLetterOrDigit(ch) || ch == '-' || ch == '_'))) return false;
            }
            return true;
        }
    }

    /// <summary>The trust tier recorded for a proc charm's calling process.</summary>
    public static class TierPolicy
    {
        /// <summary>"signed" for an image with a trusted signature, "unsigned" for anything else,
        /// an unresolved image included (see PromptPolicy's loud tiers).</summary>
        public static string ForProc(ImageTrustResult trust)
        {
            return trust != null && (trust.State == ImageTrustState.Verified || trust.State == ImageTrustState.NotPinned)
                ? "signed" : "unsigned";
        }
    }
}
