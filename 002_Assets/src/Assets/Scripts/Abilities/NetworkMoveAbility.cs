using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using TacticsGame.Grid;
using TacticsGame.Network;
using TurnBasedStrategyFramework.Common.Cells;
using TurnBasedStrategyFramework.Common.Controllers;
using TurnBasedStrategyFramework.Common.Utilities;
using TurnBasedStrategyFramework.Unity.Cells;

namespace TacticsGame.Abilities
{
    /// <summary>
    /// Framework-integrated movement ability for multiplayer games.
    /// Uses TBSF's ability system with automatic cell highlighting for reachable tiles.
    /// Click a valid tile to create and send a MoveCommand to the server.
    /// </summary>
    public class NetworkMoveAbility : NetworkAbility
    {
        [Header("Move Ability Settings")]
        [SerializeField] private bool _withConfirmation = false;
        [SerializeField] private bool _useTouchOptimizedControls = false;
        
        // State tracking
        private IEnumerable<ICell> _currentPath = Enumerable.Empty<ICell>();
        private HashSet<ICell> _cellsInMovementRange;
        private bool _isConfirmed = false;
        private ICell _confirmedTarget = null;

        // ZoC escape state (set per selection). The escape lets a unit that is standing inside an
        // enemy ZoC and has not yet moved this turn step ONE cell to any non-occupied neighbour —
        // bypassing the normal path/movement-range BFS.
        private bool _isEscapeAction = false;
        private HashSet<ICell> _escapeAdjacentCells;

        // Cells in _cellsInMovementRange that lie in an enemy's ZoC — a move ending there
        // stops the unit. Marked as escape danger while the ability is displayed.
        private HashSet<ICell> _zocDangerCells;

        // Hovered destinations where this unit would hold an adjacent enemy in its ZoC.
        private HashSet<ICell> _hoveredZocLockTargets = new HashSet<ICell>();
        
        /// <inheritdoc />
        public override void OnAbilitySelected(IGridController gridController)
        {
            base.OnAbilitySelected(gridController);
            
            if (!CanUseAbility) return;
            
            // Instrumentation: measures the flood on every selection.
            float floodT0 = Time.realtimeSinceStartup;

            // The cache is dropped before flooding so reachability reflects units that moved since
            // the last selection.
            NetworkUnit.Pathfinding?.InvalidateCache();
            
            // Reset state
            _currentPath = Enumerable.Empty<ICell>();
            _isConfirmed = false;
            _confirmedTarget = null;
            _zocDangerCells = new HashSet<ICell>();
            
            var source = NetworkUnit.CurrentCell;
            // With no current cell, every set is left empty, so Display marks nothing, clicks are
            // ignored and CanPerform is false.
            if (source == null)
            {
                _cellsInMovementRange = new HashSet<ICell>();
                _isEscapeAction = false;
                _escapeAdjacentCells = new HashSet<ICell>();
                return;
            }

            var unitLookup = NetworkUnit.GridContext?.UnitLookup;
            var battleCellManager = CellManager;
            // A missing unit lookup or cell manager is handled the same way as a missing cell:
            // empty sets.
            if (unitLookup == null || battleCellManager == null)
            {
                _cellsInMovementRange = new HashSet<ICell>();
                _isEscapeAction = false;
                _escapeAdjacentCells = new HashSet<ICell>();
                return;
            }

            // ZoC escape detection: unit standing inside an enemy ZoC, still with its full
            // movement points (no mid-turn disengage). The exits are the non-occupied
            // neighbours it could afford to enter.
            bool inZoc = MoveCommand.IsCellInZoC(NetworkUnit.CurrentCell, NetworkUnit, unitLookup, battleCellManager);
            // Escape applies only while no movement has been spent this turn. For example, with
            // max 4 and mp 4 the unit escapes. With mp 3 it is still in ZoC, so the branch below
            // leaves nothing reachable.
            _isEscapeAction = inZoc && NetworkUnit.MovementPoints >= NetworkUnit.EffectiveMaxMovementPointsThisTurn;
            
            if (_isEscapeAction)
            {
                _escapeAdjacentCells = new HashSet<ICell>();
                foreach (var neighbour in NetworkUnit.CurrentCell.GetNeighbours(battleCellManager))
                {
                    Vector2Int coord = new Vector2Int(neighbour.GridCoordinates.x, neighbour.GridCoordinates.y);
                    if (unitLookup.IsCellOccupiedByLivingUnit(coord)) continue;
                    // An adjacent cell is excluded if its movement cost is above this turn's
                    // maximum, even though it is only one step away.
                    if (neighbour.MovementCost > NetworkUnit.EffectiveMaxMovementPointsThisTurn) continue;
                    _escapeAdjacentCells.Add(neighbour);
                }
                // In escape mode the range is the same set instance as the escape cells, so clicks
                // and hovers only accept those one-step targets.
                _cellsInMovementRange = _escapeAdjacentCells;
            }
            else if (inZoc)
            {
                // In ZoC with mp < max: no movement possible without escaping, so
                // don't light anything up.
                _escapeAdjacentCells = new HashSet<ICell>();
                _cellsInMovementRange = new HashSet<ICell>();
            }
            else
            {
                _escapeAdjacentCells = new HashSet<ICell>();
                // With zero movement points no flood runs and the range is empty.
                _cellsInMovementRange = NetworkUnit.MovementPoints > 0f 
                    ? NetworkUnit.Pathfinding.GetReachableCells(NetworkUnit.CurrentCell, NetworkUnit.MovementPoints, NetworkUnit)
                    : new HashSet<ICell>();

                // Compute the cells where a fresh move would be ZoC'd right now — same rule
                // as MoveCommand.IsCellInZoC (pending-death enemies exert no threat).
                foreach (var cell in _cellsInMovementRange)
                {
                    if (MoveCommand.IsCellInZoC(cell, NetworkUnit, unitLookup, battleCellManager))
                    {
                        _zocDangerCells.Add(cell);
                    }
                }
            }

            // Instrumentation: only slow selections (5 ms or more) are logged.
            var floodElapsedMs = (Time.realtimeSinceStartup - floodT0) * 1000f;
            // The gap is measured in seconds and scaled to milliseconds. For example, 0.0062 s
            // becomes 6.2 ms, which is logged.
            if (floodElapsedMs >= 5f)
            {
                int cellCount = _cellsInMovementRange?.Count ?? 0;
                int dangerCount = _zocDangerCells?.Count ?? 0;
                Debug.Log($"[NetworkMoveAbility] OnAbilitySelected unit=#{NetworkUnit.netId} "
                    + $"cells={cellCount} zocDanger={dangerCount} escape={_isEscapeAction} "
                    + $"elapsed={floodElapsedMs:F1}ms");
            }
        }

