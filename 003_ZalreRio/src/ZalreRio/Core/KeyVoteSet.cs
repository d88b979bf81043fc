/*
 * Groups up to three key/scale estimates and counts how many of the present ones match a requested
 * key and scale, case-insensitively, through a pipe-joined signature.
 */
namespace ZalreRio.Core
{
    internal class KeyVote
    {
        public string Key, Scale;
        public double Strength;
        /// <summary>
        /// Null parts become empty text, so a key-only vote still gets a signature; AgreementWith
        /// skips such votes before comparing.
        /// </summary>
        public string Signature => ((Key ?? "") + "|" + (Scale ?? "")).ToLowerInvariant();
    }

    internal class KeyVoteSet
    {
        public KeyVote Krumhansl, Temperley, Edma;
        public System.Collections.Generic.IEnumerable<KeyVote> Present
        {
            get
            {
                if (Krumhansl != null) yield return Krumhansl;
                if (Temperley != null) yield return Temperley;
                if (Edma != null) yield return Edma;
            }
        }
        public int PresentCount
        {
            // Counts 0 to 3 by enumerating Present, which skips null votes.
            get { int n = 0; foreach (KeyVote v in Present) n++; return n; }
        }
        public int AgreementWith(string key, string scale)
        {
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(scale)) return 0;
            string want = (key + "|" + scale).ToLowerInvariant();
            int n = 0;
            foreach (KeyVote v in Present)
            {
                if (string.IsNullOrEmpty(v.Key) || string.IsNullOrEmpty(v.Scale)) continue;
                if (v.Signature == want) n++;
            }
            return n;
        }
    }
}
