using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Mirror;
using UnityEngine;
using TurnBasedStrategyFramework.Common.Cells;
using TurnBasedStrategyFramework.Common.Controllers;
using TurnBasedStrategyFramework.Common.Units;
using TurnBasedStrategyFramework.Unity.Cells;
using TurnBasedStrategyFramework.Unity.Controllers;
using TurnBasedStrategyFramework.Unity.Units;
using TacticsGame.Animation;
using TacticsGame.Audio;
using TacticsGame.Grid;
using TacticsGame.Network;
using TacticsGame.UI;
using TacticsGame.VFX;

namespace TacticsGame.Abilities
{
    /// <summary>
    /// Attack ability that supports both direct attacks and move-then-attack combos.
    /// Configurable via AbilityData ScriptableObject (range, damage, AP cost come from ScriptableObject).
    /// ActionPointsCost of all attack variants is configured in AbilityData, not per-class.
    ///
    /// Uses NetworkUnit for all state/stats. Unit data access goes through
    /// NetworkUnit.Unit (TBSFUnit) since UnitAnimator and UnitUIController
    /// are child components of the TBSFUnit, not the NetworkUnit.
    /// </summary>
    public class NetworkAttackAbility : NetworkAbility
    {
        // ACTION COST: Overridden by AbilityData.actionPointCost when assigned; this field is fallback
        [Header("Attack Ability Settings")]
        [SerializeField] private int _actionCost = 1;

        // Cache for movement + attack combo
        private HashSet<IUnit> _directAttackableUnits;
        /// <summary>
        /// Maps each enemy reachable only by moving first to the cell it can be attacked from and
        /// the path to that cell. Direct targets never appear here.
        /// </summary>
        private Dictionary<IUnit, (ICell attackFromCell, List<ICell> pathToCell)> _moveAttackTargets;
        /// <summary>
        /// Union of direct and move-attack targets. Display, click and CanPerform all read this
        /// set.
        /// </summary>
        private HashSet<IUnit> _allAttackableUnits;

        // Path preview state
        private IEnumerable<ICell> _currentPathPreview;

        // Attack range visualization — cells within weapon range used for tints
        private HashSet<ICell> _attackRangeCells;

        // Blocked range cells (walls, obstacles, impassable) shown in dark red
        private HashSet<ICell> _blockedRangeCells;

        // Read action cost from AbilityData if assigned, otherwise use the inspector field
        private float ActionCost => AbilityData != null ? AbilityData.actionPointCost : _actionCost;

        // Read attack range from AbilityData if assigned, otherwise use NetworkUnit.EffectiveAttackRange
        // NetworkUnit.EffectiveAttackRange already includes WeaponData + Trait + Status bonuses
        private int AttackRange => AbilityData != null && AbilityData.range > 0
            ? AbilityData.range
            : NetworkUnit?.EffectiveAttackRange ?? 1;

