using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace ZalreRio.Core
{
    /// <summary>
    /// Holds one mood model, loaded lazily on first use and replaced only by Reload. The data
    /// folder is tried first, then an embedded resource. A load that finds nothing leaves Model
    /// null rather than throwing.
    /// </summary>
    public static class MoodModelLoader
    {
        private static readonly Logger _logger = HubLogger.GetLogger("MoodModel");

        /// <summary>
        /// Load runs on the first read of Model, IsAvailable or a prediction. Until then the three
        /// name properties keep their defaults.
        /// </summary>
        private static Lazy<MoodModelV2> _model =
            new Lazy<MoodModelV2>(Load);

        /// <summary>Path override for tests and debugging.</summary>
        public static string OverridePath { get; set; }

        /// <summary>Supplies the selected mood model name; a null selection loads the default model file from the data folder.</summary>
        public static Func<string> Selection { get; set; }

        /// <summary>Display name of the active model ("Model 296"/"Model 180"/"model-7.json"); null when nothing loaded.</summary>
        public static string ActiveName { get; private set; }

        /// <summary>The model the user asked for (the dropdown value), even when it failed and something else is running. Null when nothing has been loaded yet.</summary>
        public static string RequestedName { get; private set; }

        /// <summary>Where the active model came from: "disk", "embedded" or "none".</summary>
        public static string Source { get; private set; } = "none";

        /// <summary>
        /// True once loading has run, even when it produced no model. IsAvailable is the check for
        /// an actual model.
        /// </summary>
        public static bool IsLoaded => _model.IsValueCreated;
        public static MoodModelV2 Model => _model.Value;
        /// <summary>
        /// Reading this forces the load if it has not happened yet.
        /// </summary>
        public static bool IsAvailable => _model.Value != null;

        public static bool CanPredict(HubSettings settings)
        {
            return CanPredictWith(_model.Value, false);
        }

        /// <summary>A model can predict when its audio head is valid, or when its main head uses no Sony feature.</summary>
        internal static bool CanPredictWith(MoodModelV2 model, bool useSmfm = false)
        {
            if (model == null)
            {
                return false;
            }
            // A valid audio head is enough on its own, even when the main feature list contains
            // smfm inputs.
            if (model.EssentiaOnly != null && HeadIsValid(model.EssentiaOnly))
            {
                return true;
            }
            // Otherwise the main head qualifies only if it has features and none of them is
            // smfm-prefixed. One such input rules it out.
            return model.Features != null && model.Features.Count > 0
                && !model.Features.Exists(IsSmfmFeature);
        }

        public static void Reload()
        {
            // Until Load finishes, Source reads "none" while ActiveName and RequestedName still
            // describe the previous model.
            Source = "none";
            _model = new Lazy<MoodModelV2>(Load);
            // Forces the new load now, so the selection is applied and logged here rather than on
            // the first prediction.
            _ = _model.Value;
        }

        private static MoodModelV2 Load()
        {
            // The selection is read only when loading, so a changed dropdown value takes effect
            // after Reload.
            string selection = Selection != null ? Selection() : null;
            // The selection's data folder wins; otherwise the folder of OverridePath is used. With
            // neither, the disk step is skipped and only embedded models are tried.
            string dataFolder = MoodModelSelection.DataFolder
                ?? (string.IsNullOrEmpty(OverridePath) ? null : Path.GetDirectoryName(OverridePath));
            MoodModelV2 m = LoadFor(selection, dataFolder, out string active, out string source);
            Source = source;
            ActiveName = active;
            // Kept as asked even when a fallback is running, so the requested and running names
            // can be shown side by side.
            RequestedName = selection;
            // Only a working disk model is recorded as running.
            if (source == "disk")
            {
                MoodModelSelection.NoteRunning(dataFolder, active);
            }
            return m;
        }

        /// <summary>
        /// A selected model file in the data folder first (no selection means the default file
        /// name), then the embedded built-in — "Model 180" when that was selected, "Model 296"
        /// otherwise. Failures are logged so the loaded model and why are recorded.
        /// </summary>
        internal static MoodModelV2 LoadFor(string selection, string dataFolder,
            out string activeName, out string source)
        {
            // A null selection means the default file. An acceptable non-built-in name is looked
            // up on disk. A built-in or unacceptable name never touches the disk.
            string diskName = null;
            if (selection == null)
            {
                diskName = "mood-model.json";
            }
            else if (MoodModelSelection.IsAcceptable(selection)
                     && !MoodModelSelection.IsBuiltIn(selection))
            {
                diskName = selection;
            }
            else if (!MoodModelSelection.IsBuiltIn(selection))
            {
                _logger.Warn("Mood model selection '{Name}' is not a model name; running {Fallback}",
                    selection, "Model 296");
            }

            // A named selection with no data folder skips the disk silently, without the
            // missing-model warning below.
            if (diskName != null && !string.IsNullOrEmpty(dataFolder))
            {
                MoodModelV2 disk = TryLoadFile(Path.Combine(dataFolder, diskName), diskName);
                if (disk != null)
                {
                    activeName = diskName;
                    source = "disk";
                    return disk;
                }
                // A missing default file is not warned about, since running the embedded model is
                // the normal case then.
                if (selection != null)
                {
                    _logger.Warn("Mood model '{Name}' is missing or invalid; running {Fallback}",
                        selection, "Model 296");
                }
            }

            // Case-insensitive, so "model 180" picks the 180 resource. Every other selection,
            // including an unacceptable name, runs Model 296.
            string builtInName = string.Equals(selection, "Model 180",
                StringComparison.OrdinalIgnoreCase) ? "Model 180"
                : "Model 296";
            MoodModelV2 embedded = TryLoadResource(
                builtInName == "Model 180"
                    ? "ZalreRio.Core.Resources.mood-model-180.json"
                    : "ZalreRio.Core.Resources.mood-model.json", builtInName);
            // If the embedded resource also fails, there is no model: activeName is null, source
            // is "none" and CanPredictWith is false.
            activeName = embedded != null ? builtInName : null;
            source = embedded != null ? "embedded" : "none";
            return embedded;
        }

        private static MoodModelV2 TryLoadFile(string path, string modelName)
        {
            try
            {
                // A missing file returns null without logging. Read and JSON errors are logged
                // below and also yield null.
                return !File.Exists(path)
                    ? null
                    : ParseAndValidate(File.ReadAllText(path), "disk:" + path, modelName);
            }
            catch (Exception e)
            {
                _logger.Warn(e, "Failed to load mood model from disk path '{Path}'; falling back to the built-in model", path);
                return null;
            }
        }

        /// <summary>
        /// Whether <c>path</c> holds a mood model the scoring actually accepts — the same
        /// validation a loaded model goes through, without the load logging.
        /// </summary>
        internal static bool IsValidModelFile(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return false;
                }
                // Logging is off because probing every candidate file would otherwise write load
                // lines for models never loaded.
                var parsed = ParseAndValidate(File.ReadAllText(path), "probe:" + path, log: false);
                // ParseAndValidate keeps a model that cannot predict and only warns about it, so a
                // usable file also needs this check.
                bool usable = parsed != null && CanPredictWith(parsed);
                if (!usable)
                {
                    _logger.Debug("Mood model file {Path} is not a usable model; not listed", path);
                }
                return usable;
            }
            catch (Exception e)
            {
                _logger.Debug("Mood model file {Path} could not be read: {Message}", path, e.Message);
                return false;
            }
        }

        private static MoodModelV2 TryLoadResource(string resourceName, string modelName)
        {
            try
            {
                var asm = typeof(MoodModelLoader).Assembly;
                using (var stream = asm.GetManifestResourceStream(resourceName))
                {
                    // GetManifestResourceStream returns null for an unknown name instead of
                    // throwing.
                    if (stream == null)
                    {
                        _logger.Warn("Embedded mood model {Resource} not found; using legacy formula", resourceName);
                        return null;
                    }

                    using (var sr = new StreamReader(stream))
                    {
                        var json = sr.ReadToEnd();
                        return ParseAndValidate(json, "embedded", modelName);
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Warn(e, "Failed to load embedded mood model {Resource}", resourceName);
                return null;
            }
        }

        /// <summary>
        /// Structural errors reject the whole model and return null. An invalid audio head is only
        /// dropped. A model with no usable head is still returned, with a warning.
        /// </summary>
        private static MoodModelV2 ParseAndValidate(string json, string sourceLabel,
            string modelName = null, bool log = true)
        {
            // Malformed JSON throws here; both callers catch it. A JSON "null" document yields
            // null and is rejected below.
            var model = JsonSerializer.Deserialize<MoodModelV2>(json);
            if (model == null || model.Scaler == null || model.Valence == null || model.Arousal == null)
            {
                if (log) _logger.Warn("mood-model.json ({Source}) missing required blocks", sourceLabel);
                return null;
            }

            if (model.Features == null || model.Features.Count == 0)
            {
                if (log) _logger.Warn("mood-model.json ({Source}) features list empty", sourceLabel);
                return null;
            }

            // Standardize indexes Mean and Std by feature position, so each needs exactly one
            // entry per feature.
            if (model.Scaler.Mean.Count != model.Features.Count || model.Scaler.Std.Count != model.Features.Count)
            {
                if (log) _logger.Warn("scaler length mismatch with features list ({Source})", sourceLabel);
                return null;
            }

            if (!AxisOk(model.Valence, model.Features.Count))
            {
                if (log) _logger.Warn("valence axis shape invalid ({Source})", sourceLabel);
                return null;
            }

            if (!AxisOk(model.Arousal, model.Features.Count))
            {
                if (log) _logger.Warn("arousal axis shape invalid ({Source})", sourceLabel);
                return null;
            }

            // Dropping the bad head instead of rejecting the model leaves the main head available.
            if (model.EssentiaOnly != null && !HeadIsValid(model.EssentiaOnly))
            {
                if (log) _logger.Warn(
                    "mood-model.json ({Source}) audio head invalid or contains Sony features; ignoring it", sourceLabel);
                model.EssentiaOnly = null;
            }

            // Such a model is still returned and makes IsAvailable true, but CanPredictWith stays
            // false, so predictions throw and Explain returns null.
            if (!CanPredictWith(model))
            {
                if (log) _logger.Warn(
                    "mood-model.json ({Source}) has no Sony-free head; mood scoring will use the formula", sourceLabel);
            }

            if (log)
            {
                _logger.Info(
                    "Loaded mood model v{V} ({Source}) model={Name} trained {T} {Validation}",
                    model.Version, sourceLabel, modelName ?? "(unnamed)", model.TrainedAt,
                    ValidationSummary(model));
            }

            // Logs the head that prediction actually uses: the audio head when it survived
            // validation.
            if (log) LogAxisProvenance("valence", model.EssentiaOnly?.Valence ?? model.Valence, sourceLabel);
            if (log) LogAxisProvenance("arousal", model.EssentiaOnly?.Arousal ?? model.Arousal, sourceLabel);

            return model;
        }

        /// <summary>
        /// One line of what a model was trained to see, for the load log. Pair-trained axes
        /// carry no RMSE, so they report pair accuracy; regressed axes keep reporting R. A
        /// missing block yields an empty summary rather than a wrong one.
        /// </summary>
        internal static string ValidationSummary(MoodModelV2 model)
        {
            var inv = CultureInfo.InvariantCulture;
            // Summarises the head prediction uses, as the provenance lines do.
            var v = model.EssentiaOnly?.Valence ?? model.Valence;
            var a = model.EssentiaOnly?.Arousal ?? model.Arousal;
            // A missing arousal block reports "0.000", not "n/a".
            double aLoocv = a?.LoocvR ?? 0;
            string aR = aLoocv.ToString("F3", inv);
            // Invariant culture keeps "." as the decimal mark in every locale. Example:
            // "anchors=40(arousal) vPairAcc=0.812 aR=0.650".
            if (v != null && string.Equals(v.Target, "pairs", StringComparison.OrdinalIgnoreCase))
            {
                string vAcc = v.HeldOutPairAccuracy.HasValue
                    ? v.HeldOutPairAccuracy.Value.ToString("F3", inv) : "n/a";
                return "anchors=" + model.AnchorsUsed.ToString(inv)
                    + "(arousal) vPairAcc=" + vAcc + " aR=" + aR;
            }
            return "anchors=" + model.AnchorsUsed.ToString(inv)
                + " vR=" + (v?.LoocvR ?? 0).ToString("F3", inv) + " aR=" + aR;
        }

        /// <summary>
        /// What an axis was trained to see and how its output is produced, in the load log,
        /// one line per axis. A model without the newer blocks simply logs nothing.
        /// </summary>
        private static void LogAxisProvenance(string axis, MoodModelV2.AxisModel ax,
            string sourceLabel)
        {
            // Nothing is logged for an axis that sets none of Target, Map or ZBound.
            if (ax == null || (ax.Target == null && ax.Map == null && !ax.ZBound.HasValue))
            {
                return;
            }

            var inv = CultureInfo.InvariantCulture;
            _logger.Info(
                "Mood model ({Source}) {Axis}: trained on {Target}, held-out pair accuracy {Acc}, "
                + "inputs bounded to {Bound}, output {Output}",
                sourceLabel, axis,
                ax.Target ?? "labels",
                ax.HeldOutPairAccuracy.HasValue ? ax.HeldOutPairAccuracy.Value.ToString("F3", inv) : "n/a",
                ax.ZBound.HasValue ? "+/-" + ax.ZBound.Value.ToString("G", inv) : "none",
                ax.Map != null
                    ? "library position (" + ax.Map.Breaks.Count + " breaks)"
                    : "center/stretch");
        }

        /// <summary>
        /// The per-head validity rule applied to an in-memory model, for tests. An invalid audio head
        /// is dropped (that is what the parse path does to a bad essentiaOnly block), so a test
        /// exercises the real load rule rather than its own copy of it.
        /// </summary>
        internal static MoodModelV2 ValidateForTest(MoodModelV2 m)
        {
            // Applies only the head rule. The other structural checks in ParseAndValidate do not
            // run here. The model passed in is changed in place.
            if (m?.EssentiaOnly != null && !HeadIsValid(m.EssentiaOnly))
            {
                m.EssentiaOnly = null;
            }
            return m;
        }

        /// <summary>An audio head is usable only when it has a featureset, scaler, both axes, and no Sony input at all.</summary>
        private static bool HeadIsValid(MoodModelV2.HeadBlock h)
        {
            // Features are checked before the scaler counts, so the count comparisons never touch
            // a null list.
            return h.Features != null && h.Features.Count > 0
                && !h.Features.Exists(IsSmfmFeature)
                && h.Scaler?.Mean != null && h.Scaler?.Std != null
                && h.Scaler.Mean.Count == h.Features.Count && h.Scaler.Std.Count == h.Features.Count
                && h.Valence != null && h.Arousal != null
                && AxisOk(h.Valence, h.Features.Count)
                && AxisOk(h.Arousal, h.Features.Count);
        }

        /// <summary>
        /// Shape rule: a plain axis needs one coefficient per feature. A PCA axis needs a mean and
        /// every component of feature length, plus one coefficient per component. Example: 12
        /// features, 3 components: Pca.Mean 12, each component 12, Coef 3.
        /// </summary>
        private static bool AxisOk(MoodModelV2.AxisModel ax, int featureCount)
        {
            // A present bound must be a real, positive distance.
            if (ax.ZBound.HasValue
                && (double.IsNaN(ax.ZBound.Value) || double.IsInfinity(ax.ZBound.Value) || ax.ZBound.Value <= 0))
            {
                return false;
            }
            // Malformed output blocks are a load error, not a fall-through.
            if (ax.Map != null && !MapOk(ax.Map))
            {
                return false;
            }
            // Only the exact lowercase "pca" selects the PCA shape. Any other value is checked as
            // a plain axis.
            if (ax.Transform == "pca")
            {
                if (ax.Pca == null || ax.Pca.Components == null || ax.Pca.Mean == null)
                {
                    return false;
                }
                if (ax.Pca.Mean.Count != featureCount)
                {
                    return false;
                }
                var k = ax.Pca.Components.Count;
                for (int i = 0; i < k; i++)
                {
                    if (ax.Pca.Components[i].Count != featureCount)
                    {
                        return false;
                    }
                }
                return ax.Coef.Count == k;
            }
            return ax.Coef.Count == featureCount;
        }

        private static bool MapOk(MoodModelV2.OutputMap map)
        {
            // Only the quantile shape is implemented; its breaks must be finite and ascending.
            if (!string.Equals(map.Type, "quantile", StringComparison.Ordinal))
            {
                return false;
            }
            var breaks = map.Breaks;
            // At least two breaks are needed so the map has a segment to interpolate in. Equal
            // neighbours pass; only a decrease fails.
            if (breaks == null || breaks.Count < 2)
            {
                return false;
            }
            for (int i = 0; i < breaks.Count; i++)
            {
                if (double.IsNaN(breaks[i]) || double.IsInfinity(breaks[i]))
                {
                    return false;
                }
                if (i > 0 && breaks[i] < breaks[i - 1])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// One value per name, in the model's order. The observed value is used if present, else
        /// the impute entry, else 0. Example: "bpm" missing with impute {bpm: 118} gives 118.
        /// </summary>
        internal static double[] BuildFeatureVector(MoodCacheEntry e, List<string> featureNames, Dictionary<string, double> impute)
        {
            var v = new double[featureNames.Count];
            for (int i = 0; i < featureNames.Count; i++)
            {
                string name = featureNames[i];
                double? vOpt = LookupFeatureNullable(e, name);
                if (vOpt.HasValue)
                {
                    v[i] = vOpt.Value;
                }
                else if (impute != null && impute.TryGetValue(name, out double imp))
                {
                    v[i] = imp;
                }
                else
                {
                    v[i] = 0.0;
                }
            }
            return v;
        }

        /// <summary>
        /// Null only when the cached value is absent. An unrecognised name yields 0.0, not null, so
        /// no impute entry ever applies to it.
        /// </summary>
        internal static double? LookupFeatureNullable(MoodCacheEntry e, string name)
        {
            switch (name)
            {
                case "spectralCentroid": return e.SpectralCentroid;
                case "spectralFlux": return e.SpectralFlux;
                case "spectralFlatness": return e.SpectralFlatness;
                case "barkFlatness": return e.BarkFlatness;
                case "erbFlatness": return e.ErbFlatness;
                case "melFlatness": return e.MelFlatness;
                case "spectralDecrease": return e.SpectralDecrease;
                case "danceability": return e.Danceability;
                case "dissonance": return e.Dissonance;
                case "pitchSalience": return e.PitchSalience;
                case "chordsChangesRate": return e.ChordsChangesRate;
                case "spectralSkewness": return e.SpectralSkewness;
                case "spectralEntropy": return e.SpectralEntropy;
                case "spectralComplexity": return e.SpectralComplexity;
                case "hpcpCrest": return e.HpcpCrest;
                case "hpcpEntropy": return e.HpcpEntropy;
                case "hfc": return e.Hfc;
                case "beatsLoudness": return e.BeatsLoudness;
                case "chordsStrength": return e.ChordsStrength;
                case "bpm": return e.Bpm;
                case "loudness": return e.Loudness;
                case "onsetRate": return e.OnsetRate;
                case "zeroCrossingRate": return e.ZeroCrossingRate;
                case "spectralRms": return e.SpectralRms;
                case "dynamicRange":
                    // A missing dynamic range is imputed from the genre.
                    return e.DynamicRange ?? MoodComputer.FallbackDynamicRange(e.Genre);
                case "smfmValence": return e.SmfmValence;
                case "smfmArousal": return e.SmfmArousal;
                // Major gives 1 and minor gives 0. Any other or absent mode is null, so it goes to
                // imputation instead of counting as minor.
                case "modeMajor":
                    // only the two learned labels carry a mode; an unknown mode is unknown, not minor
                    if (string.Equals(e.Mode, "major", StringComparison.OrdinalIgnoreCase))
                    {
                        return 1.0;
                    }
                    return string.Equals(e.Mode, "minor", StringComparison.OrdinalIgnoreCase) ? 0.0 : (double?)null;
                default: return 0.0;
            }
        }

        /// <summary>
        /// z = (x − mean) / std. Example: x 120, mean 100, std 20 gives 1.0. A std at or below 1e-9
        /// gives 0 instead of an enormous or undefined z.
        /// </summary>
        private static double[] Standardize(MoodModelV2.ScalerBlock scaler, double[] x)
        {
            var xs = new double[x.Length];
            for (int i = 0; i < x.Length; i++)
            {
                double sd = scaler.Std[i];
                double mu = scaler.Mean[i];
                xs[i] = sd > 1e-9 ? (x[i] - mu) / sd : 0.0;
            }
            return xs;
        }

        /// <summary>
        /// Score j = Σ component_j[i] · (xs[i] − mean[i]), giving k scores. AxisOk has already
        /// matched the lengths for a loaded model.
        /// </summary>
        private static double[] ApplyPca(MoodModelV2.PcaBlock pca, double[] xs)
        {
            int k = pca.Components.Count;
            int n = xs.Length;
            var z = new double[k];
            for (int j = 0; j < k; j++)
            {
                double sum = 0;
                var comp = pca.Components[j];
                for (int i = 0; i < n; i++)
                {
                    sum += comp[i] * (xs[i] - pca.Mean[i]);
                }
                z[j] = sum;
            }
            return z;
        }

        /// <summary>Bounds each scaled input to ±ZBound (a model without one keeps them as-is).</summary>
        private static double[] Bound(MoodModelV2.AxisModel ax, double[] xs)
        {
            if (!ax.ZBound.HasValue)
            {
                return xs;
            }
            // Example: ZBound 3 turns −4.2 into −3 and leaves 1.5 as it is.
            var z = ax.ZBound.Value;
            var clamped = new double[xs.Length];
            for (int i = 0; i < xs.Length; i++)
            {
                clamped[i] = Math.Max(-z, Math.Min(z, xs[i]));
            }
            return clamped;
        }

        /// <summary>Transforms the bounded inputs into what an axis's coefficients are fitted on (the PCA scores, or the inputs themselves).</summary>
        private static double[] AxisInput(MoodModelV2.AxisModel ax, double[] xs)
        {
            // For a loaded model AxisOk has already required these blocks whenever Transform is
            // "pca".
            if (ax.Transform == "pca" && ax.Pca != null && ax.Pca.Components != null && ax.Pca.Mean != null)
            {
                return ApplyPca(ax.Pca, xs);
            }
            return xs;
        }

        /// <summary>
        /// The caller must pass a vector as long as Coef: k PCA scores or one value per feature.
        /// </summary>
        private static double PredictAxis(MoodModelV2.AxisModel ax, double[] v)
        {
            double t = ax.Intercept;
            for (int i = 0; i < v.Length; i++)
            {
                t += ax.Coef[i] * v[i];
            }
            return ApplyOutput(ax, t);
        }

        /// <summary>
        /// The quantile mapping when the axis has one, the center/stretch pair otherwise — one
        /// place, so prediction and the explanation never disagree about what a raw value means.
        /// </summary>
        private static double ApplyOutput(MoodModelV2.AxisModel ax, double raw)
        {
            return ax.Map == null
                ? ApplyStretch(ax, raw)
                : ApplyQuantileMap(ax.Map.Breaks, raw);
        }

        /// <summary>
        /// Piecewise-linear interpolation between the output breakpoints, giving the raw value's
        /// position as a fraction. Raws at or beyond either end saturate at 0 or 1; NaN maps to 0.5.
        /// </summary>
        private static double ApplyQuantileMap(List<double> breaks, double raw)
        {
            // MapOk guarantees n ≥ 2, so breaks[n − 1] is a different index from breaks[0].
            // Example: breaks [0, 1, 3], raw 2: lo 1, hi 2, frac 0.5, result (1 + 0.5) / 2 = 0.75.
            int n = breaks.Count;
            if (double.IsNaN(raw))
            {
                return 0.5;
            }
            if (raw <= breaks[0])
            {
                return 0.0;
            }
            if (raw >= breaks[n - 1])
            {
                return 1.0;
            }

            // breaks[lo] <= raw < breaks[hi]
            int lo = 0, hi = n - 1;
            // Keeps breaks[lo] ≤ raw < breaks[hi] until the two are adjacent. With repeated
            // breaks, lo ends on the last one not above raw.
            while (hi - lo > 1)
            {
                int mid = (lo + hi) / 2;
                if (breaks[mid] <= raw)
                {
                    lo = mid;
                }
                else
                {
                    hi = mid;
                }
            }

            double span = breaks[hi] - breaks[lo];
            double frac = span > 0.0 ? (raw - breaks[lo]) / span : 0.0;
            double pos = (lo + frac) / (n - 1);
            return Math.Max(0.0, Math.Min(1.0, pos));
        }

        private static double ApplyStretch(MoodModelV2.AxisModel ax, double raw)
        {
            // Example: center 0.5, stretch 2: raw 0.6 gives 0.7, and raw 0.8 gives 1.1, clamped to
            // 1.
            double m = EffectiveCenter(ax) + (raw - EffectiveCenter(ax)) * EffectiveStretch(ax);
            return Math.Max(0.0, Math.Min(1.0, m));
        }

        // An out-of-range center or stretch falls back to identity (0.5, 1.0).
        private static double EffectiveStretch(MoodModelV2.AxisModel ax)
        {
            double s = ax.Stretch;
            // Example: stretch 7 or NaN becomes 1.0. Infinities fall outside the range and are
            // replaced too.
            return double.IsNaN(s) || s < 0.1 || s > 5.0 ? 1.0 : s;
        }

        private static double EffectiveCenter(MoodModelV2.AxisModel ax)
        {
            double c = ax.Center;
            return double.IsNaN(c) || c < 0.0 || c > 1.0 ? 0.5 : c;
        }

        /// <summary>
        /// An audio head used on its own. Only Sony-free heads are accepted (see HeadIsValid /
        /// IsSmfmFeature).
        /// </summary>
        private static bool UseAudioOnlyHead(MoodModelV2 m)
        {
            // Whenever valid, the audio head takes precedence over the main head for both axes.
            return m.EssentiaOnly != null && HeadIsValid(m.EssentiaOnly);
        }

        internal static double PredictValence(MoodCacheEntry e, bool useSmfm = false)
            => PredictValenceWith(_model.Value, e, useSmfm);

        internal static double PredictArousal(MoodCacheEntry e, bool useSmfm = false)
            => PredictArousalWith(_model.Value, e, useSmfm);

        private static double PredictValenceWith(MoodModelV2 m, MoodCacheEntry e, bool useSmfm = false)
        {
            // Throws rather than returning a neutral score. A null model throws too, so callers
            // check CanPredict first.
            if (!CanPredictWith(m))
                throw new InvalidOperationException("No Sony-free mood model head is available.");

            if (UseAudioOnlyHead(m))
                return RunHead(e, m.EssentiaOnly, m.EssentiaOnly.Valence);

            double[] v = BuildFeatureVector(e, m.Features, m.Impute);
            // Order matters: scale, then bound, then transform. The bound applies to scaled
            // inputs, before any PCA.
            double[] zb = Bound(m.Valence, Standardize(m.Scaler, v));
            double[] xs = AxisInput(m.Valence, zb);
            return PredictAxis(m.Valence, xs);
        }

        private static double PredictArousalWith(MoodModelV2 m, MoodCacheEntry e, bool useSmfm = false)
        {
            if (!CanPredictWith(m))
                throw new InvalidOperationException("No Sony-free mood model head is available.");

            if (UseAudioOnlyHead(m))
                return RunHead(e, m.EssentiaOnly, m.EssentiaOnly.Arousal);

            double[] v = BuildFeatureVector(e, m.Features, m.Impute);
            double[] zb = Bound(m.Arousal, Standardize(m.Scaler, v));
            double[] xs = AxisInput(m.Arousal, zb);
            return PredictAxis(m.Arousal, xs);
        }

        /// <summary>Predicts one axis of an Essentia-only head (its own features / scaler / axis block).</summary>
        private static double RunHead(MoodCacheEntry e, MoodModelV2.HeadBlock head, MoodModelV2.AxisModel ax)
        {
            double[] v = BuildFeatureVector(e, head.Features, head.Impute);
            double[] zb = Bound(ax, Standardize(head.Scaler, v));
            return PredictAxis(ax, AxisInput(ax, zb));
        }

        /// <summary>Parses and predicts against a model supplied directly (no file). Tests use this to drive a full model from a JSON string.</summary>
        internal static double PredictValenceForTest(MoodCacheEntry e, string modelJson, bool useSmfm = false)
        {
            var m = ValidateForTest(JsonSerializer.Deserialize<MoodModelV2>(modelJson));
            return PredictValenceWith(m, e, useSmfm);
        }

        internal static double PredictArousalForTest(MoodCacheEntry e, string modelJson, bool useSmfm = false)
        {
            var m = ValidateForTest(JsonSerializer.Deserialize<MoodModelV2>(modelJson));
            return PredictArousalWith(m, e, useSmfm);
        }

        /// <summary>
        /// The "shows its work" breakdown. Always the model's own surface — values, step, every feature's own
        /// push — so it never contradicts the score. Null when no usable model is loaded.
        /// </summary>
        internal static MoodExplanation Explain(MoodCacheEntry e, bool useSmfm = false)
            => ExplainWith(_model.Value, e, useSmfm);

        internal static MoodExplanation ExplainWith(MoodModelV2 m, MoodCacheEntry e, bool useSmfm = false)
        {
            // Returns null where prediction would throw, so a caller can show no breakdown instead
            // of handling an exception.
            if (e == null || !CanPredictWith(m))
            {
                return null;
            }

            if (UseAudioOnlyHead(m))
            {
                var h = m.EssentiaOnly;
                var imp = h.Impute;
                return new MoodExplanation
                {
                    Valence = ExplainAxis(h.Valence, h.Features, h.Scaler, imp, e, "essentiaOnly"),
                    Arousal = ExplainAxis(h.Arousal, h.Features, h.Scaler, imp, e, "essentiaOnly")
                };
            }

            return new MoodExplanation
            {
                Valence = ExplainAxis(m.Valence, m.Features, m.Scaler, m.Impute, e, "full"),
                Arousal = ExplainAxis(m.Arousal, m.Features, m.Scaler, m.Impute, e, "full")
            };
        }

        /// <summary>
        /// One axis broken down. Each push is that feature's own additive share. For a PCA axis that share is
        /// folded back into feature space through the components rather than read off the coefficients, which are
        /// not a per-feature vector in PC space. The sum of the pushes plus the intercept is the raw score.
        /// </summary>
        private static AxisExplanation ExplainAxis(MoodModelV2.AxisModel ax, List<string> names,
            MoodModelV2.ScalerBlock scaler, Dictionary<string, double> impute, MoodCacheEntry e, string head)
        {
            double[] v = BuildFeatureVector(e, names, impute);
            double[] zb = Bound(ax, Standardize(scaler, v));
            // Uses the same condition as AxisInput, so the breakdown follows the path prediction
            // takes.
            bool isPca = ax.Transform == "pca" && ax.Pca != null && ax.Pca.Components != null && ax.Pca.Mean != null;

            var list = new List<FeatureContribution>(names.Count);
            double raw = ax.Intercept;
            double audioPush = 0.0;
            double smfmPush = 0.0;
            for (int i = 0; i < names.Count; i++)
            {
                double w; // effective weight of feature i on this axis
                double used; // scaled value (centred on the PCA mean for a PCA axis)
                if (isPca)
                {
                    // Σ_j coef_j · Σ_i comp_j[i](zb_i − mean_i) regroups as Σ_i (Σ_j coef_j ·
                    // comp_j[i])(zb_i − mean_i). The folded weights therefore reproduce the PCA
                    // raw score up to rounding. Example: coefs [2, 1], components [[1, 0], [1, 1]]
                    // give weights [3, 1].
                    used = zb[i] - ax.Pca.Mean[i];
                    w = 0.0;
                    for (int j = 0; j < ax.Pca.Components.Count; j++)
                    {
                        w += ax.Coef[j] * ax.Pca.Components[j][i];
                    }
                }
                else
                {
                    used = zb[i];
                    w = ax.Coef[i];
                }

                double push = w * used;
                raw += push;

                // Imputed only says the entry had no value. The value used may have come from the
                // impute map or be the default 0.
                var rawVal = LookupFeatureNullable(e, names[i]);
                list.Add(new FeatureContribution
                {
                    Name = names[i],
                    Value = rawVal,
                    Imputed = !rawVal.HasValue,
                    Used = v[i],
                    Z = used,
                    Coef = w,
                    Push = push
                });
                // The split follows the same prefix rule that keeps smfm inputs out of a usable
                // head.
                if (IsSmfmFeature(names[i]))
                {
                    smfmPush += push;
                }
                else
                {
                    audioPush += push;
                }
            }

            return new AxisExplanation
            {
                Head = head,
                Intercept = ax.Intercept,
                Raw = raw,
                Center = EffectiveCenter(ax),
                Stretch = EffectiveStretch(ax),
                Output = ApplyOutput(ax, raw),
                Map = ax.Map?.Type,
                ZBound = ax.ZBound,
                AudioPush = audioPush,
                SmfmPush = smfmPush,
                Features = list
            };
        }

        /// <summary>True for a Sony-derived input (its name begins "smfm…").</summary>
        internal static bool IsSmfmFeature(string name)
            => !string.IsNullOrEmpty(name) && name.StartsWith("smfm", StringComparison.OrdinalIgnoreCase);

        /// <summary>The shows-its-work breakdown of a model supplied directly (no file). Tests use this to exercise Explain deterministically.</summary>
        internal static MoodExplanation ExplainForTest(MoodCacheEntry e, string modelJson, bool useSmfm = false)
        {
            var m = ValidateForTest(JsonSerializer.Deserialize<MoodModelV2>(modelJson));
            return ExplainWith(m, e, useSmfm);
        }

        /// <summary>
        /// One axis of a song, broken down. Every field is the model's own surface.
        /// </summary>
        internal sealed class AxisExplanation
        {
            public string Head { get; set; }
            public double Intercept { get; set; }
            /// <summary>The regression output before the mapping — the axis's raw coordinate.</summary>
            public double Raw { get; set; }
            public double Center { get; set; }
            public double Stretch { get; set; }
            /// <summary>How Raw became the score: "quantile" or null for the stretch.</summary>
            public string Map { get; set; }
            /// <summary>The bound the scaled inputs were held within, if any.</summary>
            public double? ZBound { get; set; }
            /// <summary>The prediction (0..1) — the same value the model produces for the score.</summary>
            public double Output { get; set; }
            public double AudioPush { get; set; }
            public double SmfmPush { get; set; }
            public List<FeatureContribution> Features { get; set; }
        }

        internal sealed class MoodExplanation
        {
            public AxisExplanation Valence { get; set; }
            public AxisExplanation Arousal { get; set; }
        }

        /// <summary>One input's own additive share of its axis's raw score.</summary>
        internal sealed class FeatureContribution
        {
            public string Name { get; set; }
            /// <summary>The feature as the model saw it; null when the model had to impute it.</summary>
            public double? Value { get; set; }
            public bool Imputed { get; set; }
            /// <summary>The value actually used — <see cref="Value"/> or its imputation.</summary>
            public double Used { get; set; }
            /// <summary>The scaled value (centred on the PCA mean for a PCA axis).</summary>
            public double Z { get; set; }
            /// <summary>Effective per-feature weight — folded back through the components when the axis is PCA-reduced.</summary>
            public double Coef { get; set; }
            /// <summary>Its additive share of the raw score; the shares plus the intercept reconstruct it exactly.</summary>
            public double Push { get; set; }
        }
    }
}
