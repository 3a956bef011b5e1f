// Stand-in for TurnBasedStrategyFramework.Common.Cells.ICell (Turn Based Strategy Framework), written for this project's callers.
using System;
using System.Collections.Generic;
using TurnBasedStrategyFramework.Common.Units;
using TurnBasedStrategyFramework.Common.Utilities;

namespace TurnBasedStrategyFramework.Common.Cells
{
    /// <summary>
    /// One square of the battle grid. Cells are equal when their grid coordinates are equal.
    /// Coordinates, cost, distance, neighbours and world position are plain data: safe off the main thread.
    /// </summary>
    public interface ICell : IEquatable<ICell>
    {
        /// <summary>Tilemap cell coordinates.</summary>
        IVector2Int GridCoordinates { get; }

        /// <summary>Cost to enter the cell; 1000 or more means impassable.</summary>
        float MovementCost { get; }

        /// <summary>Cell centre in world space.</summary>
        IVector3 WorldPosition { get; }

        bool IsTaken { get; set; }

        /// <summary>Units standing on the cell (main thread only).</summary>
        IList<IUnit> CurrentUnits { get; }

        /// <summary>Manhattan distance |dx| + |dy|.</summary>
        int GetDistance(ICell other);

        /// <summary>The (up to) four orthogonal neighbours that exist in the manager; no cost or occupancy filter.</summary>
        IEnumerable<ICell> GetNeighbours(ICellManager cellManager);

        /// <summary>The left mouse button was pressed over this cell.</summary>
        event Action<ICell> CellClicked;

        /// <summary>The mouse moved onto this cell.</summary>
        event Action<ICell> CellHighlighted;

        /// <summary>The mouse left this cell.</summary>
        event Action<ICell> CellDehighlighted;
    }
}
