/*
 * Enumerates sound effect kinds for combat hits and misses, unit events, progression, turns,
 * interface clicks and match results.
 */
namespace TacticsGame.Audio
{
    public enum SoundEffectType
    {
        AttackHit,
        AttackMiss,
        DamageTaken,
        UnitDeath,
        UnitMove,
        LevelUp,
        XPGain,
        TurnStart,
        TurnEnd,
        ButtonClick,
        UnitSelect,
        Victory,
        Defeat,
    }
}
