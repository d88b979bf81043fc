using System;
using System.Collections.Generic;

namespace ZalreRio.REST
{
    // The disagreement-mining curation filter.
    //
    // Instead of rating every candidate crop, the rater only adjudicates the crops where the model
    // and SMFM's independent valence reading disagree. This picks which crop of a pool to rate:
    // the most-disagreed candidate, preferring the rarest sub-select quadrant when it is nearly as
    // disagreed as the overall winner.
    //
    // It is a soft bias, never a hard reject: when the rarest quadrant has no candidate close to the
    // top score, the highest-scoring candidate overall is chosen instead.
    public static class DisagreementPicker
    {
        // The asymmetric valence/arousal weighting of the disagreement signal: valence disagreement
        // counts for more than arousal disagreement.
        public const double ValenceWeight = 0.8;
        public const double ArousalWeight = 0.2;

        // Candidates whose score is within this band of the single most-disagreed candidate are
        // treated as "near-equal" and competed on which falls in the rarest quadrant — so a big
        // model outlier in a common quadrant does not shadow a much rarer, nearly-as-unsure crop.
        public const double TopBand = 0.05;

        // One crop pool entry, summarised to what the picker needs: the model (v, a) point, SMFM's
        // (valence, arousal) reading, and the candidate's sub-select quadrant index.
        public struct Candidate
        {
            public double ModelV;
            public double ModelA;
            public double SmfmV;
            public double SmfmA;
            public int Quad;
        }

        // The weighted disagreement score. Positive when model and SMFM disagree; 0 when they agree.
        // Higher = more interesting to rate.
        public static double Score(double modelV, double modelA, double smfmV, double smfmA)
        {
            // Always non-negative. For example, model (0.5, 0.2) against SMFM (0.1, 0.6) gives
            // 0.8·0.4 + 0.2·0.4 = 0.40.
            return ValenceWeight * Math.Abs(modelV - smfmV) + ArousalWeight * Math.Abs(modelA - smfmA);
        }

        // Index of the candidate to rate, or -1 for an empty pool. Policy: take the highest score
        // overall; among candidates within TopBand of that score, prefer one in the rarest quadrant
        // (ties → higher score); if none of them is in the rarest quadrant, fall back to the overall
        // winner.
        public static int Pick(IReadOnlyList<Candidate> candidates, int rarestQuad)
        {
            // A null pool is treated as empty.
            if (candidates == null || candidates.Count == 0) return -1;

            int best = 0;
            double bestScore = double.MinValue;
            for (int i = 0; i < candidates.Count; i++)
            {
                Candidate c = candidates[i];
                double s = Score(c.ModelV, c.ModelA, c.SmfmV, c.SmfmA);
                // Strict > keeps the earliest index on ties, and a NaN score never wins. If every
                // score is NaN, index 0 is returned.
                if (s > bestScore) { bestScore = s; best = i; }
            }

            int pick = -1;
            double pickScore = double.MinValue;
            for (int i = 0; i < candidates.Count; i++)
            {
                Candidate c = candidates[i];
                if (c.Quad != rarestQuad) continue;
                double s = Score(c.ModelV, c.ModelA, c.SmfmV, c.SmfmA);
                // The band is absolute, not relative: with a top score of 0.40, a rarest-quadrant
                // candidate at 0.36 qualifies and one at 0.34 does not. The strict > keeps the
                // earliest index among equal scores.
                if (s >= bestScore - TopBand && s > pickScore) { pickScore = s; pick = i; }
            }
            // This also covers a rarestQuad value that no candidate carries.
            return pick >= 0 ? pick : best;
        }
    }
}