        /// <summary>
        /// Rebuilds every cache from scratch. Collections are reset before the early returns, so an
        /// unusable ability leaves them empty rather than holding stale targets.
        /// </summary>
        public override void OnAbilitySelected(IGridController gridController)
        {
            base.OnAbilitySelected(gridController);

            _directAttackableUnits = new HashSet<IUnit>();
            _moveAttackTargets = new Dictionary<IUnit, (ICell, List<ICell>)>();
            _allAttackableUnits = new HashSet<IUnit>();
            _currentPathPreview = Enumerable.Empty<ICell>();
            _attackRangeCells = new HashSet<ICell>();
            _blockedRangeCells = new HashSet<ICell>();

            // With too few action points, no targets are collected, so CanPerform returns false
            // and nothing is highlighted.
            if (!CanUseAbility || NetworkUnit.ActionPoints < ActionCost) return;

            // Refreshed before reachable cells and paths are queried below, so they use current
            // occupancy.
            RefreshPathCache();

            var currentCell = NetworkUnit.CurrentCell;
            if (currentCell == null) return;

            // Get reachable cells if unit has movement points
            HashSet<ICell> reachableCells = null;
            // With no movement points, reachableCells stays null and only direct targets are
            // collected.
            if (NetworkUnit.MovementPoints > 0)
            {
                reachableCells = NetworkUnit.Pathfinding.GetReachableCells(currentCell, NetworkUnit.MovementPoints, NetworkUnit);
            }

            var unitLookup = NetworkUnit.GridContext?.UnitLookup;
            if (unitLookup == null) return;

            foreach (var enemyUnit in unitLookup.GetAllUnits())
            {
                if (enemyUnit == null || enemyUnit.PlayerNumber == NetworkUnit.PlayerNumber) continue;
                // Dying units are excluded so they cannot be picked, matching AttackCommand's
                // rejection of pending-death targets.
                if (enemyUnit.Health <= 0 || enemyUnit.IsPendingDeath) continue;

                var enemyCell = enemyUnit.CurrentCell;
                if (enemyCell == null) continue;

                // A direct attack takes priority. An enemy in range but without LoS falls through
                // to the approach search.
                if (currentCell.GetDistance(enemyCell) <= AttackRange && HasLoSToTarget(currentCell, enemyCell))
                {
                    var tbsfUnit = enemyUnit.Unit;
                    if (tbsfUnit != null)
                    {
                        _directAttackableUnits.Add(tbsfUnit);
                        _allAttackableUnits.Add(tbsfUnit);
                    }
                }
                else if (reachableCells != null)
                {
                    // An enemy is a move-attack target only if some reachable cell is both within
                    // range and in LoS of it.
                    var (attackFromCell, pathToCell) = FindBestApproachCell(reachableCells, enemyCell, currentCell);
                    if (attackFromCell != null && pathToCell != null)
                    {
                        var tbsfUnit = enemyUnit.Unit;
                        if (tbsfUnit != null)
                        {
                            // The indexer is used, so a repeated TBSF unit overwrites its earlier
                            // entry instead of throwing.
                            _moveAttackTargets[tbsfUnit] = (attackFromCell, pathToCell);
                            _allAttackableUnits.Add(tbsfUnit);
                        }
                    }
                }
            }

            // Calculate attack range cells for visualization (weapon range around player)
            CalculateAttackRangeCells(currentCell);
        }

        /// <summary>
        /// Find all cells within attack range of the player's current position.
        /// Impassable cells (walls, obstacles) and cells without LoS are collected as blocked;
        /// passable cells with LoS are collected as attack range. Outside range stays default.
        /// </summary>
        private void CalculateAttackRangeCells(ICell fromCell)
        {
            // CellManager from the base class is used here, while HasLoSToTarget uses
            // NetworkUnit.CellManager.
            if (CellManager == null || fromCell == null) return;

            var allCells = CellManager.GetCells();
            if (allCells == null) return;

            foreach (var cell in allCells)
            {
                int distance = fromCell.GetDistance(cell);
                // Distance 0 is the unit's own cell, which is never tinted.
                if (distance <= 0 || distance > AttackRange) continue;

                // Classify passability ONLY.
                // MovementCost >= 1000 → obstacles, hazards, impassable terrain
                // MovementCost < 1000 → passable tiles
                if (cell.MovementCost >= LineOfSightService.WALL_MOVEMENT_COST_THRESHOLD)
                {
                    // Wall-cost cells are always shown as blocked, whatever their LoS.
                    _blockedRangeCells.Add(cell);
                }
                else if (HasLoSToTarget(fromCell, cell))
                {
                    _attackRangeCells.Add(cell);
                }
                else
                {
                    _blockedRangeCells.Add(cell);
                }
            }
        }

