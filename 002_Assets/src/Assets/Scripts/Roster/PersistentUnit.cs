using System;
using System.Collections.Generic;
using UnityEngine;
using TacticsGame.Units;
using TacticsGame.Units.Data;
using TacticsGame.Traits;
using TacticsGame.Network;

namespace TacticsGame.Roster
{
    /// <summary>
    /// Represents a unit that persists across sessions/battles.
    /// This is the SOURCE OF TRUTH for unit stats outside of combat.
    ///
    /// A unit's effective stats are DERIVED, never stored: the class's base stats,
    /// plus level growth, plus essence points it has spent. Blood trait modifiers
    /// are applied last in Derive.
    /// </summary>
    [Serializable]
    public class PersistentUnit
    {
        // Identity
        public string Guid;
        public string Name;

        /// <summary>Experience level; drives movement and action point growth.</summary>
        public int Level = 1;
        public int CurrentXP;
        public float CurrentHealth;

        /// <summary>The class (unit data) this unit is built from.</summary>
        public string UnitDataId;

        // Traits — either can be null. Stored by id; the blood trait is applied in Derive().
        public string BloodTraitId { get; private set; }
        public string TemperTraitId { get; private set; }

        public void SetTraits(string blood, string temper)
        {
            BloodTraitId = blood;
            TemperTraitId = temper;
        }

        public void SetBlood(string blood) => BloodTraitId = blood;

        public void SetTemper(string temper) => TemperTraitId = temper;

        // Battle record
        public int TotalKills;
        public bool IsAlive = true;
        public bool HasBattled;

        // ---- Essence ledger (see UnitPower) ----
        public int TotalEssenceEarned;
        public int EssenceUnspent;

        public int PrestigeCount;

        /// <summary>Essence points spent per stat.</summary>
        public Dictionary<StatType, int> EssencePointsSpent = new Dictionary<StatType, int>();

        public static PersistentUnit CreateRecruit(string unitDataId, UnitData unitData)
        {
            var baseStats = unitData.baseStats;

            // Both traits start null and are set later through SetTraits, SetBlood or SetTemper.
            return new PersistentUnit
            {
                Guid = System.Guid.NewGuid().ToString(),
                Name = FantasyNameGenerator.Default.Next(),
                UnitDataId = unitDataId,

                Level = 1,
                CurrentXP = 0,
                CurrentHealth = baseStats.health,
                TotalKills = 0,
                IsAlive = true,
                TotalEssenceEarned = 0,
                EssenceUnspent = 0,

                EssencePointsSpent = new Dictionary<StatType, int>(),
                PrestigeCount = 0
            };
        }

        /// <summary>Essence points spent in a given stat.</summary>
        public int PointsIn(StatType stat)
        {
            // A null ledger or a stat never bought both count as 0 points.
            return EssencePointsSpent != null && EssencePointsSpent.TryGetValue(stat, out var v) ? v : 0;
        }

        /// <summary>
        /// Effective combat stats: class base + level growth + essence points spent.
        /// The unit's blood trait is applied last, so it stacks with everything.
        /// This is what battle reads.
        /// </summary>
        public DerivedStats Derive(UnitData unitData)
        {
            var baseStats = unitData.baseStats;
            // A level 1 unit gets no growth. At Level 4 with movementPerLevel 1, movement is base
            // + 3.
            var levelsUp = Level - 1;

            var derived = new DerivedStats
            {
                MaxHealth = baseStats.health + PointsIn(StatType.Hp) * UnitPower.HpPerPoint,
                MovementPoints = baseStats.movementPoints + unitData.statGrowth.movementPerLevel * levelsUp,
                ActionPoints = baseStats.actionPoints + unitData.statGrowth.actionPointsPerLevel * levelsUp,
                AttackRange = baseStats.attackRange,
                Str = baseStats.str + PointsIn(StatType.Str),
                Intelligence = baseStats.intelligence + PointsIn(StatType.Intelligence),
                Dex = baseStats.dex + PointsIn(StatType.Dex),
                Def = baseStats.def + PointsIn(StatType.Def),
                Res = baseStats.res + PointsIn(StatType.Res),
            };

            if (!string.IsNullOrEmpty(BloodTraitId))
            {
                var blood = TraitDataRegistry.Get(BloodTraitId);
                GameInvariants.Require(blood != null, () => $"Unknown blood trait: {BloodTraitId}");
                // This stays guarded after Require so an unknown id skips the blood modifiers
                // instead of dereferencing null.
                if (blood != null)
                {
                    GameInvariants.Require(blood.Pool == TraitPool.Blood,
                                           () => $"Trait {BloodTraitId} is not in the Blood pool (got {blood.Pool})");
                    // Derive applies every modifier with no trigger check, so a blood trait must
                    // be unconditional to be applied correctly here.
                    GameInvariants.Require(blood.Trigger == TraitTrigger.None,
                                           () => $"Blood trait {BloodTraitId} has a trigger ({blood.Trigger}); blood passives must be unconditional");

                    // Modifiers add up, so two entries on the same stat both apply.
                    foreach (var mod in blood.StatModifiers)
                        ApplyBloodModifier(ref derived, mod);
                }
            }

            // Blood modifiers can push stats below zero. The floors restore at least 1 health,
            // movement and range, and never less than 0 for the attribute stats. They run after
            // the trait so a negative delta can't outrun them.
            derived.MaxHealth = Mathf.Max(1, derived.MaxHealth);
            derived.MovementPoints = Mathf.Max(1, derived.MovementPoints);
            derived.AttackRange = Mathf.Max(1, derived.AttackRange);
            derived.Str = Mathf.Max(0, derived.Str);
            derived.Intelligence = Mathf.Max(0, derived.Intelligence);
            derived.Dex = Mathf.Max(0, derived.Dex);
            derived.Def = Mathf.Max(0, derived.Def);
            derived.Res = Mathf.Max(0, derived.Res);

            return derived;
        }

