/*
 * Turns a roster unit's progress numbers into a tier, the essence reached by a level, a prestige
 * seed, and the tier's label and color. All members are static and keep no state. GetTier's
 * thresholds and TierColor's switch cover the same four tiers, so adding a tier means changing
 * both.
 */
using UnityEngine;

namespace TacticsGame.Roster
{
    public static class UnitPower
    {
        public const int EssencePerLevel = 6;
        public const int SpendableEssencePerLevel = 6;
        public const int PrestigeSeedPerCount = 12;
        public const int LevelCap = 20;

        public const int HpPerPoint = 2;
        public const int CombatStatPerPoint = 1;

        public const int SilverThreshold = 24;
        public const int GoldThreshold = 54;
        public const int DiamondThreshold = 84;

        // Tier colors.
        public static readonly Color BronzeColor  = new Color(0.65f, 0.45f, 0.25f);
        public static readonly Color SilverColor  = new Color(0.82f, 0.84f, 0.88f);
        public static readonly Color GoldColor    = new Color(1f, 0.82f, 0.22f);
        public static readonly Color DiamondColor = new Color(0.55f, 0.8f, 1f);

        public static UnitTier GetTier(int totalEssenceEarned)
        {
            // Checks run from lowest threshold up, and each threshold belongs to the higher tier:
            // 23 is Bronze, 24 is Silver, and negative totals are Bronze.
            if (totalEssenceEarned < SilverThreshold)  return UnitTier.Bronze;
            if (totalEssenceEarned < GoldThreshold)    return UnitTier.Silver;
            if (totalEssenceEarned < DiamondThreshold) return UnitTier.Gold;
            return UnitTier.Diamond;
        }

        /// <summary>
        /// Total essence a unit has by the time it has reached
        /// <paramref name="level"/>. Level 1 and below yield nothing.
        /// </summary>
        public static int EssenceAtLevel(int level)
        {
            if (level <= 1) return 0;
            // LevelCap is not applied here, so level 20 gives 114. Level 5 gives 24, level 10
            // gives 54 and level 15 gives 84, exactly the Silver, Gold and Diamond thresholds.
            return (level - 1) * EssencePerLevel;
        }

        /// <summary>
        /// Seed applied when a unit prestiges with this count.
        /// Linear in the count; zero or fewer prestiges give no seed.
        /// </summary>
        public static int PrestigeSeed(int prestigeCount)
        {
            if (prestigeCount <= 0) return 0;
            // For example, 2 prestiges give 24.
            return prestigeCount * PrestigeSeedPerCount;
        }

        public static string FormatTier(UnitTier tier, int prestigeCount)
        {
            string baseName = tier.ToString();
            // Returning early also keeps a negative count away from the string constructor, which
            // rejects negative lengths.
            if (prestigeCount <= 0) return baseName;
            // Gold with 3 prestiges becomes "Gold ★★★".
            return baseName + " " + new string('★', prestigeCount);
        }

        public static Color TierColor(UnitTier tier)
        {
            switch (tier)
            {
                case UnitTier.Silver:  return SilverColor;
                case UnitTier.Gold:    return GoldColor;
                case UnitTier.Diamond: return DiamondColor;
                // Bronze and any value not listed, such as an undefined cast, get the bronze
                // color.
                default:               return BronzeColor;
            }
        }
    }
}