        /// <summary>
        /// Find the best cell within movement range that has LoS to the enemy.
        /// Does NOT check occupancy independently — reachableCells already filters for unoccupied cells.
        /// </summary>
        private (ICell attackFromCell, List<ICell> pathToCell) FindBestApproachCell(
            HashSet<ICell> reachableCells, ICell enemyCell, ICell myCell)
        {
            ICell bestCell = null;
            // Lowest path cost wins. On a tie, the strict comparison below keeps the first cell
            // found in HashSet enumeration order.
            float bestPathCost = float.MaxValue;
            List<ICell> bestPath = null;

            foreach (var cell in reachableCells)
            {
                // Skip cells outside weapon range or without LoS — these could never attack from here
                if (cell.GetDistance(enemyCell) > AttackRange) continue;
                // Both filters run before FindPath, the costlier step.
                if (!HasLoSToTarget(cell, enemyCell)) continue;

                // No occupancy check here — reachableCells was already computed with
                // includeOccupiedCells: false, so every cell in it is unoccupied.

                var path = NetworkUnit.Pathfinding.FindPath(cell)?.ToList();
                // Unreachable or empty paths are skipped, so a cell with no path is never chosen.
                if (path == null || path.Count == 0) continue;

                // Use CalculatePathCost (matches actual pathfinding cost) instead of raw MovementCost
                var pathCost = NetworkUnit.Pathfinding.CalculatePathCost(myCell, path);
                if (pathCost < bestPathCost)
                {
                    bestPathCost = pathCost;
                    bestCell = cell;
                    bestPath = path;
                }
            }

            return (bestCell, bestPath);
        }

        /// <summary>
        /// When LoS is not required, or no cell manager exists, every cell counts as visible. Range
        /// filtering is the only restriction left in that case.
        /// </summary>
        private bool HasLoSToTarget(ICell fromCell, ICell targetCell)
        {
            if (AbilityData == null || !AbilityData.lineOfSight.requiresLineOfSight)
            {
                return true;
            }

            var cellManager = NetworkUnit?.CellManager;
            if (cellManager == null)
            {
                return true;
            }

            return LineOfSightService.HasLineOfSight(
                fromCell,
                targetCell,
                AbilityData.lineOfSight,
                cellManager,
                NetworkUnit.PlayerNumber,
                NetworkUnit.GridContext?.UnitLookup);
        }

        /// <summary>
        /// Called continuously while ability is selected.
        /// Marks cells at weapon-range distance from the player with AttackRange tints:
        /// cells with LoS shown in orange, cells outside LoS shown in grey.
        /// </summary>
        public override void Display(IGridController gridController)
        {
            // The cache is null only before the first selection, because deselection installs
            // empty sets.
            if (!CanUseAbility || _allAttackableUnits == null) return;

            // Mark attack range cells with weapon-range sprites (orange = LoS, grey = no LoS)
            if (IsPrimarySelected)
            {
                var cellManager = GetTacticsCellManager();
                if (cellManager != null)
                {
                    // Orange tints for cells with line of sight, grey tints for blocked cells
                    if (_attackRangeCells != null && _attackRangeCells.Count > 0)
                    {
                        cellManager.MarkAsAttackRange(_attackRangeCells, 0.8f);
                    }

                    if (_blockedRangeCells != null && _blockedRangeCells.Count > 0)
                    {
                        cellManager.MarkAsBlockedRange(_blockedRangeCells);
                    }
                }
            }

            // Targets are also shown while the move ability is the primary selection, so an enemy
            // can be attacked straight from move mode.
            bool isPrimarySelected = IsPrimarySelected;
            if (!isPrimarySelected)
            {
                var moveAbility = GetComponent<NetworkMoveAbility>();
                isPrimarySelected = moveAbility != null && moveAbility.IsPrimarySelected;
            }
            if (!isPrimarySelected) return;

            foreach (var target in _directAttackableUnits)
            {
                if (target is Unit unit)
                    unit.MarkAsTargetable();
            }

            foreach (var kvp in _moveAttackTargets)
            {
                if (kvp.Key is Unit unit)
                    unit.MarkAsMoveAttackTargetable();
            }
        }

        public override void CleanUp(IGridController gridController)
        {
            if (_allAttackableUnits != null)
            {
                foreach (var target in _allAttackableUnits)
                {
                    // The second check uses Unity's null comparison, which skips units whose
                    // GameObject has already been destroyed.
                    if (target is Unit unit && unit != null)
                    {
                        unit.UnMark();
                        SpriteRendererHighlighter.RestoreAll(unit.gameObject);
                        SpriteSwapHighlighter.RestoreAll(unit.gameObject);
                    }
                }
            }

            // Clear weapon-range cell markers
            if (_attackRangeCells != null && _attackRangeCells.Count > 0)
            {
                GetTacticsCellManager()?.UnMarkAttackRange(_attackRangeCells);
                // Cleared after unmarking, so a repeated CleanUp does nothing.
                _attackRangeCells.Clear();
            }

            // Clear blocked-range cell markers (walls, obstacles)
            if (_blockedRangeCells != null && _blockedRangeCells.Count > 0)
            {
                GetTacticsCellManager()?.UnMarkBlockedRange(_blockedRangeCells);
                _blockedRangeCells.Clear();
            }

            if (_currentPathPreview != null && _currentPathPreview.Any())
            {
                GetTacticsCellManager()?.ClearPath(_currentPathPreview);
                _currentPathPreview = Enumerable.Empty<ICell>();
            }
        }

