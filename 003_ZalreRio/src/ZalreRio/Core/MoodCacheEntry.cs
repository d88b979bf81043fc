/*
 * Holds one track's extracted audio features, tonal and rhythm statistics, duplicate-detection
 * fields and the *Pct fields, mostly as public fields. Chord concentration, chord entropy and key
 * agreement are derived on demand from ChordsHistogram and KeyVotes, unless a Sidecar* value is
 * set, which is returned instead. MergeWideFrom fills the gaps of a sparse entry from a fuller one
 * by reflection, copying only fields that are still null here.
 */
using System;

namespace ZalreRio.Core
{
    internal class MoodCacheEntry
    {
        public double Valence, Arousal, Confidence;
        public string Genre;
        public string GenreProfileApplied;
        public double SpectralCentroid, SpectralFlux, Loudness, Danceability, Bpm;
        public string Mode, Key;
        public double OnsetRate, ZeroCrossingRate, SpectralRms, SpectralFlatness;
        public double Dissonance, PitchSalience, ChordsChangesRate;
        public double[] Mfcc;
        public double? DynamicRange;
        public string DynamicRangeSource;

        public double? LoudnessMomentary, LoudnessShortTerm, ReplayGain;
        public double? SilenceRate20dB, SilenceRate30dB, SilenceRate60dB;
        public double? SpectralRolloff, SpectralComplexity, SpectralEntropy, SpectralKurtosis, SpectralSkewness, SpectralSpread,
            SpectralStrongPeak, SpectralDecrease, SpectralEnergy, SpectralEnergyLow, SpectralEnergyMidLow, SpectralEnergyMidHigh, SpectralEnergyHigh;
        public double? Hfc;
        public double? BarkCrest, BarkFlatness, BarkKurtosis, BarkSkewness, BarkSpread,
            ErbCrest, ErbFlatness, ErbKurtosis, ErbSkewness, ErbSpread,
            MelCrest, MelFlatness, MelKurtosis, MelSkewness, MelSpread;
        public double? BeatsLoudness, ChordsStrength, HpcpCrest, HpcpEntropy;
        /// <summary>
        /// IsEmpty treats an entry as empty only when this is false and Valence and Arousal are
        /// both exactly zero.
        /// </summary>
        public bool HasRawFeatures;

        // Duplicate-detection fields.
        public string AudioStreamSha256;
        public long? FileSizeBytes;
        public int? DurationMs;
        public string AudioHead64kMd5;

        public int[] SensmeScores;
        public int? SensmeChannel;
        public string SensmeChannelName;

        public double? SmfmBpm;
        public string SpeechLikely, HiresGenuine, LossyTranscodeLikely;
        public double? AverageLoudness;
        public double? BpmFirstPeak, BpmFirstPeakWeight;
        public double? BpmSecondPeak, BpmSecondPeakWeight, BpmSecondPeakSpread;
        public double[] BpmHistogram;
        public string ChordsKey, ChordsScale;
        public double? ChordsNumberRate;
        public double[] ChordsHistogram;
        public double? TuningFrequency, TuningEqualTemperedDeviation, TuningDiatonicStrength, TuningNontemperedEnergyRatio;
        public double[] Hpcp12;
        public double? DynamicComplexity;
        public double[] Thpcp12;
        public double? BeatsIntervalMean, BeatsIntervalStdev, BeatsIntervalMin, BeatsIntervalMax;
        public double? SpectralCentroidStdev, SpectralEnergyStdev, DissonanceStdev,
            PitchSalienceStdev, HpcpEntropyStdev, ZeroCrossingRateStdev;
        public double[] MfccStdev;
        public KeyVoteSet KeyVotes;

        // Pre-computed values that take precedence over the values derived from KeyVotes / ChordsHistogram.
        internal int? SidecarKeyAgreement;
        internal int? SidecarKeyVotesPresent;
        internal double? SidecarChordsConcentration;
        internal double? SidecarChordsEntropy;

        internal bool FromSidecar;

        internal string CatalogKey;

        /// <summary>
        /// HasTonalWave checks this only when FromSidecar is true.
        /// </summary>
        internal bool WideHydrated;

        public double BpmPct, LoudnessPct, CentroidPct, FluxPct, DancePct, OnsetPct, ZcrPct, RmsPct,
            DissonancePct, SaliencePct, ChordsPct, MfccPct;
        public double DynamicRangePct;
        public double HfcPct, SpectralComplexityPct, SpectralEntropyPct;
        public double BeatsLoudnessPct, ChordsStrengthPct, HpcpCrestPct, HpcpEntropyPct;

