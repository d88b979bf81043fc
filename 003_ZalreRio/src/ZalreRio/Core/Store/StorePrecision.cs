using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalreRio.Core.Store
{
    /// <summary>
    /// The shape of an analysis field in the store and the decimal places it carries: <see cref="Dp"/>
    /// on the wire and in the presentation, <see cref="StoreDp"/> as stored.
    /// </summary>
    internal readonly struct StoreFieldSpec
    {
        internal readonly StoreShape Shape;
        /// <summary>Decimal places on the wire and in the HUD presentation.</summary>
        internal readonly int Dp;
        /// <summary>The power of ten the value is stored at.</summary>
        internal readonly int StoreDp;
        internal StoreFieldSpec(StoreShape shape, int dp, int storeDp)
        {
            Shape = shape;
            Dp = dp;
            StoreDp = storeDp;
        }
        public override string ToString() { return Shape + "(dp " + Dp + ", storeDp " + StoreDp + ")"; }
    }

    /// <summary>
    /// The pin of which fixed-point decimal column, and which decimal places on the wire, truedat's
    /// store declares for an analysis field. <c>spectrum.db</c> has no column-type registry, so the
    /// reader cannot infer the precision a column was written at: this is the one authoritative
    /// declaration, keyed by the registry's <c>RealFied.Field.name</c> exactly.
    ///
    /// <para>Read the scale from <see cref="StoreDp(string)"/>, never from <see cref="Dp(string)"/>:
    /// the two differ on some entries.</para>
    /// </summary>
    internal static class StoreFieldPrecision
    {
        /// <summary>The truedat commit the table is taken from.</summary>
        internal const string SourceCommit = "14fe1a3";

        /// <summary>
        /// The blob the table carries: <c>RealDomain.FieldPrecision</c> at
        /// <see cref="SourceCommit"/>.
        /// </summary>
        internal const string SourceBlob = "47de80f5d062daee93efadf8721b64246812b162";

        /// <summary>The table, built once per process.</summary>
        private static readonly Dictionary<string, StoreFieldSpec> Table = Build();

        private static Dictionary<string, StoreFieldSpec> Build()
        {
            // The ordinal comparer makes lookups match the registry name exactly, case included.
            // Add throws on a repeated name, so a name listed twice fails the type initializer and
            // every later access.
            var t = new Dictionary<string, StoreFieldSpec>(StringComparer.Ordinal);
            // -- bare integer columns --
            ints(t, "trackId", "bitUsage_lowestNonZeroBit", "bitUsage_samplesAnalyzed", "smfmChannel", "fingerprint_v1_fileSize", "fingerprint_v1_durationMs", "fingerprint_v1_sampleRate", "fingerprint_v1_channels", "fingerprint_v1_bitDepth", "fingerprint_v1_bitrate", "fingerprint_v1_mp3LameTag_infoTagRevision", "fingerprint_v1_mp3LameTag_vbrMethodCode", "fingerprint_v1_mp3LameTag_lowpassHz", "fingerprint_v1_mp3LameTag_encoderDelay", "fingerprint_v1_mp3LameTag_encoderPadding", "fingerprint_v1_mp3LameTag_musicCrc");
            // -- decimal columns --
            dec(t, 1, "bpm", "spectralCentroid", "spectralRolloff", "bpmFirstPeak", "bpmSecondPeak", "spectralCentroidStdev");
            // Stored at 6 places, shown at 1: a stored 12345678 divides by 10^6 to 12.345678 and
            // is presented as 12.3.
            t.Add("analysisDuration", new StoreFieldSpec(StoreShape.Fixed, 1, 6));
            dec(t, 2, "loudness", "onsetRate", "dynamicRange", "loudnessMomentary", "loudnessShortTerm", "replayGain", "spectralComplexity", "hfc", "beatsLoudness", "hpcpCrest", "tuningFrequency", "bitUsage_effectiveBits", "hfSpectralStructure_peakToMean");
            // The same split: stored at 6 places, presented at 3.
            t.Add("smfmBpm", new StoreFieldSpec(StoreShape.Fixed, 3, 6));
            dec(t, 4, "spectralFlux", "danceability", "dissonance", "pitchSalience", "chordsChangesRate", "silenceRate20dB", "silenceRate30dB", "silenceRate60dB", "spectralEntropy", "spectralKurtosis", "spectralSkewness", "spectralSpread", "spectralStrongPeak", "barkCrest", "barkFlatness", "barkKurtosis", "barkSkewness", "barkSpread", "erbCrest", "erbFlatness", "erbKurtosis", "erbSkewness", "erbSpread", "melCrest", "melFlatness", "melKurtosis", "melSkewness", "melSpread", "chordsStrength", "hpcpEntropy", "keyVotes_krumhansl_strength", "keyVotes_temperley_strength", "keyVotes_edma_strength", "bpmFirstPeakWeight", "bpmFirstPeakSpread", "bpmSecondPeakWeight", "bpmSecondPeakSpread", "chordsNumberRate", "tuningEqualTemperedDeviation", "tuningDiatonicStrength", "tuningNontemperedEnergyRatio", "averageLoudness", "dynamicComplexity", "beatsIntervalMean", "beatsIntervalStdev", "beatsIntervalMin", "beatsIntervalMax", "dissonanceStdev", "pitchSalienceStdev", "hpcpEntropyStdev", "zeroCrossingRateStdev", "bitUsage_bottomBitActivity", "hfSpectralStructure_flatness", "hfSpectralStructure_imagingSymmetry");
            dec(t, 4, "spectralFlatness");
            dec(t, 6, "zeroCrossingRate", "spectralRms", "spectralEnergy", "spectralEnergyLow", "spectralEnergyMidLow", "spectralEnergyMidHigh", "spectralEnergyHigh", "spectralEnergyStdev", "hfEnergyRatio");
            dec(t, 12, "spectralDecrease");
            // -- decimal vectors --
            vecs(t, 4, "mfcc", "chordsHistogram", "hpcp12", "thpcp12", "mfccStdev", "spectralContrastCoeffs", "spectralContrastValleys", "beatsLoudnessBandRatio", "gfcc");
            t.Add("bpmHistogram", new StoreFieldSpec(StoreShape.SparseFixedVec, 4, 4));
            // No scale at all: Pow10(0) gives divisor 1.
            t.Add("smfmScores", new StoreFieldSpec(StoreShape.IntVec, 0, 0));
            return t;
        }

        /// <summary>
        /// Int fields carry no decimal places, stored or shown.
        /// </summary>
        private static void ints(Dictionary<string, StoreFieldSpec> t, params string[] names)
        {
            foreach (var n in names)
                t.Add(n, new StoreFieldSpec(StoreShape.Int, 0, 0));
        }

        /// <summary>
        /// dec and vecs store and show the same places; only the entries added by hand differ.
        /// </summary>
        private static void dec(Dictionary<string, StoreFieldSpec> t, int dp, params string[] names)
        {
            foreach (var n in names)
                t.Add(n, new StoreFieldSpec(StoreShape.Fixed, dp, dp));
        }

        private static void vecs(Dictionary<string, StoreFieldSpec> t, int dp, params string[] names)
        {
            foreach (var n in names)
                t.Add(n, new StoreFieldSpec(StoreShape.FixedVec, dp, dp));
        }

        /// <summary>The declaration for a field, or <c>false</c> when the registry pins no name for it.</summary>
        internal static bool TryGet(string name, out StoreFieldSpec spec)
        {
            // null is looked up as "", which no entry uses, so it answers false instead of
            // throwing.
            return Table.TryGetValue(name ?? "", out spec);
        }

        /// <summary>The declaration for a field truedat's <c>FieldPrecision</c> registry pins by name. Throws for an unpinned name.</summary>
        internal static StoreFieldSpec Get(string name)
        {
            StoreFieldSpec spec;
            // An unpinned name throws rather than defaulting, because a guessed scale would
            // misread every value.
            if (!TryGet(name, out spec))
                throw new InvalidOperationException("StoreFieldPrecision: no entry for '" + name + "' (truedat FieldPrecision " + SourceCommit + " declares none)");
            return spec;
        }

        internal static StoreShape ShapeOf(string name)
        {
            return Get(name).Shape;
        }

        /// <summary>Decimal places the store holds the field at.</summary>
        internal static int StoreDp(string name)
        {
            return Get(name).StoreDp;
        }

        /// <summary>Decimal places on the wire and in the HUD presentation.</summary>
        internal static int Dp(string name)
        {
            return Get(name).Dp;
        }

        /// <summary>The divisor that turns a field's stored long into its decimal value.</summary>
        internal static long Scale(string name)
        {
            // Always from StoreDp. For analysisDuration this gives 1000000, where Dp would give 10
            // and misread the value by a factor of 100000.
            return Pow10(StoreDp(name));
        }

        internal static long Pow10(int dp)
        {
            // 10^18 is the largest power of ten a long holds; 10^19 would overflow.
            if (dp < 0 || dp > 18)
                throw new ArgumentOutOfRangeException("dp", dp, "store dp must be 0..18");
            long v = 1;
            for (int i = 0; i < dp; i++)
                v *= 10;
            return v;
        }

        /// <summary>Every pinned name, for the pin contracts.</summary>
        internal static IEnumerable<string> Names { get { return Table.Keys; } }
        internal static int Count { get { return Table.Count; } }
    }
}
