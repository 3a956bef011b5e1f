/*
 * Byte-backed enumeration of ability area shapes, from a single cell through fixed patterns to
 * Custom.
 */
namespace TacticsGame.Abilities.Shapes
{
    public enum AbilityShapeType : byte
    {
        Single,
        Circle,
        Ring,
        Line,
        Cross,
        DiagCross,
        Star8,
        Cone3,
        Custom,
    }
}
