/*
 * Base component for unit abilities on a networked grid. It gathers the unit's components in Awake
 * and receives its cell manager, game state and ability data through InitializeNetworkAbility and
 * Configure. Subclasses draw targeting UI through Display, CleanUp and the selection, cell and
 * unit callbacks, then pass a built command to SendCommand. SendCommand refuses while the player
 * may not act or while any ability on the unit is executing. Subclasses implement
 * PlayExecutionVisuals, and the protected helpers map grid positions to cells, keep client cell
 * occupancy in step, free cells of dead units and animate movement cell by cell.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using TacticsGame.Abilities.Data;
using TacticsGame.Animation;
using TacticsGame.Grid;
using TacticsGame.Network;
using TurnBasedStrategyFramework.Common.Cells;
using TurnBasedStrategyFramework.Common.Controllers;
using TurnBasedStrategyFramework.Common.Units;
using TurnBasedStrategyFramework.Common.Utilities;
using TurnBasedStrategyFramework.Unity.Cells;
using TurnBasedStrategyFramework.Unity.Units;
using TacticsGame.Units.Data;
using UnityEngine;

namespace TacticsGame.Abilities
{
    public abstract class NetworkAbility : MonoBehaviour
    {
        #region Events

        /// <summary>
        /// Static, so one subscription hears commands from every unit. It is raised with the
        /// sending unit just before NetworkUnit.SendAbilityCommand, and only after all of
        /// SendCommand's checks pass.
        /// </summary>
        public static event Action<NetworkUnit> CommandSent;

        #endregion

        #region Properties

        /// <summary>
        /// NetworkUnit and TBSFUnit are looked up on this same GameObject in Awake, so both stay
        /// null when those components are absent.
        /// </summary>
        protected NetworkUnit NetworkUnit { get; private set; }
        /// <summary>
        /// Set by InitializeNetworkAbility, or filled later by GetCellManager from the unit's grid
        /// context.
        /// </summary>
        protected UnityCellManager CellManager { get; private set; }
        protected TacticsCellManager TacticsCellManager { get; private set; }
        protected GameState GameState { get; private set; }
        protected Unit TBSFUnit { get; private set; }

        public AbilityData AbilityData { get; private set; }

        /// <summary>
        /// Turned on by OnAbilitySelected and off by OnAbilityDeselected.
        /// </summary>
        protected bool IsActive { get; private set; }
        /// <summary>
        /// Set by subclasses; while it is true on this or any other ability of the unit,
        /// SendCommand drops new commands.
        /// </summary>
        public bool IsExecuting { get; protected set; }
        public bool IsPrimarySelected { get; set; }

        /// <summary>
        /// True only for the owning client of the unit, and only while its player may act; a null
        /// unit or game state makes it false.
        /// </summary>
        protected bool CanUseAbility =>
            NetworkUnit != null &&
            GameState != null &&
            NetworkUnit.IsOwningPlayer &&
            GameState.CanPlayerAct(NetworkUnit.PlayerNumber);

        #endregion

        #region Unity Lifecycle

        /// <summary>
        /// Subclasses that override this should call the base, or NetworkUnit and TBSFUnit stay
        /// null.
        /// </summary>
        protected virtual void Awake()
        {
            NetworkUnit = GetComponent<NetworkUnit>();
            TBSFUnit = GetComponent<Unit>();
        }

        #endregion

        #region Configuration

        public virtual void InitializeNetworkAbility(UnityCellManager cellManager, GameState gameState)
        {
            CellManager = cellManager;
            GameState = gameState;

            // TacticsCellManager is read from the same GameObject as the cell manager; a null
            // manager leaves any earlier value in place.
            if (cellManager != null)
            {
                TacticsCellManager = cellManager.GetComponent<TacticsCellManager>();
            }
        }

        public virtual void Configure(AbilityData data)
        {
            AbilityData = data;
        }

        #endregion

        #region Targeting Lifecycle (Client-side UI)

        public abstract void Display(IGridController gridController);
        public abstract void CleanUp(IGridController gridController);

        public virtual void OnAbilitySelected(IGridController gridController)
        {
            IsActive = true;
        }

        public virtual void OnAbilityDeselected(IGridController gridController)
        {
            IsActive = false;
        }

        public virtual void OnCellClicked(ICell cell, IGridController gridController)
        {
        }

        public virtual void OnCellHighlighted(ICell cell, IGridController gridController)
        {
        }

        public virtual void OnCellDehighlighted(ICell cell, IGridController gridController)
        {
        }

        public virtual void OnUnitClicked(IUnit unit, IGridController gridController)
        {
        }

        #endregion

        #region Execution

        public virtual bool CanPerform(IGridController gridController)
        {
            return CanUseAbility;
        }

        public abstract Task PlayExecutionVisuals(INetworkAbilityCommand command);

        #endregion

        #region Network Command Sending

        /// <summary>
        /// Checks run in order: a missing unit, then ownership and turn, then this ability's
        /// IsExecuting, then every ability the unit returns. The first failure logs and drops the
        /// command, and the caller gets no signal.
        /// </summary>
        protected void SendCommand(INetworkAbilityCommand command)
        {
            if (NetworkUnit == null)
            {
                Debug.LogError("[NetworkAbility] Cannot send command - NetworkUnit is null");
                return;
            }

            if (!CanUseAbility)
            {
                Debug.LogWarning("[NetworkAbility] Cannot send command - not this player's turn or not owned");
                return;
            }

            if (IsExecuting)
            {
                Debug.LogWarning("[NetworkAbility] Cannot send command - ability is already executing");
                return;
            }

            var allAbilities = NetworkUnit.GetNetworkAbilities();
            foreach (var ability in allAbilities)
            {
                if (ability.IsExecuting)
                {
                    Debug.LogWarning("[NetworkAbility] Cannot send command - another ability is executing");
                    return;
                }
            }

            CommandSent?.Invoke(NetworkUnit);
            NetworkUnit.SendAbilityCommand(command);
        }

        #endregion

        #region Path Cache Invalidation

        public virtual void ClearPathPreview()
        {
        }

        /// <summary>
        /// Drops the cached paths and, when a cell manager is set and the unit has a current cell,
        /// rebuilds them from that cell, so later path queries start from the unit's present
        /// position.
        /// </summary>
        protected void RefreshPathCache()
        {
            NetworkUnit?.Pathfinding?.InvalidateCache();

            if (CellManager != null)
            {
                var currentCell = NetworkUnit?.CurrentCell;
                if (currentCell != null)
                {
                    NetworkUnit.Pathfinding?.CachePaths(NetworkUnit.CurrentCell, false, NetworkUnit, false);
                }
            }
        }

        #endregion

        #region Cell Manager Access

        /// <summary>
        /// Prefers the value from InitializeNetworkAbility, else falls back to the unit's grid
        /// context and stores it, so the fallback lookup runs once; it logs an error on every call
        /// while both are missing.
        /// </summary>
        protected UnityCellManager GetCellManager()
        {
            if (CellManager != null)
                return CellManager;

            CellManager = NetworkUnit?.GridContext?.CellManager;

            if (CellManager == null)
                Debug.LogError("[NetworkAbility] No CellManager for " + gameObject.name);

            return CellManager;
        }

        /// <summary>
        /// Same lazy fallback as GetCellManager, using the grid context's TacticsCellManager.
        /// </summary>
        protected TacticsCellManager GetTacticsCellManager()
        {
            if (TacticsCellManager != null)
                return TacticsCellManager;

            TacticsCellManager = NetworkUnit?.GridContext?.TacticsCellManager;

            if (TacticsCellManager == null)
                Debug.LogError("[NetworkAbility] No TacticsCellManager for " + gameObject.name);

            return TacticsCellManager;
        }

        #endregion

        #region Cell Conversion Helpers

        /// <summary>
        /// Positions with no cell are skipped, so the path (0,0),(0,1),(9,9) on a grid without
        /// (9,9) yields two cells; the result can be shorter than the input.
        /// </summary>
        protected System.Collections.Generic.List<ICell> ConvertPathToCells(
            System.Collections.Generic.List<Vector2Int> path,
            UnityCellManager cellManager)
        {
            var cells = new System.Collections.Generic.List<ICell>();
            foreach (var pos in path)
            {
                var cell = cellManager.GetCellAt(new Vector2IntImpl(pos.x, pos.y));
                if (cell != null)
                    cells.Add(cell);
            }
            return cells;
        }

        protected ICell GetCell(Vector2Int pos, UnityCellManager cellManager)
        {
            return cellManager.GetCellAt(new Vector2IntImpl(pos.x, pos.y));
        }

        #endregion

        #region Core Execution Helpers

        /// <summary>
        /// Mirrors an occupancy change on clients only; the server returns at once. The unit leaves
        /// the source cell, which is marked free once empty, and joins the destination without
        /// being added twice.
        /// </summary>
        protected void UpdateCellOccupancyOnClient(ICell sourceCell, ICell destCell)
        {
            if (NetworkUnit.isServer) return;

            var clientUnit = TBSFUnit as IUnit;

            if (sourceCell != null && clientUnit != null)
            {
                sourceCell.CurrentUnits.Remove(clientUnit);
                if (sourceCell.CurrentUnits.Count == 0)
                    sourceCell.IsTaken = false;
            }

            if (destCell != null)
            {
                if (TBSFUnit != null)
                    TBSFUnit.CurrentCell = destCell;

                if (clientUnit != null && !destCell.CurrentUnits.Contains(clientUnit))
                {
                    destCell.CurrentUnits.Add(clientUnit);
                    destCell.IsTaken = true;
                }
            }
        }

        /// <summary>
        /// Clears a cell after a death. It removes the given unit, then sweeps out any other unit
        /// whose NetworkUnit is pending death or has health at or below zero, and units without a
        /// NetworkUnit stay. It frees the cell once empty and invalidates this unit's path cache.
        /// </summary>
        public void FreeCellAt(Vector2Int cellPos, Unit deadUnit)
        {
            var cellManager = GetCellManager();
            if (cellManager == null)
            {
                Debug.LogError("[NetworkAbility] CellManager not found for freeing cell");
                return;
            }

            var cell = cellManager.GetCellAt(new Vector2IntImpl(cellPos.x, cellPos.y));
            if (cell == null)
            {
                Debug.LogError($"[NetworkAbility] Could not find cell at {cellPos}");
                return;
            }

            if (deadUnit != null)
                cell.CurrentUnits.Remove(deadUnit);

            // Collected with ToList before removal, so CurrentUnits is not changed while the query
            // is still enumerating it.
            var unitsToRemove = cell.CurrentUnits
                .Where(u =>
                {
                    var networkUnit = (u as Unit)?.GetComponent<NetworkUnit>();
                    return networkUnit != null && (networkUnit.IsPendingDeath || networkUnit.Health <= 0);
                })
                .ToList();

            foreach (var unit in unitsToRemove)
                cell.CurrentUnits.Remove(unit);

            if (cell.CurrentUnits.Count == 0)
                cell.IsTaken = false;

            NetworkUnit?.Pathfinding?.InvalidateCache();
        }

        #endregion

        #region Animation Helpers

        /// <summary>
        /// Moves the transform through each cell in order, raising the unit's left-cell and
        /// entered-cell events around each step, then snaps to the destination and returns the
        /// animator to Idle. If the GameObject is destroyed mid-walk, the transform null checks or
        /// the caught MissingReferenceException end the task quietly.
        /// </summary>
        protected async Task AnimateMovementAlongPath(System.Collections.Generic.IEnumerable<ICell> path, ICell destination)
        {
            if (NetworkUnit == null) return;

            var transform = this.transform;
            var animator = transform.GetComponentInChildren<UnitAnimator>();
            
            animator?.SetState(UnitAnimationState.Walk);

            try
            {
                var currentCell = NetworkUnit.CurrentCell;

                foreach (var pathCell in path)
                {
                    // Unity's overloaded null comparison makes a destroyed transform equal null,
                    // which ends the walk.
                    if (transform == null) return;

                    if (TBSFUnit != null)
                    {
                        TBSFUnit.InvokeUnitLeftCell(new UnitChangedGridPositionEventArgs(
                            TBSFUnit, currentCell, pathCell));
                    }

                    var targetPosition = new Vector3(
                        pathCell.WorldPosition.x,
                        pathCell.WorldPosition.y,
                        pathCell.WorldPosition.z
                    );

                    // Point the unit at its next destination before it moves.
                    animator?.FaceTowards(targetPosition);

                    // Speed is in world units per second: at 5 with a 0.02 s frame, each frame
                    // moves 0.1, so a one-unit step takes about ten frames. A missing unit or a
                    // non-positive speed falls back to 5.
                    var speed = TBSFUnit?.MovementAnimationSpeed ?? 5f;
                    if (speed <= 0) speed = 5f;

                    // Stops within 0.01 units; the assignment after the loop closes the leftover
                    // gap.
                    while (transform != null && Vector3.Distance(transform.position, targetPosition) > 0.01f)
                    {
                        transform.position = Vector3.MoveTowards(
                            transform.position,
                            targetPosition,
                            Time.deltaTime * speed
                        );
                        // Yields one frame per move step, so the walk spreads over frames instead
                        // of finishing at once.
                        await Awaitable.NextFrameAsync();
                    }

                    if (transform == null) return;

                    transform.position = targetPosition;

                    if (TBSFUnit != null)
                    {
                        TBSFUnit.InvokeUnitEnteredCell(new UnitChangedGridPositionEventArgs(
                            TBSFUnit, currentCell, pathCell));
                    }

                    // The next step's events report this cell as the one being left.
                    currentCell = pathCell;
                }

                // Places the unit exactly on the destination, even when the path was empty and no
                // step ran.
                if (transform != null && destination != null)
                {
                    var finalPosition = new Vector3(
                        destination.WorldPosition.x,
                        destination.WorldPosition.y,
                        destination.WorldPosition.z);
                    transform.position = finalPosition;
                }

                animator?.SetState(UnitAnimationState.Idle);
            }
            catch (MissingReferenceException) { }
        }

        #endregion
    }
}
