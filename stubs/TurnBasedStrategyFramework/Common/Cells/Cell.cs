// Stand-in for the framework's concrete grid cell (Turn Based Strategy Framework), written for this project's callers.
using System;
using System.Collections.Generic;
using TurnBasedStrategyFramework.Common.Units;
using TurnBasedStrategyFramework.Common.Utilities;

namespace TurnBasedStrategyFramework.Common.Cells
{
    /// <summary>
    /// A grid cell keyed by its coordinates. Equality and hash code go by (x, y) only,
    /// so a cell from any lookup compares equal to the same square from any other.
    /// </summary>
    public sealed class Cell : ICell
    {
        private static readonly (int dx, int dy)[] Directions = { (1, 0), (-1, 0), (0, 1), (0, -1) };

        private readonly List<IUnit> _currentUnits = new List<IUnit>();

        public Cell(int x, int y, float movementCost, IVector3 worldPosition)
        {
            GridCoordinates = new Vector2IntImpl(x, y);
            MovementCost = movementCost;
            WorldPosition = worldPosition;
        }

        public IVector2Int GridCoordinates { get; }

        public float MovementCost { get; internal set; }

        public IVector3 WorldPosition { get; internal set; }

        public bool IsTaken { get; set; }

        public IList<IUnit> CurrentUnits => _currentUnits;

        public event Action<ICell> CellClicked;
        public event Action<ICell> CellHighlighted;
        public event Action<ICell> CellDehighlighted;

        public int GetDistance(ICell other)
        {
            if (other == null) throw new ArgumentNullException(nameof(other));
            return Math.Abs(GridCoordinates.x - other.GridCoordinates.x) + Math.Abs(GridCoordinates.y - other.GridCoordinates.y);
        }

        public IEnumerable<ICell> GetNeighbours(ICellManager cellManager)
        {
            var result = new List<ICell>(4);
            if (cellManager == null) return result;
            foreach (var (dx, dy) in Directions)
            {
                var neighbour = cellManager.GetCellAt(new Vector2IntImpl(GridCoordinates.x + dx, GridCoordinates.y + dy));
                if (neighbour != null) result.Add(neighbour);
            }
            return result;
        }

        internal void RaiseClicked() => CellClicked?.Invoke(this);
        internal void RaiseHighlighted() => CellHighlighted?.Invoke(this);
        internal void RaiseDehighlighted() => CellDehighlighted?.Invoke(this);

        public bool Equals(ICell other) =>
            other != null && other.GridCoordinates.x == GridCoordinates.x && other.GridCoordinates.y == GridCoordinates.y;

        public override bool Equals(object obj) => obj is ICell other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(GridCoordinates.x, GridCoordinates.y);

        public override string ToString() => $"Cell{GridCoordinates}";
    }
}