        /// <inheritdoc />
        public override void Display(IGridController gridController)
        {
            if (!CanUseAbility || _cellsInMovementRange == null) return;
            if (!IsPrimarySelected) return;

            var tcm = GetTacticsCellManager();

            // Show movement range (in escape mode, the single-step targets are shown as locked).
            if (_isEscapeAction)
            {
                // Escape mode returns before reachable and danger marking. CleanUp mirrors this by
                // unmarking locked cells only when _isEscapeAction is set.
                tcm?.MarkAsLocked(_cellsInMovementRange);
                return;
            }

            CellManager.MarkAsReachable(_cellsInMovementRange);
            if (tcm != null && _zocDangerCells.Count > 0)
            {
                tcm.MarkAsEscapeDanger(_zocDangerCells);
            }
        }
        
        /// <inheritdoc />
        public override void CleanUp(IGridController gridController)
        {
            // A null range means nothing is marked (already cleaned up or never selected), so no
            // highlights are touched.
            if (_cellsInMovementRange == null) return;

            // Clean up reach overlay
            CellManager?.UnMark(_cellsInMovementRange);
            
            // Clean up escape danger marking
            var tcm = GetTacticsCellManager();
            if (_zocDangerCells != null && _zocDangerCells.Count > 0)
            {
                tcm?.UnMarkEscapeDanger(_zocDangerCells);
            }
            
            // Clean up ZoC-escape locked-cell marking
            if (_isEscapeAction && _cellsInMovementRange != null && _cellsInMovementRange.Count > 0)
            {
                tcm?.UnMarkLocked(_cellsInMovementRange);
            }
            
            ClearZocLockPreview(tcm);

            // Clean up path preview
            if (_currentPath != null && _currentPath.Any())
            {
                tcm?.ClearPath(_currentPath);
            }
            
            // A null range also makes Display, hover and click ignore input until the ability is
            // selected again.
            _cellsInMovementRange = null;
            _currentPath = Enumerable.Empty<ICell>();
            _isConfirmed = false;
            _confirmedTarget = null;
            _isEscapeAction = false;
            _escapeAdjacentCells = null;
            _zocDangerCells = null;
        }
        
        /// <inheritdoc />
        public override void OnAbilityDeselected(IGridController gridController)
        {
            base.OnAbilityDeselected(gridController);
            ClearZocLockPreview();
            // The range is reset to an empty set rather than null, so Display and clicks find
            // nothing to act on.
            _cellsInMovementRange = new HashSet<ICell>();
            _currentPath = Enumerable.Empty<ICell>();
        }
        