        private static void ApplyBloodModifier(ref DerivedStats d, StatModifier mod)
        {
            // A modifier whose stat has no case below, such as action points, changes nothing.
            switch (mod.stat)
            {
                case TraitStatType.Str: d.Str += mod.delta; break;
                case TraitStatType.Int: d.Intelligence += mod.delta; break;
                case TraitStatType.Dex: d.Dex += mod.delta; break;
                case TraitStatType.Def: d.Def += mod.delta; break;
                case TraitStatType.Res: d.Res += mod.delta; break;
                case TraitStatType.Hp: d.MaxHealth += mod.delta; break;
                case TraitStatType.Mov: d.MovementPoints += mod.delta; break;
                case TraitStatType.Range: d.AttackRange += mod.delta; break;
            }
        }

        /// <summary>
        /// Get this unit's tier band by lifetime essence (see UnitPower.GetTier).
        /// </summary>
        public UnitTier GetTier()
        {
            // The tier uses lifetime essence, so spending points never lowers it.
            return UnitPower.GetTier(TotalEssenceEarned);
        }

        /// <summary>
        /// Apply result of a battle back to persistent unit. THE source of truth for
        /// what a run leaves behind: level, XP, health, kills, living state, and the
        /// essence ledger all come out of here and nowhere else.
        /// </summary>
        public static PersistentUnit UpdateFromBattle(PersistentUnit original, NetworkUnit networkUnit)
        {
            return ApplyBattleAccounting(original,
                                         networkUnit.Level,
                                         networkUnit.CurrentXP,
                                         networkUnit.Health,
                                         networkUnit.KillsThisCombat,
                                         !networkUnit.IsPendingDeath && networkUnit.Health > 0f,
                                         networkUnit.EssenceEarnedThisBattle,
                                         networkUnit.SpendableEssenceEarnedThisBattle);
        }

        /// <summary>
        /// Settles battle results into the persistent unit; usable without a NetworkUnit.
        /// </summary>
        public static PersistentUnit ApplyBattleAccounting(PersistentUnit original,
                                                           int level, int currentXP, float currentHealth,
                                                           int killsThisCombat, bool isAlive,
                                                           int essenceEarned, int spendableEarned)
        {
            // Level, XP and health are overwritten with the battle's final values, but kills and
            // essence are added to the running totals.
            original.Level = level;
            original.CurrentXP = currentXP;
            original.CurrentHealth = currentHealth;

            original.TotalKills += killsThisCombat;
            original.IsAlive = isAlive;
            // This is set whether or not the unit survived.
            original.HasBattled = true;

            // Lifetime essence and spendable essence can grow by different amounts, so
            // TotalEssenceEarned may rise faster than EssenceUnspent.
            original.TotalEssenceEarned += essenceEarned;
            original.EssenceUnspent += spendableEarned;

            // The same instance is mutated and returned, so callers holding original see the
            // changes.
            return original;
        }
        
        /// <summary>
        /// Get a readable string representation.
        /// </summary>
        public override string ToString()
        {
            return $"PersistentUnit({Name}, {UnitDataId}, Lv{Level}, Essence Earned:{TotalEssenceEarned}, Unspent:{EssenceUnspent}, Prestige:{PrestigeCount}, Alive:{IsAlive})";
        }
    }
}
