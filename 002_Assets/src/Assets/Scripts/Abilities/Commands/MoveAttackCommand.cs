/*
 * Carries a combined move-and-attack order as a Mirror network message, then checks and applies it
 * on the server. The payload holds grid coordinates, a path, the attack target's network id and
 * result fields, which Serialize and Deserialize handle in one fixed order. Validate resolves
 * cells and the target through the unit's BattleContext and checks turn, points, path, zone of
 * control, range and line of sight. It then rolls damage and caches the resolved cells, path cost,
 * ZoC state and hit outcome in private fields. Execute reads that cached state, so it must follow
 * a successful Validate on the same instance.
 */
using Mirror;
using UnityEngine;
using System.Collections.Generic;
using TurnBasedStrategyFramework.Common.Cells;
using TurnBasedStrategyFramework.Common.Utilities;
using TurnBasedStrategyFramework.Unity.Cells;
using TacticsGame.Abilities;
using TacticsGame.Combat;
using TacticsGame.Network;
using TacticsGame.Grid;

namespace TacticsGame.Abilities
{
    /// <summary>
    /// Move + Attack in a single action.
    /// Moves the unit along the path to the target cell, then attacks the target.
    /// </summary>
    public class MoveAttackCommand : INetworkAbilityCommand
    {
        // Validated state from Validate(), used by Execute()
        private float _pathCost;
        /// <summary>
        /// Resolved in Validate from SourceCell and passed to ServerSetCellPosition in Execute as
        /// the cell being left.
        /// </summary>
        private ICell _sourceCell;
        /// <summary>
        /// Resolved in Validate from MoveTargetCell; attack range and line of sight are measured
        /// from this cell, not from the source.
        /// </summary>
        private ICell _moveTargetCellRef;

        // Validated attack target state from Validate(), used by Execute()
        private NetworkUnit _attackTargetUnit;
        /// <summary>
        /// Set by the out parameter of CombatFormulas.CalculateDamage in Validate, so the roll
        /// happens once and Execute only reads it.
        /// </summary>
        private HitOutcome _hitOutcome;
        /// <summary>
        /// When true, Execute charges the unit's whole per-turn movement instead of the summed path
        /// cost.
        /// </summary>
        private bool _sourceWasInZoC;

        /// <summary>
        /// Used by NetworkAbilityCommandRegistry to map this type to its command kind.
        /// </summary>
        public AbilityCommandType CommandType => AbilityCommandType.MoveAttack;

        // --- Payload ---
        public Vector2Int SourceCell { get; private set; }
        /// <summary>
        /// Where the unit ends up; equal to SourceCell when the unit attacks without moving.
        /// </summary>
        public Vector2Int MoveTargetCell { get; private set; }
        /// <summary>
        /// Cells stepped into, in order, excluding the source cell and ending at MoveTargetCell
        /// when not empty.
        /// </summary>
        public List<Vector2Int> Path { get; private set; }
        /// <summary>
        /// Zero means no turn was stamped, and Validate then skips the turn-sequence check.
        /// </summary>
        public int TurnNumber { get; private set; }
        public uint AttackTargetNetId { get; private set; }
        /// <summary>
        /// Filled by Validate and carried back to clients through Serialize, together with
        /// TargetDied, IsFumble and IsStrongHit set in Execute.
        /// </summary>
        public float Damage { get; private set; }
        public int ActionCost { get; private set; }
        public bool TargetDied { get; private set; }
        public bool IsFumble { get; private set; }
        public bool IsStrongHit { get; private set; }

        /// <summary>
        /// Starts with an empty path and an action cost of 1, so an instance built without
        /// arguments is ready for Deserialize to fill.
        /// </summary>
        public MoveAttackCommand()
        {
            Path = new List<Vector2Int>();
            ActionCost = 1;
        }