        /// <inheritdoc />
        public override void ClearPathPreview()
        {
            var tcm = GetTacticsCellManager();
            if (tcm != null && _currentPath != null && _currentPath.Any())
            {
                tcm.ClearPath(_currentPath);
            }
            _currentPath = Enumerable.Empty<ICell>();
            ClearZocLockPreview(tcm);
        }
        
        /// <inheritdoc />
        public override void OnCellClicked(ICell cell, IGridController gridController)
        {
            if (IsExecuting) return;
            // Only the primary (selected) move ability executes — secondaries merely preview.
            if (!IsPrimarySelected) return;
            if (!CanUseAbility || _cellsInMovementRange == null || NetworkUnit == null) return;
            // Clicks outside the computed range are ignored. In escape mode that range holds only
            // the free neighbours.
            if (!_cellsInMovementRange.Contains(cell)) return;
            
            // Touch mode: recalculate path for exact destination
            if (_useTouchOptimizedControls && _cellsInMovementRange.Contains(cell))
            {
                var tcm = GetTacticsCellManager();
                // The path is redrawn on the click itself, so with confirmation the first tap
                // shows the route before the second tap sends.
                tcm?.ClearPath(_currentPath);
                _currentPath = _isEscapeAction
                    ? new List<ICell> { cell }
                    : NetworkUnit.Pathfinding.FindPath(cell);
                tcm?.MarkAsPath(_currentPath, NetworkUnit.CurrentCell);
            }
            
            // Confirmation flow
            if (_withConfirmation)
            {
                // With confirmation on, the first click only records the cell and a second click
                // on the same cell sends. Clicking a different cell re-arms the check. Because
                // _isConfirmed is tested first, the null target is never compared.
                if (!_isConfirmed || !_confirmedTarget.Equals(cell))
                {
                    _isConfirmed = true;
                    _confirmedTarget = cell;
                    return;
                }
            }
            
            // Create and serialize move command
            List<ICell> path;
            if (_isEscapeAction)
            {
                // An escape path is just the destination cell, with no pathfinding.
                _currentPath = new List<ICell> { cell };
            }
            else if (!_currentPath.Any() || !_currentPath.Last().Equals(cell))
            {
                _currentPath = NetworkUnit.Pathfinding.FindPath(cell);
            }
            path = _currentPath.ToList();
            
            // Include turn number so server can verify command is for correct turn
            int currentTurn = GameState?.TurnNumber ?? 0;
            // The source is the cell the unit stands on when sending. CleanUp then nulls the
            // range, so further clicks are ignored until reselection.
            SendCommand(new MoveCommand(NetworkUnit.CurrentCell, cell, path, currentTurn));

            CleanUp(gridController);
        }
        
        /// <inheritdoc />
        public override void OnCellHighlighted(ICell cell, IGridController gridController)
        {
            if (IsExecuting || !CanUseAbility || !IsPrimarySelected) return;

            // Show path preview on hover
            if (_cellsInMovementRange == null || !_cellsInMovementRange.Contains(cell)) return;

            // Clear previous preview
            var tcm = GetTacticsCellManager();
            if (_currentPath != null && _currentPath.Any())
            {
                tcm?.ClearPath(_currentPath);
            }

            // Compute new preview
            _currentPath = _isEscapeAction
                ? new List<ICell> { cell }
                : NetworkUnit.Pathfinding.FindPath(cell);
            if (_currentPath != null && _currentPath.Any())
            {
                tcm?.MarkAsPath(_currentPath, NetworkUnit.CurrentCell);
            }
            ClearZocLockPreview(tcm);

            // "Would lock" preview: if an adjacent enemy's DEX does not exceed this unit's DEF,
            // this unit would hold that enemy in its ZoC after moving here; the destination is tinted.
            var unitLookup = NetworkUnit.GridContext?.UnitLookup;
            if (unitLookup != null && tcm != null)
            {
                bool wouldLock = false;
                foreach (var neighbour in cell.GetNeighbours(CellManager))
                {
                    Vector2Int coord = new Vector2Int(neighbour.GridCoordinates.x, neighbour.GridCoordinates.y);
                    var enemyUnit = unitLookup.GetUnitAt(coord);
                    if (enemyUnit != null
                        && !enemyUnit.IsPendingDeath
                        && enemyUnit.PlayerNumber != NetworkUnit.PlayerNumber
                        && NetworkUnit.EffectiveDef >= enemyUnit.EffectiveDex)
                    {
                        wouldLock = true;
                        break;
                    }
                }
                if (wouldLock)
                {
                    // The set was just emptied by ClearZocLockPreview, so at most the hovered cell
                    // is tinted.
                    _hoveredZocLockTargets.Add(cell);
                    tcm.MarkAsWouldLockEnemy(_hoveredZocLockTargets);
                }
            }
        }
        
