/*
 * Lists what a unit can do this turn: cells it can move to, enemies it can hit from where it
 * stands, and enemies it can hit after moving. GetActions first builds a set of reachable cells,
 * then scans every enemy. An enemy already in range and in sight becomes a direct target.
 * Otherwise FindBestApproachCell searches that same reachable set for the cheapest cell to attack
 * from, using the unit's pathfinder for paths and costs.
 */
using System.Collections.Generic;
using TacticsGame.Abilities;
using TacticsGame.Abilities.Effects;
using TacticsGame.Combat;
using TacticsGame.Grid;
using TacticsGame.Network;
using TurnBasedStrategyFramework.Common.Cells;
using UnityEngine;

namespace TacticsGame.Utilities
{
    public static class UnitActionQuery
    {
        /// <summary>
        /// The returned lists are always allocated, even when the unit, lookup or current cell is
        /// missing.
        /// </summary>
        public struct ActionOptions
        {
            public List<ReachableCell> ReachableCells;
            public List<AttackTarget> DirectAttackTargets;
            public List<MoveAttackTarget> MoveAttackTargets;
        }

        public struct ReachableCell
        {
            public Vector2Int Position;
            public ICell Cell;
        }

        public struct AttackTarget
        {
            public NetworkUnit Target;
            public float EstimatedDamage;
        }

        public struct MoveAttackTarget
        {
            public NetworkUnit Target;
            public Vector2Int ApproachCell;
            public ICell ApproachCellRef;
            public List<ICell> Path;
            public float PathCost;
            public float EstimatedDamage;
        }

        /// <summary>
        /// Internal result of the approach search: the chosen cell, the path to it and its cost.
        /// </summary>
        private struct ApproachResult
        {
            public ICell cell;
            public List<ICell> path;
            public float cost;
        }

