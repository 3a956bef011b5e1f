/*
 * Enumerates damage popup styles: physical, magical, strong hit, fumble and heal.
 */
namespace TacticsGame.VFX
{
    public enum DamagePopupType
    {
        Physical,
        Magical,
        StrongHit,
        Fumble,
        Heal,
    }
}