        public override void OnAbilityDeselected(IGridController gridController)
        {
            base.OnAbilityDeselected(gridController);

            // Empty, non-null collections let Display and the click handlers run without targets
            // after deselection.
            _directAttackableUnits = new HashSet<IUnit>();
            _moveAttackTargets = new Dictionary<IUnit, (ICell, List<ICell>)>();
            _allAttackableUnits = new HashSet<IUnit>();
            _currentPathPreview = Enumerable.Empty<ICell>();
            _attackRangeCells = new HashSet<ICell>();
            _blockedRangeCells = new HashSet<ICell>();
        }

        public override void OnCellHighlighted(ICell cell, IGridController gridController)
        {
            if (IsExecuting || !CanUseAbility) return;

            if (!IsPrimarySelected)
            {
                var moveAbility = GetComponent<NetworkMoveAbility>();
                if (moveAbility == null || !moveAbility.IsPrimarySelected)
                    return;
            }

            if (_moveAttackTargets == null || CellManager == null) return;

            var cellVector = new Vector2Int(cell.GridCoordinates.x, cell.GridCoordinates.y);
            var unitLookup = NetworkUnit?.GridContext?.UnitLookup;
            if (unitLookup == null) return;

            NetworkUnit networkUnit = unitLookup.GetUnitAt(cellVector);
            if (networkUnit == null) return;

            Unit tbsfUnit = networkUnit.Unit;
            if (tbsfUnit == null) return;

            // Only move-attack targets get a path preview. Hovering a direct target leaves the
            // current preview in place.
            if (!_moveAttackTargets.TryGetValue(tbsfUnit, out var moveAttackTarget))
                return;

            var tacticsCellManager = GetTacticsCellManager();
            // The old preview must be cleared before the reference is replaced, or its cells can
            // no longer be unmarked.
            if (_currentPathPreview != null && _currentPathPreview.Any() && tacticsCellManager != null)
            {
                tacticsCellManager.ClearPath(_currentPathPreview);
            }

            _currentPathPreview = moveAttackTarget.pathToCell;

            if (_currentPathPreview != null && _currentPathPreview.Any() && tacticsCellManager != null)
            {
                tacticsCellManager.MarkAsPath(_currentPathPreview, NetworkUnit.CurrentCell);
            }
        }

        public override void OnCellDehighlighted(ICell cell, IGridController gridController)
        {
            if (IsExecuting || !CanUseAbility) return;

            if (_currentPathPreview != null && _currentPathPreview.Any())
            {
                var tacticsCellManager = GetTacticsCellManager();
                tacticsCellManager?.ClearPath(_currentPathPreview);
                _currentPathPreview = Enumerable.Empty<ICell>();
            }
        }

        public override void OnUnitClicked(IUnit unit, IGridController gridController)
        {
            if (IsExecuting) return;
            if (!CanUseAbility) return;

            var moveAbility = GetComponent<NetworkMoveAbility>();
            if (!IsPrimarySelected)
            {
                if (moveAbility == null || !moveAbility.IsPrimarySelected)
                    return;
            }

            // Only units collected at selection time can be attacked. A unit that moved since then
            // is not recalculated here.
            if (_allAttackableUnits == null || !_allAttackableUnits.Contains(unit))
                return;

            var networkTarget = (unit as Unit)?.GetComponent<NetworkUnit>();
            if (networkTarget == null) return;

            // Highlights are cleared before sending, so they do not remain during execution
            // playback.
            if (moveAbility != null) moveAbility.CleanUp(gridController);
            CleanUp(gridController);

            // With no GameState, the turn is 0, and AttackCommand then skips its stale-turn check.
            int turn = GameState?.TurnNumber ?? 0;

            // Direct attack is checked first. The two sets are disjoint, so at most one command is
            // sent per click.
            if (_directAttackableUnits.Contains(unit))
            {
                SendCommand(new AttackCommand(networkTarget.netId, turn));
            }
            else if (_moveAttackTargets.TryGetValue(unit, out var moveAttackTarget))
            {
                SendCommand(new MoveAttackCommand(
                    NetworkUnit.CurrentCell, moveAttackTarget.attackFromCell,
                    moveAttackTarget.pathToCell, networkTarget.netId, turn));
            }
        }

