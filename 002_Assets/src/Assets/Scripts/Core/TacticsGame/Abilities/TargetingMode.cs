/*
 * Byte-backed targeting modes. GlobalEffect is set to 5, so no member has the value 4.
 */
namespace TacticsGame.Abilities.Targeting
{
    public enum TargetingMode : byte
    {
        Self,
        UnitTarget,
        CellTarget,
        DirectionPick,
        GlobalEffect = 5,
    }
}