        /// <summary>
        /// Only the grid coordinates of each cell are kept, so the command holds no cell object
        /// references across the network.
        /// </summary>
        public MoveAttackCommand(
            ICell source,
            ICell moveTarget,
            IEnumerable<ICell> path,
            uint attackTargetNetId,
            int turnNumber = 0)
        {
            // Copies the two coordinate components into a Unity Vector2Int, the type the network
            // writer handles.
            SourceCell = new Vector2Int(source.GridCoordinates.x, source.GridCoordinates.y);
            MoveTargetCell = new Vector2Int(moveTarget.GridCoordinates.x, moveTarget.GridCoordinates.y);
            Path = new List<Vector2Int>();
            foreach (var cell in path)
            {
                Path.Add(new Vector2Int(cell.GridCoordinates.x, cell.GridCoordinates.y));
            }
            AttackTargetNetId = attackTargetNetId;
            TurnNumber = turnNumber;
            // Every move+attack costs one action point; Validate rejects any value below 1.
            ActionCost = 1;
        }

        /// <summary>
        /// Unity runs this before the first scene loads, so the command type is registered before
        /// any network message can arrive.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Register()
        {
            NetworkAbilityCommandRegistry.Register<MoveAttackCommand>(AbilityCommandType.MoveAttack);
        }

        // --- Serialization ---

        public void Serialize(NetworkWriter writer)
        {
            // The field order here must match Deserialize exactly; the path is written as a count
            // followed by that many coordinates.
            writer.WriteVector2Int(SourceCell);
            writer.WriteVector2Int(MoveTargetCell);
            writer.WriteInt(TurnNumber);
            writer.WriteInt(Path.Count);
            foreach (var cell in Path)
            {
                writer.WriteVector2Int(cell);
            }
            writer.WriteUInt(AttackTargetNetId);
            writer.WriteFloat(Damage);
            writer.WriteInt(ActionCost);
            // The result flags are written even on a fresh order, where they are still false, so
            // one layout serves requests and results alike.
            writer.WriteBool(TargetDied);
            writer.WriteBool(IsFumble);
            writer.WriteBool(IsStrongHit);
        }

        public void Deserialize(NetworkReader reader)
        {
            SourceCell = reader.ReadVector2Int();
            MoveTargetCell = reader.ReadVector2Int();
            TurnNumber = reader.ReadInt();
            int pathCount = reader.ReadInt();
            // A negative count or one above MAX_PATH_LENGTH (100) leaves the path empty and reads
            // no path coordinates before the remaining fields.
            if (pathCount < 0 || pathCount > MAX_PATH_LENGTH)
            {
                Debug.LogError($"[MoveAttackCommand] Invalid path count: {pathCount}. Must be 0-{MAX_PATH_LENGTH}");
                // With an empty path, Validate accepts the command only when SourceCell equals
                // MoveTargetCell.
                Path = new List<Vector2Int>();
                AttackTargetNetId = reader.ReadUInt();
                Damage = reader.ReadFloat();
                ActionCost = reader.ReadInt();
                TargetDied = reader.ReadBool();
                IsFumble = reader.ReadBool();
                IsStrongHit = reader.ReadBool();
                return;
            }
            // Preallocates the list with the already bounded count.
            Path = new List<Vector2Int>(pathCount);
            for (int i = 0; i < pathCount; i++)
            {
                Path.Add(reader.ReadVector2Int());
            }
            AttackTargetNetId = reader.ReadUInt();
            Damage = reader.ReadFloat();
            ActionCost = reader.ReadInt();
            TargetDied = reader.ReadBool();
            IsFumble = reader.ReadBool();
            IsStrongHit = reader.ReadBool();
        }

        // --- Validation (server-side security gate) ---

        // Upper bound for computed damage.
        private const float MAX_DAMAGE = 999999f;
        // Maximum path length to prevent malicious clients from sending huge paths.
        private const int MAX_PATH_LENGTH = 100;

