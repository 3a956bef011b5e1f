// Stand-in for TurnBasedStrategyFramework.Common.Units.UnitChangedGridPositionEventArgs (Turn Based Strategy Framework), written for this project's callers.
using System;
using TurnBasedStrategyFramework.Common.Cells;

namespace TurnBasedStrategyFramework.Common.Units
{
    /// <summary>A unit steps from one cell to another.</summary>
    public class UnitChangedGridPositionEventArgs : EventArgs
    {
        public UnitChangedGridPositionEventArgs(IUnit unit, ICell fromCell, ICell toCell)
        {
            Unit = unit;
            FromCell = fromCell;
            ToCell = toCell;
        }

        public IUnit Unit { get; }
        public ICell FromCell { get; }
        public ICell ToCell { get; }
    }
}
