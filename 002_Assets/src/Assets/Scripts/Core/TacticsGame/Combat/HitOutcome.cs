/*
 * Enumerates attack hit outcomes: a normal hit, a strong hit or a fumble.
 */
namespace TacticsGame.Combat
{
    public enum HitOutcome
    {
        Normal,
        StrongHit,
        Fumble,
    }
}
