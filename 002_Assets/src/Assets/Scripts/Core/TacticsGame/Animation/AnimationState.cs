/*
 * Enumerates unit animation states, from Idle through attack, hit, death, block and casting
 * variants.
 */
namespace TacticsGame.Animation
{
    public enum UnitAnimationState
    {
        Idle,
        Walk,
        Attack,
        Hit,
        Death,
        Cast,
        Block,
        CastOrAttack,
        CastAlt,
    }
}
