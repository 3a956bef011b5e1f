// Stand-in for TurnBasedStrategyFramework.Common.Units.IUnit (Turn Based Strategy Framework), written for this project's callers.
using TurnBasedStrategyFramework.Common.Cells;

namespace TurnBasedStrategyFramework.Common.Units
{
    /// <summary>A unit that stands on the grid.</summary>
    public interface IUnit
    {
        /// <summary>The cell the unit stands on, or null when it is not placed.</summary>
        ICell CurrentCell { get; }
    }
}