        public static ActionOptions GetActions(NetworkUnit unit, UnitLookup lookup)
        {
            var result = new ActionOptions
            {
                ReachableCells = new List<ReachableCell>(),
                DirectAttackTargets = new List<AttackTarget>(),
                MoveAttackTargets = new List<MoveAttackTarget>()
            };

            if (unit == null || lookup == null) return result;

            ICell currentCell = unit.CurrentCell;
            if (currentCell == null) return result;

            // Stays null when the unit cannot move, which later turns off move-then-attack targets
            // entirely.
            HashSet<ICell> reachableCells = null;

            if (unit.Pathfinding != null && unit.MovementPoints > 0)
            {
                bool inZoC = MoveCommand.IsCellInZoC(currentCell, unit, lookup, unit.CellManager);
                float maxMp = unit.EffectiveMaxMovementPointsThisTurn;

                // Starting inside ZoC with full movement points allows only one step to a free
                // neighbour whose cost fits the turn maximum; e.g. a maximum of 4 with 4 points
                // admits a cost-3 neighbour. In ZoC with fewer points than the maximum, neither
                // branch runs and the unit cannot move.
                if (inZoC && unit.MovementPoints >= maxMp)
                {
                    unit.Pathfinding.CachePaths(currentCell, false, unit); // FindPath reads this cache
                    reachableCells = new HashSet<ICell>();
                    foreach (var n in currentCell.GetNeighbours(unit.CellManager))
                    {
                        var nPos = new Vector2Int(n.GridCoordinates.x, n.GridCoordinates.y);
                        if (lookup.IsCellOccupiedByLivingUnit(nPos)) continue;
                        if (n.MovementCost <= maxMp)
                            reachableCells.Add(n);
                    }
                }
                else if (!inZoC)
                {
                    reachableCells = unit.Pathfinding.GetReachableCells(currentCell, unit.MovementPoints, unit, false);
                }

                if (reachableCells != null)
                {
                    foreach (var cell in reachableCells)
                    {
                        var pos = new Vector2Int(cell.GridCoordinates.x, cell.GridCoordinates.y);
                        // Cells holding a living unit are left out of the destination list.
                        if (lookup.IsCellOccupiedByLivingUnit(pos)) continue;
                        result.ReachableCells.Add(new ReachableCell { Position = pos, Cell = cell });
                    }
                }

                // Whenever the movement step runs, the current cell is listed as a destination for
                // staying put.
                result.ReachableCells.Add(new ReachableCell { Position = unit.CellPosition, Cell = currentCell });
            }

            if (unit.ActionPoints > 0)
            {
                var alive = lookup.GetAllUnits();

                foreach (var enemy in alive)
                {
                    // Skips missing units, units with the same player number, units already
                    // pending death and units at zero or lower health.
                    if (enemy == null
                        || enemy.PlayerNumber == unit.PlayerNumber
                        || enemy.IsPendingDeath
                        || enemy.Health <= 0f) continue;

                    ICell enemyCell = enemy.CurrentCell;
                    if (enemyCell == null) continue;

                    int distToEnemy = currentCell.GetDistance(enemyCell);
                    if (distToEnemy <= unit.EffectiveAttackRange)
                    {
                        // Only ranged attacks (range above 1) need line of sight; melee in range
                        // always counts.
                        bool isRanged = unit.EffectiveAttackRange > 1;
                        bool hasLoS = !isRanged || LineOfSightService.HasLineOfSight(
                            currentCell, enemyCell, LineOfSightSettings.DefaultAttack,
                            unit.CellManager, unit.PlayerNumber, lookup);
                        if (hasLoS)
                        {
                            result.DirectAttackTargets.Add(new AttackTarget
                            {
                                Target = enemy,
                                EstimatedDamage = CombatFormulas.CalculateDamageExpected(unit, enemy, DamageType.Physical)
                            });
                            // A direct target is not also offered as a move-attack target; an
                            // enemy in range but out of sight falls through to the approach
                            // search.
                            continue;
                        }
                    }

                    if (reachableCells == null) continue;

                    var bestApproach = FindBestApproachCell(unit, reachableCells, enemyCell, currentCell, lookup);
                    if (bestApproach.HasValue)
                    {
                        // The damage estimate depends only on attacker and enemy, so it matches
                        // the direct-attack estimate and ignores the approach cell.
                        result.MoveAttackTargets.Add(new MoveAttackTarget
                        {
                            Target = enemy,
                            ApproachCell = new Vector2Int(
                                bestApproach.Value.cell.GridCoordinates.x,
                                bestApproach.Value.cell.GridCoordinates.y),
                            ApproachCellRef = bestApproach.Value.cell,
                            Path = bestApproach.Value.path,
                            PathCost = bestApproach.Value.cost,
                            EstimatedDamage = CombatFormulas.CalculateDamageExpected(unit, enemy, DamageType.Physical)
                        });
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the reachable cell within attack range, and in sight for ranged units, with the
        /// lowest path cost from the current cell, or null if none qualifies. Ties keep the first
        /// cell found because the comparison is strict.
        /// </summary>
        private static ApproachResult? FindBestApproachCell(
            NetworkUnit unit,
            HashSet<ICell> reachableCells,
            ICell enemyCell,
            ICell myCell,
            UnitLookup lookup)
        {
            ICell bestCell = null;
            float bestCost = float.MaxValue;
            List<ICell> bestPath = null;

            foreach (var candidate in reachableCells)
            {
                int dist = candidate.GetDistance(enemyCell);
                if (dist > unit.EffectiveAttackRange) continue;

                bool isRanged = unit.EffectiveAttackRange > 1;
                if (isRanged && !LineOfSightService.HasLineOfSight(
                        candidate, enemyCell, LineOfSightSettings.DefaultAttack,
                        unit.CellManager, unit.PlayerNumber, lookup))
                    continue;

                var pathToCandidate = unit.Pathfinding.FindPath(candidate);
                // Candidates the pathfinder cannot route to, or that give an empty path, are
                // dropped.
                if (pathToCandidate == null) continue;

                // Copied into a list so the same path is both costed here and returned to the
                // caller.
                var pathList = new List<ICell>(pathToCandidate);
                if (pathList.Count == 0) continue;

                float moveCost = unit.Pathfinding.CalculatePathCost(myCell, pathList);
                if (moveCost < bestCost)
                {
                    bestCost = moveCost;
                    bestCell = candidate;
                    bestPath = pathList;
                }
            }

            if (bestCell == null) return null;

            return new ApproachResult
            {
                cell = bestCell,
                path = bestPath,
                cost = bestCost
            };
        }
    }
}
