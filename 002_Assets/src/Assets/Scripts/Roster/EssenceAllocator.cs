using System;
using System.Collections.Generic;
using UnityEngine;
using TacticsGame.Units.Data;

namespace TacticsGame.Roster
{
    /// <summary>
    /// Class-agnostic essence → stat point allocator.
    ///
    /// Algorithm:
    ///   - Walk while essenceRemaining &gt; 0. For each iteration, compute a weight per
    ///     allocatable stat from its affinity (Primary=3, Secondary=1.5, Tertiary=0.7),
    ///     multiplied by 1.5 on the class auto-bonus stat, then multiplied by Gaussian
    ///     noise (μ=1, σ=0.35, clamped [0.4, 1.8]).
    ///   - Stats unaffordable on their next tick (pointCost &gt; essenceRemaining) get
    ///     weight=0 for this iteration only — re-evaluated next iteration as essence
    ///     drops. This prevents the allocator from deadlocking when only expensive
    ///     stats remain.
    ///   - Pick a stat by weighted random; deduct cost; add point. If nothing is
    ///     affordable, end the walk and leave the rest unspent.
    ///
    /// Deterministic given the same <see cref="System.Random"/> seed — callers pass a
    /// pre-seeded instance for reproducibility.
    /// </summary>
    public static class EssenceAllocator
    {
        private const double WEIGHT_PRIMARY   = 3.0;
        private const double WEIGHT_SECONDARY = 1.5;
        private const double WEIGHT_TERTIARY  = 0.7;

        private const double AUTOBONUS_MULT = 1.5;

        private const double NOISE_SIGMA = 0.35;
        private const double NOISE_MIN   = 0.4;
        private const double NOISE_MAX   = 1.8;

        // Max iterations to bound worst-case runtime.
        private const int MAX_ITERATIONS = 500;

        private static readonly StatType[] AllStats =
        {
            StatType.Str,
            StatType.Intelligence,
            StatType.Dex,
            StatType.Def,
            StatType.Res,
            StatType.Hp,
        };

        /// <summary>
        /// Allocate essence across <paramref name="unitData"/>'s allocatable stats.
        ///
        /// Returns a dictionary mapping StatType -&gt; number of allocated points.
        /// Stats with zero allocation are omitted from the dictionary.
        /// <paramref name="essenceSpent"/> reports the total essence consumed.
        /// </summary>
        /// <param name="unitData">Class whose weights/caps/autoBonusStat drive the roll.</param>
        /// <param name="budget">Essence to spend.</param>
        /// <param name="rng">Seeded RNG for reproducibility.</param>
        /// <param name="essenceSpent">Out — total essence consumed by this allocation.</param>
        public static Dictionary<StatType, int> Allocate(
            UnitData unitData,
            int budget,
            System.Random rng,
            out int essenceSpent)
        {
            essenceSpent = 0;
            var allocation = new Dictionary<StatType, int>();

            // A null class, a null RNG or a budget of zero or less returns an empty dictionary
            // with essenceSpent 0.
            if (unitData == null || budget <= 0 || rng == null) return allocation;

            int remaining = budget;
            double[] weights = new double[AllStats.Length];

            // This cap stops at 500 picks even if essence remains. If GetNextPointCost returns 0,
            // remaining never drops and only this cap ends the loop.
            for (int iter = 0; iter < MAX_ITERATIONS; iter++)
            {
                // Compute weights for this iteration
                double totalWeight = 0.0;
                for (int i = 0; i < AllStats.Length; i++)
                {
                    StatType s = AllStats[i];
                    int pointsSoFar = allocation.TryGetValue(s, out int p) ? p : 0;
                    // The cost depends on points already given to the stat, so a stat can become
                    // unaffordable as it grows.
                    int cost = unitData.GetNextPointCost(s, pointsSoFar);

                    // Unaffordable this iteration — weight 0. Re-evaluated next loop.
                    if (cost > remaining)
                    {
                        // The weights array is reused across iterations, so each unaffordable slot
                        // must be reset to 0.
                        weights[i] = 0;
                        continue;
                    }

                    // Any affinity other than Primary or Secondary takes the tertiary weight.
                    double baseW = BaseWeight(unitData.GetAffinity(s));
                    if (s == unitData.autoBonusStat) baseW *= AUTOBONUS_MULT;

                    // Noise is drawn only for affordable stats, so the RNG sequence, and therefore
                    // the result, depends on the class and budget as well as the seed.
                    double noise = GaussianNoise(rng);
                    double w = baseW * noise;
                    weights[i] = w;
                    totalWeight += w;
                }

                // Base weights are positive and noise is at least 0.4, so the total is 0 only when
                // no stat is affordable.
                if (totalWeight <= 0) break;   // nothing affordable — essence leftover

                // Weighted pick
                double pick = rng.NextDouble() * totalWeight;
                int chosenIdx = AllStats.Length - 1;
                for (int i = 0; i < AllStats.Length; i++)
                {
                    if (weights[i] <= 0) continue;
                    chosenIdx = i;   // the last affordable stat stays chosen if rounding leaves the pick above 0
                    pick -= weights[i];
                    if (pick <= 0) break;
                }

                StatType chosen = AllStats[chosenIdx];
                int chosenPoints = allocation.TryGetValue(chosen, out int cp) ? cp : 0;
                // This matches the cost checked during weighting, so the chosen stat is always
                // affordable and remaining never goes negative.
                int chosenCost = unitData.GetNextPointCost(chosen, chosenPoints);

                allocation[chosen] = chosenPoints + 1;
                remaining -= chosenCost;
                essenceSpent += chosenCost;

                if (remaining <= 0) break;
            }

            return allocation;
        }

        // ---------- helpers ----------

        private static double BaseWeight(Affinity affinity) => affinity switch
        {
            Affinity.Primary   => WEIGHT_PRIMARY,
            Affinity.Secondary => WEIGHT_SECONDARY,
            _                  => WEIGHT_TERTIARY,
        };

        /// <summary>
        /// Box-Muller Gaussian sample offset by +1 and clamped to [NOISE_MIN, NOISE_MAX].
        /// Produces a positive multiplier on the weight.
        /// </summary>
        private static double GaussianNoise(System.Random rng)
        {
            // Box-Muller from two uniform samples
            double u1 = 1.0 - rng.NextDouble();
            double u2 = 1.0 - rng.NextDouble();
            // u1 lies in (0, 1], so Log(u1) is finite; z is a standard normal sample and only the
            // cosine half is used.
            double z  = Math.Sqrt(-2.0 * Math.Log(u1)) * Math.Cos(2.0 * Math.PI * u2);
            // v has mean 1 and standard deviation 0.35. The clamp at 0.4 sits about 1.71σ below
            // the mean and 1.8 sits about 2.29σ above it, so a Primary auto-bonus weight of 4.5
            // ends between 1.8 and 8.1.
            double v  = 1.0 + NOISE_SIGMA * z;
            if (v < NOISE_MIN) return NOISE_MIN;
            if (v > NOISE_MAX) return NOISE_MAX;
            return v;
        }
    }
}
