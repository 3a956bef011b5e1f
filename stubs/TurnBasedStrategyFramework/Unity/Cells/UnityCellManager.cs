// Stand-in for TurnBasedStrategyFramework.Unity.Cells.UnityCellManager (Turn Based Strategy Framework), written for this project's callers.
using System.Collections.Generic;
using System.Threading.Tasks;
using TurnBasedStrategyFramework.Common.Cells;
using TurnBasedStrategyFramework.Common.Utilities;
using UnityEngine;

namespace TurnBasedStrategyFramework.Unity.Cells
{
    /// <summary>
    /// The cell manager as a component. Subclasses build the cells in <see cref="Initialize"/>;
    /// this base keeps them and answers lookups. The cell set is replaced as a whole (one reference swap),
    /// so GetCellAt/GetCells are safe from worker threads while the main thread re-initializes.
    /// </summary>
    public abstract class UnityCellManager : MonoBehaviour, ICellManager
    {
        private sealed class CellSet
        {
            public readonly Dictionary<(int x, int y), Cell> ByCoordinates;
            public readonly IReadOnlyList<ICell> InOrder;

            public CellSet(Dictionary<(int x, int y), Cell> byCoordinates, IReadOnlyList<ICell> inOrder)
            {
                ByCoordinates = byCoordinates;
                InOrder = inOrder;
            }
        }

        private volatile CellSet _cells;

        /// <summary>Builds (or rebuilds) the cells. Cells that stay keep their identity, so event subscriptions survive.</summary>
        public abstract void Initialize();

        /// <summary>The cell at these coordinates, or null when there is none or the grid is not initialized.</summary>
        public ICell GetCellAt(IVector2Int coordinates)
        {
            if (coordinates == null) return null;
            var cells = _cells;
            if (cells == null) return null;
            return cells.ByCoordinates.TryGetValue((coordinates.x, coordinates.y), out var cell) ? cell : null;
        }

        /// <summary>Every cell once (rows bottom to top, left to right); null before the first <see cref="Initialize"/>.</summary>
        public IEnumerable<ICell> GetCells() => _cells?.InOrder;

        /// <summary>Shows the cells as reachable.</summary>
        public abstract Task MarkAsReachable(IEnumerable<ICell> cells);

        /// <summary>Removes the marks this manager put on the cells.</summary>
        public abstract Task UnMark(IEnumerable<ICell> cells);

        /// <summary>The concrete cell at the coordinates, for subclasses (e.g. to raise its pointer events).</summary>
        protected Cell FindCell(int x, int y)
        {
            var cells = _cells;
            if (cells == null) return null;
            return cells.ByCoordinates.TryGetValue((x, y), out var cell) ? cell : null;
        }

        /// <summary>Publishes a new cell set in one step.</summary>
        protected void SetCells(IEnumerable<Cell> cells)
        {
            var byCoordinates = new Dictionary<(int x, int y), Cell>();
            foreach (var cell in cells)
            {
                byCoordinates[(cell.GridCoordinates.x, cell.GridCoordinates.y)] = cell;
            }
            var inOrder = new List<ICell>(byCoordinates.Values);
            inOrder.Sort((a, b) => a.GridCoordinates.y != b.GridCoordinates.y
                ? a.GridCoordinates.y.CompareTo(b.GridCoordinates.y)
                : a.GridCoordinates.x.CompareTo(b.GridCoordinates.x));
            _cells = new CellSet(byCoordinates, inOrder.AsReadOnly());
        }
    }
}
