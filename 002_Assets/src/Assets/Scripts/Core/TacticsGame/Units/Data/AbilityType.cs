/*
 * Lists ability kinds; being first, Move is the value an unset AbilityType field holds.
 */
using UnityEngine;
using TacticsGame.Abilities.Shapes;
using TacticsGame.Abilities.Effects;
using TacticsGame.Abilities.Targeting;

namespace TacticsGame.Units.Data
{
    public enum AbilityType
    {
        Move,
        Attack,
        Heal,
        AreaDamage,
        StatusEffect,
        Summon,
        Custom,
        Composite,
    }
}
