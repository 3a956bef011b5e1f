// Stand-in for TurnBasedStrategyFramework.Common.Units.IUnit (Turn Based Strategy Framework), written for this project's callers.
using TurnBasedStrategyFramework.Common.Cells;

namespace TurnBasedStrategyFramework.Common.Units
{
    /// <summary>A unit that stands on the grid.</summary>
    public interface IUnit
    {
    }
}
