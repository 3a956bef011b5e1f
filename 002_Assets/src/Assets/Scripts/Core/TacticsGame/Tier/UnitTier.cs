/*
 * Byte-backed unit tiers with explicit values, from Bronze 0 up to Diamond 3.
 */
namespace TacticsGame.Roster
{
    public enum UnitTier : byte
    {
        Bronze = 0,
        Silver = 1,
        Gold = 2,
        Diamond = 3,
    }
}