        public override bool CanPerform(IGridController gridController)
        {
            if (!CanUseAbility) return false;

            // CanUseAbility already checks IsMyTurn + BaseCanPerform.
            // Only check ActionPoints here — CanUseAbility covers turn/death/stun.
            if (NetworkUnit.ActionPoints < ActionCost) return false;

            return _allAttackableUnits != null && _allAttackableUnits.Count > 0;
        }

        public override void ClearPathPreview()
        {
            if (_currentPathPreview != null && _currentPathPreview.Any())
            {
                GetTacticsCellManager()?.ClearPath(_currentPathPreview);
            }
            _currentPathPreview = Enumerable.Empty<ICell>();
        }

        // ======================================================================
        // VISUAL EXECUTION (remote clients)
        // ======================================================================

        public override async Task PlayExecutionVisuals(INetworkAbilityCommand command)
        {
            // Blocks the highlight and click handlers during playback. The finally block resets it
            // even when visuals throw.
            IsExecuting = true;

            try
            {
                // Other command types are ignored and only toggle IsExecuting.
                if (command.CommandType == AbilityCommandType.Attack)
                {
                    await PlayAttackVisuals(command as AttackCommand);
                }
                else if (command.CommandType == AbilityCommandType.MoveAttack)
                {
                    await PlayMoveAttackVisuals(command as MoveAttackCommand);
                }
            }
            finally
            {
                IsExecuting = false;
            }
        }

        /// <summary>
        /// Plays attack animation and triggers damage feedback.
        /// </summary>
        private async Task PlayAttackVisuals(AttackCommand cmd)
        {
            if (cmd == null) return;

            if (!NetworkClient.spawned.TryGetValue(cmd.TargetNetId, out var identity) || identity == null)
            {
                // When the target is not known locally, the attacker still plays its attack with
                // no target, and no popup or log entry is made.
                if (TBSFUnit != null) await TBSFUnit.MarkAsAttacking(null);
                return;
            }

            var targetNetUnit = identity.GetComponent<NetworkUnit>();
            if (targetNetUnit?.Unit == null)
            {
                if (TBSFUnit != null) await TBSFUnit.MarkAsAttacking(null);
                return;
            }

            // Unlike CompositeVisualPlayer, this mapping has no Magical style.
            var popupType = GetPopupType(cmd.IsFumble, cmd.IsStrongHit);
            await PlayAttackOnTarget(targetNetUnit.Unit, targetNetUnit, cmd.Damage,
                cmd.TargetDied, popupType);
        }

