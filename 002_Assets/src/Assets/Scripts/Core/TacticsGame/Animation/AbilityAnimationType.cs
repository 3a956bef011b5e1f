/*
 * Enumerates the three ability animation kinds: Melee, Cast and AoE.
 */
namespace TacticsGame.Animation
{
    public enum AbilityAnimationType
    {
        Melee,
        Cast,
        AoE,
    }
}
