/*
 * Enumerates ability effect kinds, damage kinds and effect results. The result list inserts Death
 * after Heal, so later result values differ from the matching effect values.
 */
namespace TacticsGame.Abilities.Effects
{
    public enum AbilityEffectType : byte
    {
        Damage,
        Heal,
        Weakened,
        Slowed,
        Poisoned,
    }

    public enum DamageType
    {
        Physical,
        Magical,
    }

    public enum EffectResultType : byte
    {
        Damage,
        Heal,
        Death,
        Weakened,
        Slowed,
        Poisoned,
    }
}
