/*
 * Gathers the building blocks of trait definitions: the pool a trait belongs to, its rarity, the
 * condition that triggers it, and the stats it can change. StatModifier pairs one TraitStatType
 * with a signed integer delta.
 */
using TacticsGame.Persistence;

namespace TacticsGame.Traits
{
    public enum TraitPool
    {
        Blood,
        Temper,
    }

    public enum TraitRarity
    {
        Common,
        Uncommon,
        Rare,
        NegativeCommon,
        NegativeRare,
    }

    public enum TraitTrigger
    {
        None,
        HpBelowThreshold,
        HpFull,
        NoAdjacentAlly,
        AdjacentAllyCountAtLeast,
        AdjacentEnemyCountExact,
        AdjacentEnemyCountAtLeast,
        AdjacentToImpassable,
        NotMovedThisTurn,
        FirstTurnOfBattle,
        AfterKillOneTurn,
        AfterKillPermanent,
        AfterAllyDeathPermanent,
        AttackingTargetBelowHpFraction,
    }

    /// <summary>
    /// Values 0 to 5 match StatType's Str through Hp in order, while Mov and Range add 6 and 7,
    /// which StatType lacks.
    /// </summary>
    public enum TraitStatType
    {
        Str,
        Int,
        Dex,
        Def,
        Res,
        Hp,
        Mov,
        Range,
    }

    [System.Serializable]
    public struct StatModifier
    {
        public TraitStatType stat;
        public int delta;
    }
}