        /// <inheritdoc />
        public override void OnCellDehighlighted(ICell cell, IGridController gridController)
        {
            // Unlike highlighting, dehighlighting is not gated by IsExecuting, so previews can
            // still be cleared mid-execution.
            if (!IsPrimarySelected) return;
            
            // Clear path preview
            var tcm = GetTacticsCellManager();
            if (_currentPath != null && _currentPath.Any())
            {
                tcm?.ClearPath(_currentPath);
                _currentPath = Enumerable.Empty<ICell>();
            }
            ClearZocLockPreview(tcm);
        }

        /// <summary>
        /// Clears the ZoC "would lock" tint (passed tcm, or looked up), resets the tracked set.
        /// </summary>
        private void ClearZocLockPreview(TacticsCellManager tcm = null)
        {
            // Returns before any manager lookup when nothing is tinted.
            if (_hoveredZocLockTargets == null || _hoveredZocLockTargets.Count == 0) return;
            var manager = tcm ?? GetTacticsCellManager();
            manager?.UnMarkWouldLockEnemy(_hoveredZocLockTargets);
            _hoveredZocLockTargets.Clear();
        }
        
        /// <inheritdoc />
        public override bool CanPerform(IGridController gridController)
        {
            // Before any selection the range is null, so this returns false even with movement
            // points left.
            return CanUseAbility && NetworkUnit.MovementPoints > 0f &&
                   _cellsInMovementRange != null && _cellsInMovementRange.Count > 0;
        }
        
        /// <inheritdoc />
        public override async System.Threading.Tasks.Task PlayExecutionVisuals(INetworkAbilityCommand command)
        {
            if (command.CommandType != AbilityCommandType.Move) return;
            
            var moveCommand = command as MoveCommand;
            if (moveCommand == null) return;

            IsExecuting = true;
            try
            {
                var cellManager = GetCellManager();
                if (cellManager == null)
                {
                    Debug.LogError("[NetworkMoveAbility] CellManager not found");
                    return;
                }
                
                // Convert path coordinates to cells
                var pathCells = ConvertPathToCells(moveCommand.Path, cellManager);
                var sourceCell = GetCell(moveCommand.SourceCell, cellManager);
                var destCell = GetCell(moveCommand.TargetCell, cellManager);
                
                if (sourceCell == null || destCell == null)
                {
                    Debug.LogWarning("[NetworkMoveAbility] Could not find source or dest cell");
                    return;
                }
                
                // The framework unit is only marked as moving when present; the animation along
                // the path runs either way.
                if (TBSFUnit != null)
                {
                    await TBSFUnit.MarkAsMoving(sourceCell, destCell, pathCells);
                }

                await AnimateMovementAlongPath(pathCells, destCell);

                if (TBSFUnit != null)
                {
                    await TBSFUnit.UnMarkAsMoving(sourceCell, destCell, pathCells);
                    TBSFUnit.WorldPosition = destCell.WorldPosition;
                }

                // Occupancy is updated after the animation, then the cache is invalidated so the
                // next flood sees the new positions.
                UpdateCellOccupancyOnClient(sourceCell, destCell);
                NetworkUnit?.Pathfinding?.InvalidateCache();

                // Clear the highlights left over from the selection
                if (_cellsInMovementRange != null)
                {
                    // Selection highlights may still be on screen when the command plays, so they
                    // are removed here too. The state is reset to empty sets rather than null.
                    await cellManager.UnMark(_cellsInMovementRange);
                }

                var tcm = GetTacticsCellManager();
                if (_zocDangerCells != null && _zocDangerCells.Count > 0)
                {
                    tcm?.UnMarkEscapeDanger(_zocDangerCells);
                }

                if (_isEscapeAction && _cellsInMovementRange != null && _cellsInMovementRange.Count > 0)
                {
                    tcm?.UnMarkLocked(_cellsInMovementRange);
                }

                if (_currentPath != null && _currentPath.Any())
                {
                    tcm?.ClearPath(_currentPath);
                }

                _cellsInMovementRange = new HashSet<ICell>();
                _currentPath = Enumerable.Empty<ICell>();
                _zocDangerCells = new HashSet<ICell>();
                _isEscapeAction = false;
                _escapeAdjacentCells = null;
            }
            finally
            {
                // This also runs on the early returns above, so the flag never stays set.
                IsExecuting = false;
            }
        }
    }
}
