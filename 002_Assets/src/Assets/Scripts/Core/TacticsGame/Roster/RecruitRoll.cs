/*
 * Holds the data carried by a recruit roll. RecruitOption describes one candidate unit: its
 * identifiers, base stats, health, range, movement, ability ids, level, tier, preseeded essence
 * and two trait ids. RecruitRollPersistOutcome pairs a persist result with a gold balance.
 */
using System.Collections.Generic;
using UnityEngine;
using TacticsGame.Units;
using TacticsGame.Units.Data;

namespace TacticsGame.Roster
{
    [System.Serializable]
    public struct RecruitOption
    {
        public string UnitDataId;
        public string DisplayName;
        public int Str;
        public int Intelligence;
        public int Dex;
        public int Def;
        public int Res;
        public float MaxHealth;
        public int AttackRange;
        public int MovementPoints;
        public List<string> AbilityIds;
        public int Level;
        public byte Tier;
        public int PreseedEssence;
        public string BloodTraitId;
        public string TemperTraitId;
    }

    /// <summary>
    /// Possible results of persisting a roll: success, not enough gold, or an unknown player.
    /// </summary>
    public enum RecruitRollPersistResult
    {
        Ok,
        InsufficientGold,
        UnknownPlayer,
    }

    public struct RecruitRollPersistOutcome
    {
        public RecruitRollPersistResult Result;
        public int NewGoldBalance;
    }
}
