/*
 * Holds serializable roster snapshots. RosterUnitInfo is a compact unit summary with stats, power
 * score, tier and prestige count. FullRosterUnitInfo adds XP to next level, range, movement and
 * action points, essence totals, kills, ability and trait ids, and a per-stat allocation list.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using TacticsGame.Units;
using TacticsGame.Units.Data;

namespace TacticsGame.Roster
{
    [System.Serializable]
    public struct RosterUnitInfo
    {
        public string Guid;
        public string Name;
        public string UnitDataId;
        public int Level;
        public int CurrentXP;
        public float CurrentHealth;
        public float MaxHealth;

        public int Str;
        public int Intelligence;
        public int Dex;
        public int Def;
        public int Res;

        public int PowerScore;
        /// <summary>
        /// Stored as a plain byte, the same underlying type as UnitTier, whose members run from 0
        /// Bronze to 3 Diamond.
        /// </summary>
        public byte Tier;
        public int PrestigeCount;
    }

    [System.Serializable]
    public struct FullRosterUnitInfo
    {
        public string Guid;
        public string Name;
        public string UnitDataId;
        public int Level;
        public int CurrentXP;
        public int XPToNextLevel;
        public float CurrentHealth;
        public float MaxHealth;
        public int Str;
        public int Intelligence;
        public int Dex;
        public int Def;
        public int Res;
        public int AttackRange;
        public int MovementPoints;
        public int ActionPoints;
        public int EssenceUnspent;
        public int TotalEssenceEarned;
        public int PrestigeCount;
        public byte Tier;
        public List<StatAllocationInfo> Allocations;
        public int TotalKills;
        public List<string> AbilityIds;
        public string BloodTraitId;
        public string TemperTraitId;
    }

    [System.Serializable]
    public struct StatAllocationInfo
    {
        /// <summary>
        /// One allocation entry per stat: the points already spent and the cost of the next point.
        /// </summary>
        public StatType Stat;
        public int PointsSpent;
        public int NextPointCost;
        /// <summary>
        /// Kept as a raw byte, while the Affinity enum is byte-backed with Primary 1, Secondary 2
        /// and Tertiary 3, so 0 matches no member.
        /// </summary>
        public byte Affinity;
    }
}
