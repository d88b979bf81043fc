/*
 * Holds the figures from one calibration run as settable properties with no logic of its own, so
 * any code that fills it decides what each value means.
 */
using System.Collections.Generic;
using Microsoft.Win32;
using System.Net.Http;
using System.Net.NetworkInformation;

namespace ZalreRio.Core
{
    public class CalibrationResult
    {
        public int AnchorsUsed { get; set; }
        public double InitialRmseV { get; set; }
        public double InitialRmseA { get; set; }
        public double FinalRmseV { get; set; }
        public double FinalRmseA { get; set; }
        public int Rounds { get; set; }
        public int Improvements { get; set; }
        public int SeedsTried { get; set; }
        /// <summary>
        /// Starts as an empty string, not null.
        /// </summary>
        public string WinningSeed { get; set; } = "";
        /// <summary>
        /// Starts as an empty dictionary, so callers can add entries at once; keys compare
        /// case-sensitively under the default comparer.
        /// </summary>
        public Dictionary<string, double> SuggestedWeights { get; set; } = new Dictionary<string, double>();
        /// <summary>
        /// Stays null unless a caller sets it.
        /// </summary>
        public string Error { get; set; }
    }
}
