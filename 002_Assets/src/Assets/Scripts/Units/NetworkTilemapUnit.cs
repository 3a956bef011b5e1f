/*
 * Grid unit that finds its current cell lazily from its world position on a Tilemap and then
 * caches it. SetReferences must supply the cell manager and data tilemap before the first
 * CurrentCell read; otherwise the lookup is skipped and null is returned. Movement rules treat any
 * taken cell as blocked, and Initialize snaps the unit's world position to its cell.
 */
using UnityEngine;
using UnityEngine.Tilemaps;
using TurnBasedStrategyFramework.Common.Units;
using TurnBasedStrategyFramework.Common.Cells;
using TurnBasedStrategyFramework.Common.Controllers;
using TurnBasedStrategyFramework.Unity.Units;
using TurnBasedStrategyFramework.Unity.Cells;
using TurnBasedStrategyFramework.Unity.Utilities;
using TurnBasedStrategyFramework.Common.Utilities;

namespace TacticsGame.Units
{
    /// <summary>
    /// Unity Unit implementation for Network TBSF.
    /// Computes CurrentCell lazily from Tilemap position.
    /// </summary>
    public class NetworkTilemapUnit : Unit
    {
        private ICell _currentCell;
        private bool _cellInitialized;
        private UnityCellManager _cellManager;
        private Tilemap _dataTilemap;

        public void SetReferences(UnityCellManager cellManager, Tilemap dataTilemap)
        {
            _cellManager = cellManager;
            _dataTilemap = dataTilemap;
        }

        public override ICell CurrentCell
        {
            get
            {
                // Once a cell has been cached, or a value set through the setter (even null), the
                // stored value is returned with no new lookup.
                if (_cellInitialized || _currentCell != null)
                {
                    return _currentCell;
                }

                if (_dataTilemap != null && _cellManager != null)
                {
                    // Converts the world position to tilemap cell coordinates and asks the cell
                    // manager for that cell; on a miss nothing is cached, so the next read tries
                    // again.
                    Vector3Int cellCoord = _dataTilemap.WorldToCell(this.WorldPosition.ToVector3());
                    _currentCell = _cellManager.GetCellAt(new Vector2IntImpl(cellCoord.x, cellCoord.y));
                    if (_currentCell != null)
                    {
                        // The first successful lookup claims the cell: it is marked taken and this
                        // unit is added to its occupants.
                        _currentCell.IsTaken = true;
                        _currentCell.CurrentUnits.Add(this);
                        _cellInitialized = true;
                    }
                }

                return _currentCell;
            }
            set
            {
                Debug.Log($"[NetworkTilemapUnit] CurrentCell setter called with {value?.GridCoordinates}");
                // The setter only stores the reference; it leaves IsTaken and CurrentUnits
                // unchanged on both the old and the new cell.
                _currentCell = value;
                _cellInitialized = true;
                Debug.Log($"[NetworkTilemapUnit] CurrentCell setter done");
            }
        }

        public override bool IsCellMovableTo(ICell cell) => cell != null && !cell.IsTaken;

        public override bool IsCellTraversable(ICell source, ICell destination) => destination != null && !destination.IsTaken;

        public override float GetMovementCost(ICell source, ICell destination)
        {
            // A null destination costs 1.
            if (destination == null) return 1f;
            return destination.MovementCost;
        }

        public override void Initialize(IGridController gridController)
        {
            base.Initialize(gridController);
            // This read may trigger the lazy lookup; if a cell is found, the unit is moved to that
            // cell's world position.
            if (CurrentCell != null)
            {
                this.WorldPosition = CurrentCell.WorldPosition;
            }
        }
    }
}