        /// <summary>
        /// Plays move-then-attack animation with visible movement along path.
        /// Moves attacker through each cell in the path, then performs attack.
        /// Updates local cell occupancy after movement animation completes.
        /// Invalidates Pathfinding cache after movement so the next path preview
        /// reflects the new occupancy state.
        /// </summary>
        private async Task PlayMoveAttackVisuals(MoveAttackCommand cmd)
        {
            if (cmd == null) return;

            var cellManager = GetCellManager();
            if (cellManager == null) return;

            // === Phase 1: Move along path ===
            var pathCells = ConvertPathToCells(cmd.Path, cellManager);
            var sourceCell = GetCell(cmd.SourceCell, cellManager);
            var moveDestCell = GetCell(cmd.MoveTargetCell, cellManager);

            // Movement is skipped if the path or its end cells cannot be resolved locally. The
            // attack phase below still runs.
            if (sourceCell != null && moveDestCell != null && pathCells.Count > 0)
            {
                if (TBSFUnit != null)
                    await TBSFUnit.MarkAsMoving(sourceCell, moveDestCell, pathCells);

                await AnimateMovementAlongPath(pathCells, moveDestCell);

                if (TBSFUnit != null)
                    await TBSFUnit.UnMarkAsMoving(sourceCell, moveDestCell, pathCells);

                // Occupancy is updated before the cache is invalidated, so the next path query
                // sees the unit at its new cell.
                UpdateCellOccupancyOnClient(sourceCell, moveDestCell);

                // CRITICAL: Invalidate pathfinding cache so next path preview
                // correctly reflects the new occupancy state after movement.
                NetworkUnit?.Pathfinding?.InvalidateCache();
            }

            // === Phase 2: Attack ===
            if (!NetworkClient.spawned.TryGetValue(cmd.AttackTargetNetId, out var identity) || identity == null)
            {
                if (TBSFUnit != null) await TBSFUnit.MarkAsAttacking(null);
                return;
            }

            var targetNetUnit = identity.GetComponent<NetworkUnit>();
            if (targetNetUnit?.Unit == null)
            {
                if (TBSFUnit != null) await TBSFUnit.MarkAsAttacking(null);
                return;
            }

            var popupType = GetPopupType(cmd.IsFumble, cmd.IsStrongHit);
            await PlayAttackOnTarget(targetNetUnit.Unit, targetNetUnit, cmd.Damage,
                cmd.TargetDied, popupType);
        }

        /// <summary>
        /// Determines which damage popup style to use based on critical hit type.
        /// Extracted to avoid duplicating the same 3-branch ternary in every call site.
        /// </summary>
        private static DamagePopupType GetPopupType(bool isFumble, bool isStrongHit)
        {
            if (isFumble) return DamagePopupType.Fumble;
            if (isStrongHit) return DamagePopupType.StrongHit;
            return DamagePopupType.Physical;
        }

        /// <summary>
        /// Common attack animation flow shared by both direct attacks and move-attacks.
        ///
        /// Sets battle animations BEFORE awaiting, so the attacker always shows an attack
        /// animation regardless of targeted mode or path animation state. Animations are
        /// tied to the TBSFUnit (3D model), not the NetworkUnit — so we bypass
        /// UnitAnimationBinder's local-only gate and drive UnitAnimator directly.
        /// </summary>
        private async Task PlayAttackOnTarget(
            Unit targetUnit, NetworkUnit targetNetUnit,
            float damage, bool targetDied, DamagePopupType popupType)
        {
            // Drive animations directly on the TBSFUnit's UnitAnimator.
            // UnitAnimationBinder requires netUnit.IsSelected/IsLocalPlayer, which
            // is false for AI units and enemy units viewed by the local client.
            var attackerAnimator = this.transform.GetComponentInChildren<UnitAnimator>();
            // Both callers pass a non-null target unit.
            var defenderAnimator = targetUnit.transform.GetComponentInChildren<UnitAnimator>();

            // Compute positions and facing BEFORE animations so we can restore the
            // body sprite's flipX after the animation finishes (UnitAnimator sets
            // flipX based on isFacingLeft, which causes the visual bug where the
            // attacker's body doesn't return to default after attacking).
            Vector3 targetPosition = new Vector3(targetUnit.WorldPosition.x, targetUnit.WorldPosition.y, targetUnit.WorldPosition.z);
            Vector3 attackerPosition = this.NetworkUnit.WorldPosition;
            attackerAnimator?.FaceTowards(targetPosition);
            defenderAnimator?.FaceTowards(attackerPosition);

            // Set battle animation states BEFORE awaiting the attack/defend tasks,
            // so they are in place while those tasks run.
            attackerAnimator?.SetState(UnitAnimationState.Attack);
            defenderAnimator?.SetState(UnitAnimationState.Hit);

            // Units destroyed mid-animation throw here. Everything after the throwing step,
            // including the attacker's return to Idle, is then skipped.
            try
            {
                if (TBSFUnit != null)
                {
                    // Attack and defend run concurrently, and both must finish before damage
                    // feedback appears.
                    await Task.WhenAll(
                        TBSFUnit.MarkAsAttacking(targetUnit),
                        targetUnit.MarkAsDefending(TBSFUnit));
                }
                else
                {
                    // Without an attacker TBSF unit, a fixed 500 ms wait stands in for the attack
                    // and defend steps.
                    await Task.Delay(500);
                }

                if (TBSFUnit != null)
                    TBSFUnit.InvokeAttacked(new UnitAttackedEventArgs(targetUnit, TBSFUnit, damage));

                TacticsAudio.Instance?.PlaySound(SoundEffectType.AttackHit);
                DamagePopup.Spawn(targetPosition, damage, popupType);

                CombatLog.Instance?.LogAttack(this.gameObject.name ?? "Unit", targetUnit?.name ?? "Enemy", damage, targetDied);

                // The death sequence plays only when the server reported a kill and the target is
                // already pending death on this client. Otherwise the defender just returns to
                // Idle.
                if (targetDied && targetNetUnit.IsPendingDeath)
                {
                    await PlayDeathSequence(targetUnit, targetNetUnit);
                }
                else
                {
                    // Restore idle animation immediately — this sets flipX based on
                    // isFacingLeft, so the defender's sprite does not stay in the
                    // flipped hit state.
                    defenderAnimator?.SetState(UnitAnimationState.Idle);
                }

                // Attacker always returns to idle after attacking
                attackerAnimator?.SetState(UnitAnimationState.Idle);
            }
            catch (MissingReferenceException) { }
            catch (NullReferenceException) { }
        }