        /// <summary>
        /// Returns false at the first failed check, logging why; on success it leaves the cached
        /// fields and Damage set for Execute.
        /// </summary>
        public bool Validate(NetworkUnit unit, GameState gameState)
        {
            if (unit.IsPendingDeath)
            {
                Debug.LogWarning("[MoveAttackCommand] Unit is pending death, cannot act");
                return false;
            }
            if (!gameState.CanPlayerAct(unit.PlayerNumber))
            {
                Debug.LogWarning("[MoveAttackCommand] Not this player's turn");
                return false;
            }
            // Validate turn sequence to prevent stale command replay
            if (TurnNumber != 0 && TurnNumber != gameState.TurnNumber)
            {
                Debug.LogWarning($"[MoveAttackCommand] Turn sequence mismatch. Command turn: {TurnNumber}, current turn: {gameState.TurnNumber}");
                return false;
            }
            if (ActionCost < 1)
            {
                Debug.LogWarning($"[MoveAttackCommand] Invalid action cost: {ActionCost}");
                return false;
            }
            if (unit.ActionPoints < ActionCost)
            {
                Debug.LogWarning("[MoveAttackCommand] Not enough action points");
                return false;
            }

            // Both the cell manager and the unit lookup come from the unit's battle, so cells and
            // units are resolved only within that battle.
            var cellManager = unit.BattleContext?.CellManager;
            if (cellManager == null)
            {
                Debug.LogWarning("[MoveAttackCommand] CellManager not found");
                return false;
            }

            var lookup = unit.BattleContext?.UnitLookup;
            if (lookup == null)
            {
                Debug.LogError("[MoveAttackCommand] No battle-scoped UnitLookup - BattleContext missing");
                return false;
            }
            // Cells are looked up by converting each Vector2Int to the framework's Vector2IntImpl;
            // an unknown coordinate returns null and fails the check.
            _sourceCell = cellManager.GetCellAt(new Vector2IntImpl(SourceCell.x, SourceCell.y));
            _moveTargetCellRef = cellManager.GetCellAt(new Vector2IntImpl(MoveTargetCell.x, MoveTargetCell.y));
            if (_sourceCell == null || _moveTargetCellRef == null)
            {
                Debug.LogWarning("[MoveAttackCommand] Source or move target cell not found");
                return false;
            }

            // The sender cannot pick a start cell other than the unit's real position.
            if (unit.CellPosition != SourceCell)
            {
                Debug.LogWarning($"[MoveAttackCommand] Unit not at source cell. Expected {SourceCell}, actual {unit.CellPosition}");
                return false;
            }

            // Check move target is not occupied (by another unit: attacking in place stays on the source cell)
            if (lookup == null)
            {
                Debug.LogError("[MoveAttackCommand] UnitLookup not initialized - failing closed");
                return false;
            }

            // When the unit attacks in place, its own presence on the source cell must not count
            // as occupation.
            if (MoveTargetCell != SourceCell && lookup.IsCellOccupiedByLivingUnit(MoveTargetCell))
            {
                Debug.LogWarning("[MoveAttackCommand] Move target cell is occupied");
                return false;
            }

            // Validate path is empty or consistent with move target
            if (Path.Count > 0)
            {
                // A non-empty path has to finish on the declared move target, otherwise the cost
                // walk would price a different route.
                var pathEnd = Path[Path.Count - 1];
                if (pathEnd != MoveTargetCell)
                {
                    Debug.LogWarning($"[MoveAttackCommand] Path ends at {pathEnd} but move target is {MoveTargetCell}");
                    return false;
                }
            }
            else
            {
                // Empty path means source == move target
                if (SourceCell != MoveTargetCell)
                {
                    Debug.LogWarning($"[MoveAttackCommand] Empty path but source != move target");
                    return false;
                }
            }

            // Walk the path: contiguity, enemy blocking, and total cost
            _pathCost = 0f;
            // The walk starts from the source cell, so the first path entry must be adjacent to
            // where the unit stands.
            var prevCell = _sourceCell;
            foreach (var pathCoord in Path)
            {
                var pathPos = new Vector2IntImpl(pathCoord.x, pathCoord.y);
                var cell = cellManager.GetCellAt(pathPos);
                if (cell == null)
                {
                    Debug.LogWarning($"[MoveAttackCommand] Path cell not found at {pathCoord}");
                    return false;
                }

                // A repeated cell gives a distance of 0 and a skipped cell gives more than 1; both
                // are rejected.
                int distance = prevCell.GetDistance(cell);
                if (distance != 1)
                {
                    Debug.LogWarning($"[MoveAttackCommand] Path is not contiguous: {prevCell.GridCoordinates} to {pathCoord} (distance: {distance})");
                    return false;
                }

                // Intermediate cells can't hold a living enemy unit that is not pending death.
                var blocker = lookup.GetUnitAt(pathCoord);
                // Friendly units and units pending death may be passed through, and the source and
                // destination cells are exempt here because the destination is checked by the
                // occupancy test above.
                if (blocker != null &&
                    !blocker.IsPendingDeath &&
                    blocker.PlayerNumber != unit.PlayerNumber &&
                    cell != _moveTargetCellRef &&
                    cell != _sourceCell)
                {
                    Debug.LogWarning($"[MoveAttackCommand] Path cell at {pathCoord} is blocked by enemy");
                    return false;
                }

                // Sums terrain cost per entered cell; for example, steps costing 1, 2 and 1 give
                // 4, which fails later if the unit has 3 movement points.
                _pathCost += cell.MovementCost;
                prevCell = cell;
            }

            // The ZoC test is delegated to MoveCommand so both commands share one rule for
            // engagement.
            _sourceWasInZoC = MoveCommand.IsCellInZoC(_sourceCell, unit, lookup, cellManager);
            if (_sourceWasInZoC)
            {
                // Leaving an engaged cell is only allowed before any movement has been spent this
                // turn.
                if (unit.MovementPoints < unit.EffectiveMaxMovementPointsThisTurn)
                {
                    Debug.LogWarning("[MoveAttackCommand] Cannot disengage from ZoC via move+attack");
                    return false;
                }
                // An engaged unit may take at most one step; an empty path, attacking in place,
                // also passes.
                if (Path.Count > 1)
                {
                    Debug.LogWarning($"[MoveAttackCommand] ZoC escape must be single step, got {Path.Count} steps");
                    return false;
                }
            }

            if (!_sourceWasInZoC)
            {
                // Stops before the last entry, so only cells passed through are tested and the
                // destination may lie in an enemy zone; with an empty path the loop does not run.
                for (int i = 0; i < Path.Count - 1; i++)
                {
                    var intermediateCell = cellManager.GetCellAt(new Vector2IntImpl(Path[i].x, Path[i].y));
                    if (intermediateCell != null && MoveCommand.IsCellInZoC(intermediateCell, unit, lookup, cellManager))
                    {
                        Debug.LogWarning($"[MoveAttackCommand] Move+attack path violates ZoC at {Path[i]}");
                        return false;
                    }
                }
            }

            // Walk cost check: slow/terrain-penalty paths can exceed per-turn movement.
            if (_pathCost > unit.MovementPoints)
            {
                Debug.LogWarning($"[MoveAttackCommand] Not enough movement points. Need {_pathCost}, have {unit.MovementPoints}");
                return false;
            }

            // Attack-target checks.
            _attackTargetUnit = CrossMatchGuard.ResolveSameBattleUnit(AttackTargetNetId, unit, nameof(MoveAttackCommand));
            if (_attackTargetUnit == null)
            {
                return false;
            }
            if (_attackTargetUnit.PlayerNumber == unit.PlayerNumber)
            {
                Debug.LogWarning("[MoveAttackCommand] Can't attack own unit");
                return false;
            }
            if (_attackTargetUnit.IsPendingDeath)
            {
                Debug.LogWarning("[MoveAttackCommand] Target is already dying");
                return false;
            }

            var targetCell = _attackTargetUnit.CurrentCell;
            if (targetCell == null)
            {
                Debug.LogWarning("[MoveAttackCommand] Target has no cell reference");
                return false;
            }

            // For example, with an effective attack range of 1, a target two cells from the
            // destination is rejected even if it is adjacent to the source.
            int distanceToTarget = _moveTargetCellRef.GetDistance(targetCell);
            if (distanceToTarget > unit.EffectiveAttackRange)
            {
                Debug.LogWarning($"[MoveAttackCommand] Target out of range from move destination ({distanceToTarget} > {unit.EffectiveAttackRange})");
                return false;
            }

            if (!ValidateLineOfSight(unit, _moveTargetCellRef, targetCell))
            {
                Debug.LogWarning("[MoveAttackCommand] No line of sight from move destination to target");
                return false;
            }

            // Damage is rolled here at physical type with a multiplier of 1 and clamped to 0
            // through MAX_DAMAGE, so validating the same instance again rolls again.
            Damage = Mathf.Clamp(
                CombatFormulas.CalculateDamage(
                    unit,
                    _attackTargetUnit,
                    TacticsGame.Abilities.Effects.DamageType.Physical,
                    1f,
                    out _hitOutcome),
                0f,
                MAX_DAMAGE);

            return true;
        }

