/*
 * Holds one genre's multipliers for the arousal and valence feature values, each defaulting to 1.0
 * so an unedited profile leaves the features unscaled. Validate clamps the multipliers it names
 * into 0–5 in place.
 */
using System;

namespace ZalreRio.Core
{
    /// <summary>
    /// Per-genre multipliers applied to arousal/valence feature values.
    /// 1.0 = no change. Values >1 boost the feature's contribution; <1 dampen it.
    /// </summary>
    public class GenreWeightProfile
    {
        /// <summary>
        /// Defaults to an empty string, so it is not null unless explicitly set to null.
        /// </summary>
        public string Name { get; set; } = "";

        // Arousal feature multipliers (default 1.0 = unchanged)
        public double Bpm { get; set; } = 1.0;
        public double Loudness { get; set; } = 1.0;
        public double Flux { get; set; } = 1.0;
        public double Centroid { get; set; } = 1.0;
        public double Dance { get; set; } = 1.0;
        public double OnsetRate { get; set; } = 1.0;
        public double Zcr { get; set; } = 1.0;
        public double Rms { get; set; } = 1.0;

        // Valence feature multipliers
        public double Mode { get; set; } = 1.0;
        /// <summary>
        /// ValDance and ValCentroid are the valence-side counterparts of Dance and Centroid, kept
        /// as separate fields so one genre can scale the same feature differently on each axis.
        /// </summary>
        public double ValDance { get; set; } = 1.0;
        public double Dissonance { get; set; } = 1.0;
        public double PitchSalience { get; set; } = 1.0;
        public double Chords { get; set; } = 1.0;

        // MFCC (timbre) multiplier
        public double Mfcc { get; set; } = 1.0;

        // Valence offset for this genre
        public double ValenceBias { get; set; }

        // Additional feature multipliers
        public double ValCentroid { get; set; } = 1.0;
        public double Skewness { get; set; } = 1.0;
        public double ChordsStrength { get; set; } = 1.0;
        public double HpcpEntropy { get; set; } = 1.0;
        public double HpcpCrest { get; set; } = 1.0;
        public double Hfc { get; set; } = 1.0;

        public double SpectralEntropy { get; set; } = 1.0;
        public double Complexity { get; set; } = 1.0;
        public double BeatsLoudness { get; set; } = 1.0;

        public void Validate()
        {
            Bpm = Clamp(Bpm); Loudness = Clamp(Loudness); Flux = Clamp(Flux);
            Centroid = Clamp(Centroid); Dance = Clamp(Dance); OnsetRate = Clamp(OnsetRate);
            Zcr = Clamp(Zcr); Rms = Clamp(Rms);
            Mode = Clamp(Mode); ValDance = Clamp(ValDance); Dissonance = Clamp(Dissonance);
            PitchSalience = Clamp(PitchSalience); Chords = Clamp(Chords);
            Mfcc = Clamp(Mfcc);
            ValCentroid = Clamp(ValCentroid); Skewness = Clamp(Skewness);
        }

        /// <summary>
        /// The lower bound of 0 lets a profile switch a feature off but never invert it: −0.5
        /// becomes 0, 7 becomes 5, and 1.3 stays 1.3.
        /// </summary>
        private static double Clamp(double v) => Math.Max(0.0, Math.Min(5.0, v));
    }
}
