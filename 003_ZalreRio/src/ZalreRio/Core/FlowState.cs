using System;
using System.Collections.Generic;

namespace ZalreRio.Core
{
    /// <summary>
    /// A custom flow as defined in Flows.toml. Name is the operator's own,
    /// unvalidated, and becomes how the flow is referred to.
    /// </summary>
    public class FlowDefinition
    {
        public string Name { get; set; }

        /// <summary>The scheme the shape takes, "smooth" by default.</summary>
        public string Kind { get; set; } = "smooth";

        // Per-flow tunings: each mirrors the matching FlowState setting and is
        // left null when unset.
        public double? GlideTightness { get; set; }
        public int? WavePeriod { get; set; }
        public double? WaveDepth { get; set; }
        public int? SlideEvery { get; set; }
        public double? SlideReach { get; set; }

        /// <summary>
        /// The explicit intensity contour of the flow: evenly spaced samples
        /// of the target intensity, read left to right.
        /// </summary>
        public List<double> Curve { get; set; }
    }

    /// <summary>
    /// The session flow state the MBX hub selects before generating a social
    /// room's playlist.
    /// </summary>
    public class FlowState
    {
        public FlowKind Kind { get; set; }

        /// <summary>
        /// How tightly smooth holds harmonic compatibility. 1.0 keys every
        /// transition; 0.0 lets the harmonic term drop out entirely.
        /// </summary>
        public double GlideTightness { get; set; } = 0.6;

        /// <summary>
        /// Steps between intensity waves.
        /// </summary>
        public int WavePeriod { get; set; } = 8;

        /// <summary>
        /// How far the wave's target intensity swings.
        /// </summary>
        public double WaveDepth { get; set; } = 0.25;

        /// <summary>
        /// The harmonic compatibility weight.
        /// </summary>
        public double KeyWeight { get; set; } = 0.25;

        /// <summary>
        /// Every how many tracks a structural key move starts.
        /// </summary>
        public int SlideEvery { get; set; } = 10;

        /// <summary>
        /// How far below the best candidate's score, as a fraction of it, a
        /// slide may land for it to be attempted.
        /// </summary>
        public double SlideReach { get; set; } = 0.35;

        /// <summary>
        /// The flow's name: the custom flow's own name when set, otherwise the
        /// built-in kind's lower-case name ("winddown" for wind-down).
        /// </summary>
        public string Name
        {
            // CustomName wins over Kind, so a custom flow reports its own name whatever Kind
            // holds.
            get
            {
                return CustomName ?? (Kind == FlowKind.WindDown ? "winddown" : Kind.ToString().ToLowerInvariant());
            }
        }

        public bool PreferKeyCompatible { get; set; }

        // The energy-journey weights: harmonic texture, dynamics, loudness,
        // brightness, tension, rhythm and era each carry their own weight, so
        // a flow can shape how these pillars contribute.
        public double HarmonicTextureWeight { get; set; }
        public double DynamicsWeight { get; set; }
        public double LoudnessWeight { get; set; }
        public double BrightnessWeight { get; set; }
        public double TensionWeight { get; set; }
        public double RhythmWeight { get; set; }
        public double EraWeight { get; set; }

        /// <summary>
        /// The custom shape's own name, null for the four built in.
        /// </summary>
        public string CustomName { get; set; }

        /// <summary>
        /// The weight of the level step the flow's target takes.
        /// </summary>
        public double LevelStepWeight { get; set; }

        /// <summary>
        /// The custom shape's explicit intensity curve, evenly spaced samples
        /// of target intensity; null for the flows built in.
        /// </summary>
        public double[] Curve { get; set; }

        /// <summary>
        /// Each factory sets only Kind. The energy-journey weights and LevelStepWeight stay 0,
        /// PreferKeyCompatible stays false, and the other tunings keep their property defaults.
        /// </summary>
        public static FlowState Smooth() => new FlowState { Kind = FlowKind.Smooth };

        public static FlowState Wave() => new FlowState { Kind = FlowKind.Wave };

        public static FlowState Build() => new FlowState { Kind = FlowKind.Build };

        public static FlowState WindDown() => new FlowState { Kind = FlowKind.WindDown };

        /// <summary>
        /// The named built-in flow, or smooth for any other name.
        /// </summary>
        public static FlowState ParseBuiltIn(string name)
        {
            // Null, empty and custom names all come back as smooth, because the custom resolver is
            // never consulted here.
            if (string.Equals(name, "wave", StringComparison.OrdinalIgnoreCase)) { return Wave(); }
            if (string.Equals(name, "build", StringComparison.OrdinalIgnoreCase)) { return Build(); }
            if (string.Equals(name, "winddown", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "wind-down", StringComparison.OrdinalIgnoreCase))
            {
                return WindDown();
            }
            return Smooth();
        }

        /// <summary>
        /// Resolves a request's flow name: the four built-ins by name, any
        /// other name through <see cref="CustomResolver"/>, smooth otherwise -
        /// an unknown name never errors a request.
        /// </summary>
        public static FlowState Parse(string name)
        {
            // Built-in names are matched before the resolver, so a custom flow named "wave" or
            // "wind-down" is never reached by name.
            if (string.Equals(name, "wave", StringComparison.OrdinalIgnoreCase)) { return Wave(); }
            if (string.Equals(name, "build", StringComparison.OrdinalIgnoreCase)) { return Build(); }
            if (string.Equals(name, "winddown", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "wind-down", StringComparison.OrdinalIgnoreCase))
            {
                return WindDown();
            }
            // A blank or null name short-circuits to smooth without calling the resolver.
            if (string.Equals(name, "smooth", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(name))
            {
                return Smooth();
            }
            // An unset resolver, one returning null, or one that throws all fall back to smooth.
            try
            {
                FlowState custom = CustomResolver?.Invoke(name);
                if (custom != null) { return custom; }
            }
            catch
            {
            }
            return Smooth();
        }

        /// <summary>
        /// Resolves custom flow names to their flow state.
        /// </summary>
        public static Func<string, FlowState> CustomResolver { get; set; }
    }
}
