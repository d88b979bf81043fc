using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ZalreRio.Core
{
    /// <summary>
    /// Mirror of analysis/tools/export_model_v2.py's JSON. The contract is get_context(track) -> audio features,
    /// z-score with the scaler, PCA, linear, map output, clamp to 0..1. transform and type are fixed lists matching
    /// the enums in Python (currently "none"/"logit" and "linear"/"isotonic"), which is what keeps a renamed field
    /// from becoming a silently wrong prediction.
    /// </summary>
    public sealed class MoodModelV2
    {
        /// <summary>
        /// System.Text.Json matches these names case-sensitively by default and skips unknown ones,
        /// so a renamed key leaves its property at its default or null.
        /// </summary>
        [JsonPropertyName("version")] public int Version { get; set; }
        [JsonPropertyName("trainedAt")] public string TrainedAt { get; set; }
        [JsonPropertyName("anchorsUsed")] public int AnchorsUsed { get; set; }
        [JsonPropertyName("features")] public List<string> Features { get; set; }
        [JsonPropertyName("scaler")] public ScalerBlock Scaler { get; set; }
        [JsonPropertyName("valence")] public AxisModel Valence { get; set; }
        [JsonPropertyName("arousal")] public AxisModel Arousal { get; set; }
        /// <summary>Fitted medians for features with no value. A track with nothing cached is not a good prediction, but it is one, and the alternative is no point at all.</summary>
        [JsonPropertyName("impute")] public Dictionary<string, double> Impute { get; set; }
        /// <summary>Head-only fallback for tracks analysed by Essentia alone.</summary>
        [JsonPropertyName("essentiaOnly")] public HeadBlock EssentiaOnly { get; set; }

        public sealed class ScalerBlock
        {
            [JsonPropertyName("mean")] public List<double> Mean { get; set; }
            /// <summary>
            /// Taken per position alongside Mean, giving a z-score of (x - Mean[i]) / Std[i] for
            /// feature i.
            /// </summary>
            [JsonPropertyName("std")] public List<double> Std { get; set; }
        }

        public sealed class AxisModel
        {
            [JsonPropertyName("transform")] public string Transform { get; set; }
            [JsonPropertyName("pca")] public PcaBlock Pca { get; set; }
            [JsonPropertyName("coef")] public List<double> Coef { get; set; }
            [JsonPropertyName("intercept")] public double Intercept { get; set; }
            [JsonPropertyName("alpha")] public double Alpha { get; set; }
            [JsonPropertyName("loocv_rmse")] public double LoocvRmse { get; set; }
            [JsonPropertyName("loocv_r")] public double LoocvR { get; set; }
            /// <summary>
            /// Nullable, so a missing key stays null and cannot be confused with a bound of 0.
            /// </summary>
            [JsonPropertyName("zBound")] public double? ZBound { get; set; }
            [JsonPropertyName("map")] public OutputMap Map { get; set; }
            /// <summary>How the calibration's target was formed (consumer_consensus / self_raw / raw_blend).</summary>
            [JsonPropertyName("target")] public string Target { get; set; }
            /// <summary>Held-out pair accuracy of the fit, null when the artefact does not carry it.</summary>
            [JsonPropertyName("heldOutPairAccuracy")] public double? HeldOutPairAccuracy { get; set; }
            /// <summary>Maps (priors - center) * stretch + center. 0.5 reproduces the app's fixed affine exactly.</summary>
            [JsonPropertyName("center")] public double Center { get; set; } = 0.5;
            /// <summary>1.0 is identity, so an older artefact without the fields serialises with the old output.</summary>
            [JsonPropertyName("stretch")] public double Stretch { get; set; } = 1.0;
        }

        /// <summary>The output map of one axis: its type and its breaks.</summary>
        public sealed class OutputMap
        {
            [JsonPropertyName("type")] public string Type { get; set; }
            [JsonPropertyName("breaks")] public List<double> Breaks { get; set; }
        }

        public sealed class PcaBlock
        {
            /// <summary>
            /// One inner list per component. Mean belongs to this block, apart from the scaler's.
            /// </summary>
            [JsonPropertyName("components")] public List<List<double>> Components { get; set; }
            [JsonPropertyName("mean")] public List<double> Mean { get; set; }
        }

        /// <summary>Analysed by Essentia only: a model serves the fields it was trained on, from a track that has them, and this is the fallback.</summary>
        public sealed class HeadBlock
        {
            /// <summary>
            /// The head has its own features, scaler and medians, so its positions do not line up
            /// with the top-level lists.
            /// </summary>
            [JsonPropertyName("features")] public List<string> Features { get; set; }
            [JsonPropertyName("scaler")] public ScalerBlock Scaler { get; set; }
            [JsonPropertyName("impute")] public Dictionary<string, double> Impute { get; set; }
            [JsonPropertyName("valence")] public AxisModel Valence { get; set; }
            [JsonPropertyName("arousal")] public AxisModel Arousal { get; set; }
        }
    }
}
