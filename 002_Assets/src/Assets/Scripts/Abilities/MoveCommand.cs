using System;
using System.Collections.Generic;
using UnityEngine;
using Mirror;
using TacticsGame.Grid;
using TacticsGame.Network;
using TurnBasedStrategyFramework.Common.Cells;
using TurnBasedStrategyFramework.Common.Utilities;

namespace TacticsGame.Abilities
{
    /// <summary>
    /// Command for movement ability.
    /// Client sends this to server with destination and path.
    /// </summary>
    public class MoveCommand : INetworkAbilityCommand
    {
        /// <summary>
        /// The type of this command.
        /// </summary>
        public AbilityCommandType CommandType => AbilityCommandType.Move;
        
        /// <summary>
        /// Source cell coordinates.
        /// </summary>
        public Vector2Int SourceCell { get; private set; }
        
        /// <summary>
        /// Target (destination) cell coordinates.
        /// </summary>
        public Vector2Int TargetCell { get; private set; }
        
        /// <summary>
        /// Path of cell coordinates from source to target.
        /// </summary>
        public List<Vector2Int> Path { get; private set; }
        
        /// <summary>
        /// The battle turn number when this command was created.
        /// Used to verify the command is still valid when it arrives on server.
        /// </summary>
        public int TurnNumber { get; private set; }

        // Cached values from validation (computed once, used in execute)
        private float _pathCost;
        /// <summary>
        /// The four fields below are filled only by Validate and read by Execute, so Execute relies
        /// on Validate having returned true on this same instance. A failed Validate can leave them
        /// partly overwritten.
        /// </summary>
        private ICell _sourceCell;
        private ICell _targetCellRef;
        private List<ICell> _pathCells;
        private bool _sourceWasInZoC;
        
        /// <summary>
        /// Maximum allowed path length to prevent DoS attacks.
        /// </summary>
        private const int MAX_PATH_LENGTH = 100;
        
        /// <summary>
        /// Coordinates stay at zero and Path stays empty until Deserialize fills them.
        /// </summary>
        public MoveCommand()
        {
            Path = new List<Vector2Int>();
        }
        
        public MoveCommand(Vector2Int source, Vector2Int target, IEnumerable<Vector2Int> path, int turnNumber = 0)
        {
            SourceCell = source;
            TargetCell = target;
            // The sequence is copied into a new list, so later changes to the caller's collection
            // do not reach the command.
            Path = new List<Vector2Int>(path);
            TurnNumber = turnNumber;
        }
        
        public MoveCommand(ICell source, ICell target, IEnumerable<ICell> path, int turnNumber = 0)
        {
            // The path passed here should start after the source cell and end at the target, or
            // Validate will reject it.
            SourceCell = new Vector2Int(source.GridCoordinates.x, source.GridCoordinates.y);
            TargetCell = new Vector2Int(target.GridCoordinates.x, target.GridCoordinates.y);
            Path = new List<Vector2Int>();
            foreach (var cell in path)
            {
                Path.Add(new Vector2Int(cell.GridCoordinates.x, cell.GridCoordinates.y));
            }
            TurnNumber = turnNumber;
        }
        
        /// <summary>
        /// Auto-register this command type on game load.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Register()
        {
            NetworkAbilityCommandRegistry.Register<MoveCommand>(AbilityCommandType.Move);
        }
        
        public void Serialize(NetworkWriter writer)
        {
            writer.WriteVector2Int(SourceCell);
            writer.WriteVector2Int(TargetCell);
            writer.WriteInt(TurnNumber);
            // The count goes before the cells so Deserialize knows how many to read and can reject
            // counts outside 0 to MAX_PATH_LENGTH.
            writer.WriteInt(Path.Count);
            foreach (var cell in Path)
            {
                writer.WriteVector2Int(cell);
            }
        }
        
        public void Deserialize(NetworkReader reader)
        {
            // The read order must match the write order in Serialize: source, target, turn, count,
            // then cells.
            SourceCell = reader.ReadVector2Int();
            TargetCell = reader.ReadVector2Int();
            TurnNumber = reader.ReadInt();
            int pathCount = reader.ReadInt();
            
            // Validate path count to prevent buffer overflow
            if (pathCount < 0 || pathCount > MAX_PATH_LENGTH)
            {
                Debug.LogError($"[MoveCommand] Invalid path count: {pathCount}. Must be 0-{MAX_PATH_LENGTH}");
                // The rest of the stream is left unread. With an empty path, Validate accepts the
                // command only when source and target are the same cell.
                Path = new List<Vector2Int>();
                return;
            }
            
            Path = new List<Vector2Int>(pathCount);
            for (int i = 0; i < pathCount; i++)
            {
                Path.Add(reader.ReadVector2Int());
            }
        }
        
