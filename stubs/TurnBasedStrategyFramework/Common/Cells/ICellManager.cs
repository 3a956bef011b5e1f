// Stand-in for TurnBasedStrategyFramework.Common.Cells.ICellManager (Turn Based Strategy Framework), written for this project's callers.
using System.Collections.Generic;
using TurnBasedStrategyFramework.Common.Utilities;

namespace TurnBasedStrategyFramework.Common.Cells
{
    /// <summary>The set of cells of one grid. Lookups are pure C# and safe off the main thread.</summary>
    public interface ICellManager
    {
        /// <summary>The cell at these coordinates, or null when there is none (off the map, no data tile).</summary>
        ICell GetCellAt(IVector2Int coordinates);

        /// <summary>Every cell exactly once.</summary>
        IEnumerable<ICell> GetCells();
    }
}