        /// <summary>
        /// Plays death animation, then destroys the visual unit.
        /// Follows TBSF 2D demo pattern: animation → destroy → free cell → confirm death.
        /// The animation provides the "stage 2" delay — no extra artificial delay needed.
        /// Cell is freed immediately after animation completes (same as TBSF demo),
        /// NOT after MarkAsDestroyed. MarkAsDestroyed's dissolve coroutine runs
        /// independently and does not need a delayed cell free.
        /// </summary>
        private async Task PlayDeathSequence(Unit targetUnit, NetworkUnit targetNetUnit)
        {
            // Capture target's cell position BEFORE destroying it
            Vector2Int targetCell = targetNetUnit.CellPosition;

            // 1. Play death animation
            var targetAnimator = targetUnit?.transform.GetComponentInChildren<UnitAnimator>();
            // Without an animator there is nothing to wait for, and the cell is freed right after
            // the death sound.
            if (targetAnimator != null)
            {
                await targetAnimator.PlayAnimationAsync(UnitAnimationState.Death);
            }

            // 2. Death SFX
            TacticsAudio.Instance?.PlaySound(SoundEffectType.UnitDeath);

            // 3. Free cell IMMEDIATELY (after death animation, before MarkAsDestroyed)
            // This matches TBSF 2D demo pattern: death anim → destroy → free cell → confirm
            FreeCellAt(targetCell, targetUnit);

            // 4. Record kill stat on attacker immediately
            NetworkUnit.TriggerAbilityExecuted();

            // 5. MarkAsDestroyed (dissolve coroutine destroys GameObject)
            // Fire-and-forget: do not block command completion on the coroutine
            TacticsGame.Network.TaskExtensions.Forget(MarkDestroyedAsync(targetUnit), "NetworkAttackAbility.MarkDestroyed", nameof(PlayDeathSequence));


            // 6. Tell the server to clean up the network object
            if (NetworkUnit.isOwned && targetNetUnit != null)
            {
                // Any failure is swallowed so the visual sequence can still finish. The server is
                // then not told this death animation ended.
                try { targetNetUnit.CmdConfirmDeathAnimation(); } catch (Exception) { }
            }
        }

        /// <summary>
        /// Marks a target unit as destroyed (dissolve animation).
        /// Fire-and-forget: the dissolve coroutine runs in the background.
        /// Null-safe and exception-resilient (MarkAsDestroyed may throw if GameObject
        /// is already destroyed by the time the task runs).
        /// </summary>
        private async Task MarkDestroyedAsync(Unit targetUnit)
        {
            try
            {
                await targetUnit.MarkAsDestroyed();
            }
            catch (MissingReferenceException) { }
            catch (NullReferenceException) { }
        }

    }
}