        // --- Execution (server-only) ---

        public void Execute(NetworkUnit unit)
        {
            // Re-verify the move target is still free, since state may have changed
            // between validation and execution.
            var lookup = unit.BattleContext?.UnitLookup;
            // Another unit may have entered the destination since Validate; the in-place case is
            // again exempt from the check.
            if (lookup == null || (MoveTargetCell != SourceCell && lookup.IsCellOccupiedByLivingUnit(MoveTargetCell)))
            {
                Debug.LogWarning("[MoveAttackCommand] Move target cell became occupied between validate and execute (or UnitLookup missing)");
                return;
            }

            // The target may have been marked pending death by another command processed after
            // this one was validated.
            if (_attackTargetUnit == null || _attackTargetUnit.IsPendingDeath)
            {
                Debug.LogWarning("[MoveAttackCommand] Attack target became invalid between validate and execute");
                return;
            }

            // Move: deduct movement cost and update position
            float costToSpend = _sourceWasInZoC ? unit.EffectiveMaxMovementPointsThisTurn : _pathCost;
            unit.ServerDeductMovementPoints(costToSpend);
            // Both cell references from Validate are passed, so the position change can update the
            // cells being left and entered.
            unit.ServerSetCellPosition(MoveTargetCell, _sourceCell, _moveTargetCellRef);

            // Attack: deduct action, roll outcome was decided in Validate.
            unit.ServerDeductActionPoints(ActionCost);
            // A fumble still consumes the action point and the movement, but no damage is applied.
            IsFumble = _hitOutcome == HitOutcome.Fumble;
            IsStrongHit = _hitOutcome == HitOutcome.StrongHit;
            if (!IsFumble)
            {
                _attackTargetUnit.ServerApplyDamage(Damage);
            }

            // Check if target died
            TargetDied = false;
            // Health is read after damage, so any target at or below zero is reported as killed
            // and marked pending death with the attacker passed in.
            if (_attackTargetUnit.Health <= 0)
            {
                TargetDied = true;
                _attackTargetUnit.ServerMarkPendingDeath(unit);
            }

            Debug.Log($"[MoveAttackCommand] Executed: Move {SourceCell} -> {MoveTargetCell}, " +
                      $"Attack for {Damage} ({_hitOutcome})" +
                      (TargetDied ? " (KILLED)" : ""));
        }

        // Line-of-sight check from the move destination, using the attack ability's settings when present.
        private bool ValidateLineOfSight(NetworkUnit unit, ICell fromCell, ICell targetCell)
        {
            // Without a NetworkAttackAbility component or its AbilityData, the default attack
            // line-of-sight settings are used.
            var attackAbility = unit.GetComponent<NetworkAttackAbility>();
            if (attackAbility?.AbilityData == null)
            {
                return LineOfSightService.HasLineOfSight(
                    fromCell,
                    targetCell,
                    LineOfSightSettings.DefaultAttack,
                    unit.CellManager,
                    unit.PlayerNumber,
                    unit.BattleContext?.UnitLookup);
            }

            // An ability configured not to need line of sight always passes, whatever lies between
            // the cells.
            if (!attackAbility.AbilityData.lineOfSight.requiresLineOfSight)
            {
                return true;
            }

            return LineOfSightService.HasLineOfSight(
                fromCell,
                targetCell,
                attackAbility.AbilityData.lineOfSight,
                unit.CellManager,
                unit.PlayerNumber,
                unit.BattleContext?.UnitLookup);
        }
    }
}
