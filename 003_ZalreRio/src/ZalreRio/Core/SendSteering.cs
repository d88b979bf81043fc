using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalreRio.Core
{
    /// <summary>One send's worth of mood context: the raw URLs sent together.</summary>
    public sealed class SeedGeneration
    {
        public IReadOnlyList<string> Urls { get; }
        public SeedGeneration(IReadOnlyList<string> urls)
        {
            // The list is copied, so later changes to the caller's list do not alter the
            // generation.
            Urls = urls != null ? new List<string>(urls) : new List<string>();
        }
    }

    /// <summary>How a /send changes the mood radio's focus: each send is a generation, older
    /// generations step back by weight, and the set weights the center. Pure transforms (no IO);
    /// mood scores come in as a delegate.</summary>
    public static class SendSteering
    {
        /// <summary>refresh → declared weight; reuse → 0 (plain mean over all generations);
        /// restart → 1 (the send replaces the set). Unknown modes read as refresh.</summary>
        public static double WeightFor(string mode, double refreshWeight)
        {
            // A null mode reads as refresh.
            switch ((mode ?? "refresh").Trim().ToLowerInvariant())
            {
                case "reuse": return 0;
                case "restart": return 1;
                default: return Clamp01(refreshWeight);
            }
        }

        /// <summary>Append the send as a generation and prune under <paramref name="maxSeeds"/>
        /// (oldest out when over). Weight >= 1 replaces the set outright (the restart case).
        /// The center is null when no seed has scored mood.</summary>
        public static (List<SeedGeneration> Generations, (double Valence, double Arousal)? Center) Apply(
            IReadOnlyList<SeedGeneration> existing, IReadOnlyList<string> sent,
            double weight, int maxSeeds, Func<string, (double Valence, double Arousal)?> moodOf)
        {
            weight = Clamp01(weight);
            var fresh = new SeedGeneration(sent);
            List<SeedGeneration> gens;
            // A restart weight or an empty history yields a single generation, so no pruning
            // applies.
            if (weight >= 1 || existing == null || existing.Count == 0)
                gens = new List<SeedGeneration> { fresh };
            else
            {
                gens = new List<SeedGeneration>(existing) { fresh };
                int budget = 0;
                foreach (var g in gens) budget += g.Urls.Count;
                // Pruning counts URLs, not generations, and removes the oldest first. The newest
                // generation always survives, even alone over maxSeeds. Sizes 3, 2, 4 with
                // maxSeeds 6 give a budget of 9; dropping the 3 leaves 6 and stops.
                while (gens.Count > 1 && budget > Math.Max(1, maxSeeds))
                { budget -= gens[0].Urls.Count; gens.RemoveAt(0); }
            }
            return (gens, CenterOf(gens, weight, moodOf));
        }

        /// <summary>The weighted mean of scored seeds: the newest generation at full weight and
        /// each older one multiplied by (1 - weight) per step of age. weight=0 is exactly the
        /// plain mean over every scored seed. Only generations with at least one scored seed
        /// vote; null when the whole chain is unscored.</summary>
        private static (double Valence, double Arousal)? CenterOf(
            List<SeedGeneration> gens, double weight, Func<string, (double Valence, double Arousal)?> moodOf)
        {
            if (weight <= 0)
            {
                double sv = 0, sa = 0; int n = 0;
                foreach (var g in gens) foreach (var u in g.Urls)
                {
                    var m = moodOf(u);
                    if (m != null) { sv += m.Value.Valence; sa += m.Value.Arousal; n++; }
                }
                return n == 0 ? ((double, double)?)null : (sv / n, sa / n);
            }
            double wv = 0, wa = 0, total = 0;
            for (int gi = gens.Count - 1; gi >= 0; gi--)
            {
                double sv = 0, sa = 0; int n = 0;
                foreach (var u in gens[gi].Urls)
                {
                    var m = moodOf(u);
                    if (m != null) { sv += m.Value.Valence; sa += m.Value.Arousal; n++; }
                }
                if (n == 0) continue;
                // Age comes from position, so an unscored generation still ages the ones behind
                // it. Weight 0.5 gives factors 1, 0.5 and 0.25 from the newest back.
                double gw = Math.Pow(1 - weight, gens.Count - 1 - gi);
                // Each generation votes with its own mean, so its size does not matter here,
                // unlike the weight-0 mean taken over individual seeds.
                wv += gw * (sv / n); wa += gw * (sa / n); total += gw;
            }
            return total <= 0 ? ((double, double)?)null : (wv / total, wa / total);
        }

        private static double Clamp01(double d) => Math.Max(0, Math.Min(1, d));
    }
}