        /// <summary>
        /// The cheap checks that need no cell lookup run before any cell is fetched. The path
        /// checks then run in order: ending at the target, contiguity, enemy blocking, cost, then
        /// ZoC.
        /// </summary>
        public bool Validate(NetworkUnit unit, GameState gameState)
        {
            // CHEAP CHECKS FIRST - no cell lookups, no list allocations
            if (unit.IsPendingDeath)
            {
                Debug.LogWarning("[MoveCommand] Unit is pending death, cannot act");
                return false;
            }

            if (!gameState.CanPlayerAct(unit.PlayerNumber))
            {
                Debug.LogWarning("[MoveCommand] Not this player's turn");
                return false;
            }

            // Turn number check - ensures command is for current turn (prevents stale/replayed commands)
            if (TurnNumber != 0 && TurnNumber != gameState.TurnNumber)
            {
                // A TurnNumber of 0, the constructors' default, skips this turn check entirely.
                Debug.LogWarning($"[MoveCommand] Turn sequence mismatch. Command turn: {TurnNumber}, current turn: {gameState.TurnNumber}");
                return false;
            }

            var cellManager = unit.BattleContext?.CellManager;
            if (cellManager == null)
            {
                Debug.LogWarning("[MoveCommand] CellManager not found");
                return false;
            }

            // UnitLookup comes from the battle-scoped context, like the CellManager.
            var unitLookup = unit.BattleContext?.UnitLookup;
            if (unitLookup == null)
            {
                Debug.LogError("[MoveCommand] No battle-scoped UnitLookup - BattleContext missing");
                return false;
            }

            // Convert to ICell for cache optimization
            _sourceCell = cellManager.GetCellAt(new Vector2IntImpl(SourceCell.x, SourceCell.y));
            _targetCellRef = cellManager.GetCellAt(new Vector2IntImpl(TargetCell.x, TargetCell.y));

            if (_sourceCell == null || _targetCellRef == null)
            {
                Debug.LogWarning("[MoveCommand] Source or target cell not found");
                return false;
            }

            // Verify unit is at source
            if (unit.CellPosition != SourceCell)
            {
                Debug.LogWarning($"[MoveCommand] Unit not at source cell. Expected {SourceCell}, actual {unit.CellPosition}");
                return false;
            }

            if (unitLookup == null)
            {
                Debug.LogError("[MoveCommand] UnitLookup not initialized - failing closed");
                return false;
            }

            // Only a living unit blocks the destination.
            if (unitLookup.IsCellOccupiedByLivingUnit(TargetCell))
            {
                Debug.LogWarning($"[MoveCommand] Target cell is occupied");
                return false;
            }

            // Verify target is in path (if path is valid, target must be in it)
            if (Path.Count > 0)
            {
                Vector2Int lastCell = Path[Path.Count - 1];
                if (lastCell != TargetCell)
                {
                    Debug.LogWarning($"[MoveCommand] Path ends at {lastCell} but target is {TargetCell}");
                    return false;
                }
            }
            else if (SourceCell != TargetCell)
            {
                Debug.LogWarning("[MoveCommand] Empty path but source != target");
                return false;
            }

            // Check all cells in path are passable and empty - CACHE cells, compute cost once
            _pathCells = new List<ICell>();
            _pathCost = 0f;
            // The walk starts from the source, so Path must not contain the source. Its first
            // entry must be at distance 1 from the source, and each later entry at distance 1 from
            // the one before.
            ICell currentCell = _sourceCell;

            foreach (var coord in Path)
            {
                var cell = cellManager.GetCellAt(new Vector2IntImpl(coord.x, coord.y));
                if (cell == null)
                {
                    Debug.LogWarning($"[MoveCommand] Path cell not found at {coord}");
                    return false;
                }

                // Verify path connects through neighbors - reject broken/non-contiguous paths
                int distance = currentCell.GetDistance(cell);
                if (distance != 1)
                {
                    Debug.LogWarning($"[MoveCommand] Path is not contiguous: {currentCell.GridCoordinates} to {coord} (distance: {distance})");
                    return false;
                }

                // A path may not pass through a living enemy; the source and target cells are exempt.
                var unitAtCell = unitLookup.GetUnitAt(coord);
                // Friendly units and pending-death enemies do not block a path cell.
                if (unitAtCell != null
                    && !unitAtCell.IsPendingDeath
                    && unitAtCell.PlayerNumber != unit.PlayerNumber
                    && !ReferenceEquals(cell, _targetCellRef)
                    && !ReferenceEquals(cell, _sourceCell))
                {
                    Debug.LogWarning($"[MoveCommand] Path cell at {coord} is blocked by enemy");
                    return false;
                }

                // Each entered cell adds its own MovementCost, including the target's; the source
                // cell adds nothing. For example, a path over cells costing 1 and 2 gives a total
                // of 3.
                _pathCost += cell.MovementCost;
                _pathCells.Add(cell);
                currentCell = cell;
            }

            // Use precomputed cost
            if (_pathCost > unit.MovementPoints)
            {
                Debug.LogWarning($"[MoveCommand] Not enough movement points. Need {_pathCost}, have {unit.MovementPoints}");
                return false;
            }

            // Zone of Control: an adjacent living enemy whose DEF is at least the mover's DEX
            // exerts ZoC. A unit starting in ZoC may only escape with its full movement
            // points, by a single step. Otherwise no path cell before the destination may
            // lie in ZoC.
            _sourceWasInZoC = IsCellInZoC(_sourceCell, unit, unitLookup, cellManager);
            // An escape needs movement points equal to this turn's maximum and exactly one step.
            // For example, a maximum of 4 with 3 left is rejected, and so is a two-cell path.
            if (_sourceWasInZoC)
            {
                // Escape: requires unused movement AND a single-step hop.
                if (unit.MovementPoints < unit.EffectiveMaxMovementPointsThisTurn)
                {
                    Debug.LogWarning($"[MoveCommand] Cannot disengage from ZoC mid-turn (MP spent: {unit.EffectiveMaxMovementPointsThisTurn - unit.MovementPoints})");
                    return false;
                }

                if (Path.Count != 1)
                {
                    Debug.LogWarning($"[MoveCommand] ZoC escape must be single step to adjacent cell, got {Path.Count} steps");
                    return false;
                }
            }

            if (!_sourceWasInZoC)
            {
                // No ZoC at the start: every path cell EXCEPT the destination must be
                // free of enemy-ZoC. The destination is allowed — the move ends there
                // with the unit standing in the ZoC (the normal, accepted case).
                for (int i = 0; i < _pathCells.Count - 1; i++)
                {
                    var pathCell = _pathCells[i];
                    if (IsCellInZoC(pathCell, unit, unitLookup, cellManager))
                    {
                        Debug.LogWarning($"[MoveCommand] Path violates ZoC: movement must stop at {pathCell.GridCoordinates}");
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// True when a living enemy unit next to this cell has a DEF at least the moving
        /// unit's DEX, i.e. exerts zone of control over the cell. Pending-death enemies
        /// exert no threat.
        /// </summary>
        public static bool IsCellInZoC(ICell cell, NetworkUnit movingUnit, UnitLookup unitLookup, ICellManager cellManager)
        {
            // Returns on the first qualifying neighbour. A DEF equal to the mover's DEX counts,
            // and neighbours of the mover's own player never do.
            foreach (var neighbour in cell.GetNeighbours(cellManager))
            {
                Vector2Int coord = new Vector2Int(neighbour.GridCoordinates.x, neighbour.GridCoordinates.y);
                var enemyUnit = unitLookup.GetUnitAt(coord);
                if (enemyUnit != null
                    && !enemyUnit.IsPendingDeath
                    && enemyUnit.PlayerNumber != movingUnit.PlayerNumber
                    && enemyUnit.EffectiveDef >= movingUnit.EffectiveDex)
                {
                    return true;
                }
            }
            return false;
        }
        
        public void Execute(NetworkUnit unit)
        {
            var unitLookup = unit.BattleContext?.UnitLookup;
            // Occupancy is checked again because units may have moved since Validate ran. On this
            // early return no movement points are deducted and the unit does not move.
            if (unitLookup == null || unitLookup.IsCellOccupiedByLivingUnit(TargetCell))
            {
                Debug.LogWarning("[MoveCommand] Target cell became occupied between validate and execute (or UnitLookup missing)");
                return;
            }

            // ZoC escape consumes the unit's entire MP pool; a normal move consumes the path cost.
            // The escape is gated to MP == max upstream — a moved unit can never escape mid-turn.
            float mpCost = _sourceWasInZoC ? unit.EffectiveMaxMovementPointsThisTurn : _pathCost;
            unit.ServerDeductMovementPoints(mpCost);
            unit.ServerSetCellPosition(TargetCell, _sourceCell, _targetCellRef);

            Debug.Log($"[MoveCommand] Executed: {SourceCell} -> {TargetCell}, cost {_pathCost}");
        }
    }
}