        public string CamelotCode => ZalreRio.Core.CamelotCode.From(Key, Mode);

        /// <summary>
        /// Only "yes" in any letter case counts; null, empty or any other text returns false.
        /// </summary>
        public static bool IsSpeechExcluded(string speechLikely) =>
            string.Equals(speechLikely, "yes", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// An entry not from a sidecar qualifies on AverageLoudness alone; a sidecar entry also
        /// needs WideHydrated set.
        /// </summary>
        public bool HasTonalWave => AverageLoudness != null && (!FromSidecar || WideHydrated);

        public double? ChordsConcentration // chordsConcentration = max_bin / total over chords_histogram (sidecar)
        {
            get
            {
                if (SidecarChordsConcentration != null) return SidecarChordsConcentration;
                double[] h = ChordsHistogram;
                if (h == null || h.Length == 0) return null;
                double total = 0, max = 0;
                foreach (double v in h)
                {
                    // Zero and negative bins are ignored for both total and max: {2, 0, 6, -1}
                    // gives 6 / 8 = 0.75, and a histogram with no positive bin returns null.
                    if (v <= 0) continue;
                    total += v;
                    if (v > max) max = v;
                }
                return total > 0 ? max / total : (double?)null;
            }
        }

        public double? ChordsEntropy // chordsEntropy = -sum p*ln(p) / ln(n) over chords_histogram (sidecar)
        {
            get
            {
                if (SidecarChordsEntropy != null) return SidecarChordsEntropy;
                double[] h = ChordsHistogram;
                // At least two bins are needed because the result is divided by ln(length), which
                // is zero for one bin.
                if (h == null || h.Length < 2) return null;
                double total = 0;
                foreach (double v in h) if (v > 0) total += v;
                if (total <= 0) return null;
                double entropy = 0;
                foreach (double v in h)
                {
                    if (v <= 0) continue;
                    double p = v / total;
                    entropy -= p * Math.Log(p);
                }
                // Dividing by the log of the full length, zero bins included, scales the result to
                // 0..1: {1, 1, 0, 0} gives ln 2 / ln 4 = 0.5, and equal positive bins give 1.
                return entropy / Math.Log(h.Length);
            }
        }

        /// <summary>
        /// Falls back from the sidecar value to the count of KeyVotes naming Key and Mode, then to
        /// 0 when KeyVotes is null.
        /// </summary>
        public int KeyAgreement => SidecarKeyAgreement ?? KeyVotes?.AgreementWith(Key, Mode) ?? 0;
        public int KeyVotesPresent => SidecarKeyVotesPresent ?? KeyVotes?.PresentCount ?? 0;

        /// <summary>
        /// Both Smfm mood values are always null.
        /// </summary>
        public double? SmfmArousal => null;
        public double? SmfmValence => null;

        public MoodCacheEntry() { }

        /// <summary>True when nothing was extracted.</summary>
        public bool IsEmpty => !HasRawFeatures && Valence == 0 && Arousal == 0;

        // Copies every nullable, array, string or reference field that is still null here from the fuller entry,
        // except the listed fields.
        internal void MergeWideFrom(MoodCacheEntry full)
        {
            if (full == null) return;
            var fields = typeof(MoodCacheEntry).GetFields(
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            foreach (System.Reflection.FieldInfo field in fields)
            {
                Type ft = field.FieldType;
                bool nullable = ft.IsGenericType && ft.GetGenericTypeDefinition() == typeof(Nullable<>);
                // Plain value-type fields such as double, int and bool are skipped because they
                // can never be null, so a zero here is not treated as missing.
                if (!nullable && !ft.IsArray && ft != typeof(string) && !ft.IsClass) continue;
                string name = field.Name;
                // These fields are never copied, so this entry's genre, catalog key, key votes,
                // chord histogram and sidecar overrides stay as they are even when null.
                if (name == "Genre" || name == "GenreProfileApplied"
                    || name == "SidecarKeyAgreement" || name == "SidecarKeyVotesPresent"
                    || name == "SidecarChordsConcentration" || name == "SidecarChordsEntropy"
                    || name == "CatalogKey" || name == "KeyVotes" || name == "ChordsHistogram") continue;
                // A value already present here is never overwritten, so repeated merges keep the
                // first one seen.
                if (field.GetValue(this) != null) continue;       // already carries a value
                object src = field.GetValue(full);
                if (src == null) continue;                        // full lacks it too
                // Arrays and other reference values are assigned, not copied, so both entries
                // share the same instance after the merge.
                field.SetValue(this, src);
            }
        }
    }
}
