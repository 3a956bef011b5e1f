/*
 * Rolls one Blood trait id and one Temper trait id for a recruit. Each pool first gets a rarity
 * from a fixed 100-weight table. Rare Blood then picks among the registry's rare Blood traits with
 * class-dependent weights; every other tier picks uniformly from
 * TraitDataRegistry.GetByPoolAndRarity. All randomness comes from the one Random passed in, in a
 * fixed order, so a seeded Random with the same registry contents gives the same result.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TacticsGame.Traits
{
    /// <summary>
    /// Either id can be null when the registry has no trait in the rolled pool and tier.
    /// </summary>
    public readonly struct TraitRollResult
    {
        public readonly string BloodId;
        public readonly string TemperId;
        public TraitRollResult(string bloodId, string temperId)
        {
            BloodId = bloodId;
            TemperId = temperId;
        }
    }

    /// <summary>
    /// Random trait roller. Deterministic when caller supplies a seeded <see cref="Random"/>.
    ///
    /// Drop-rate spec:
    ///   Blood: 60 Common / 20 Uncommon / 8 Rare / 10 NegCommon / 2 NegRare (weights sum to 100)
    ///   Temper: 60 Common / 35 Uncommon / 5 Rare (weights sum to 100)
    ///
    /// Class-weighted rare blood: rares from non-thematic classes get 1 weight; thematic
    /// rares get more. Picks within normal commons/uncommons/negatives are unweighted.
    /// </summary>
    public static class TraitRoller
    {
        // Drop-rate weights — blood classes (per balance spec)
        private const int BloodCommonWeight = 60;
        private const int BloodUncommonWeight = 20;
        private const int BloodRareWeight = 8;
        private const int BloodNegativeCommonWeight = 10;
        private const int BloodNegativeRareWeight = 2;

        // Temper classes — 3 tiers, 60/35/5
        private const int TemperCommonWeight = 60;
        private const int TemperUncommonWeight = 35;
        private const int TemperRareWeight = 5;

        private const string ClassVanguard = "Vanguard";
        private const string ClassIronclad = "Ironclad";
        private const string ClassRanger = "Ranger";
        private const string ClassArcanist = "Arcanist";

        public static TraitRollResult Roll(Random rng, string classId)
        {
            // A null rng fails immediately. A null classId is allowed and simply gets no thematic
            // weighting.
            if (rng == null) throw new ArgumentNullException(nameof(rng));
            // Blood consumes the rng before Temper, so reordering these calls changes which traits
            // a given seed produces.
            string blood = RollBlood(rng, classId);
            string temper = RollTemper(rng);
            return new TraitRollResult(blood, temper);
        }

        /// <summary>
        /// The same seed and class give the same pair for as long as the registry holds the same
        /// traits.
        /// </summary>
        public static TraitRollResult RollWithSeed(int seed, string classId)
            => Roll(new Random(seed), classId);

        // -----------------------------------------------------------------
        // Blood pool roll
        // -----------------------------------------------------------------

        private static string RollBlood(Random rng, string classId)
        {
            int totalWeight = BloodCommonWeight + BloodUncommonWeight + BloodRareWeight
                            + BloodNegativeCommonWeight + BloodNegativeRareWeight;   // 100
            // The roll falls in 0..99. Example: 0-59 Common, 60-79 Uncommon, 80-87 Rare, 88-97
            // NegativeCommon, 98-99 NegativeRare.
            int roll = rng.Next(totalWeight);

            TraitRarity rarity;
            if (roll < BloodCommonWeight)
            {
                rarity = TraitRarity.Common;
            }
            else if (roll < BloodCommonWeight + BloodUncommonWeight)
            {
                rarity = TraitRarity.Uncommon;
            }
            else if (roll < BloodCommonWeight + BloodUncommonWeight + BloodRareWeight)
            {
                rarity = TraitRarity.Rare;
            }
            else if (roll < BloodCommonWeight + BloodUncommonWeight + BloodRareWeight + BloodNegativeCommonWeight)
            {
                rarity = TraitRarity.NegativeCommon;
            }
            else
            {
                rarity = TraitRarity.NegativeRare;
            }

            // Only the Rare tier uses class weighting. Every other tier, including both negative
            // tiers, picks uniformly.
            if (rarity == TraitRarity.Rare)
            {
                return PickClassWeightedRareBlood(rng, classId);
            }

            // This returns null when the registry has no trait for the rolled tier; the roll does
            // not fall back to another tier.
            return PickUnweighted(rng, TraitDataRegistry.GetByPoolAndRarity(TraitPool.Blood, rarity));
        }

        private static string PickClassWeightedRareBlood(Random rng, string classId)
        {
            // Candidates come in the order the registry yields them, and the cumulative pick below
            // depends on that order.
            var candidates = TraitDataRegistry.GetByPoolAndRarity(TraitPool.Blood, TraitRarity.Rare).ToList();
            if (candidates.Count == 0) return null;

            // Affinity weighting. Thematic > 1, non-thematic = 1.
            int[] weights = new int[candidates.Count];
            int totalWeight = 0;
            for (int i = 0; i < candidates.Count; i++)
            {
                int w = WeightForRareBlood(candidates[i].Id, classId);
                weights[i] = w;
                totalWeight += w;
            }
            if (totalWeight <= 0) return candidates[rng.Next(candidates.Count)].Id;

            // Example: a Ranger facing phantom, adamantine, scholar and war-forged gets weights 3,
            // 1, 1, 1, so the total is 6. A pick of 0-2 lands on phantom, giving it a 3 in 6
            // chance.
            int pick = rng.Next(totalWeight);
            int acc = 0;
            for (int i = 0; i < candidates.Count; i++)
            {
                acc += weights[i];
                if (pick < acc) return candidates[i].Id;
            }
            return candidates[candidates.Count - 1].Id;
        }

        /// <summary>
        /// Trait ids and class ids are matched as exact, case-sensitive strings. Any trait not
        /// listed here, and any class that doesn't match, gets weight 1.
        /// </summary>
        private static int WeightForRareBlood(string traitId, string classId)
        {
            switch (traitId)
            {
                case "phantom":
                    return classId == ClassRanger ? 3 : 1;
                case "adamantine":
                    return classId == ClassIronclad ? 3 : 1;
                case "scholar":
                    return classId == ClassArcanist ? 3 : 1;
                case "war-forged":
                    // war-forged is thematic for two classes, but with a lower boost of 2.
                    return (classId == ClassVanguard || classId == ClassIronclad) ? 2 : 1;
                default:
                    return 1;
            }
        }

        // -----------------------------------------------------------------
        // Temper pool roll
        // -----------------------------------------------------------------

        private static string RollTemper(Random rng)
        {
            int totalWeight = TemperCommonWeight + TemperUncommonWeight + TemperRareWeight;   // 100
            // The roll falls in 0..99: 0-59 Common, 60-94 Uncommon, 95-99 Rare.
            int roll = rng.Next(totalWeight);

            TraitRarity rarity;
            if (roll < TemperCommonWeight)
            {
                rarity = TraitRarity.Common;
            }
            else if (roll < TemperCommonWeight + TemperUncommonWeight)
            {
                rarity = TraitRarity.Uncommon;
            }
            else
            {
                rarity = TraitRarity.Rare;
            }
            return PickUnweighted(rng, TraitDataRegistry.GetByPoolAndRarity(TraitPool.Temper, rarity));
        }

        // -----------------------------------------------------------------
        // Shared helpers
        // -----------------------------------------------------------------

        private static string PickUnweighted(Random rng, IEnumerable<TraitData> candidates)
        {
            // Lazy sequences such as the registry's filter are turned into a list first, so they
            // can be counted and indexed.
            var list = candidates as IList<TraitData> ?? candidates.ToList();
            if (list.Count == 0) return null;
            int idx = rng.Next(list.Count);
            return list[idx].Id;
        }
    }
}
