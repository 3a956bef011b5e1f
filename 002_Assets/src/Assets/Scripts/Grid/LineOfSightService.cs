/*
 * Decides whether one grid cell can see another by walking the straight line between their centres
 * and testing each cell it passes through. HasLineOfSight handles the early exits and the walk,
 * and calls IsCellBlocking for each intermediate cell. The settings choose which obstacles count:
 * heavy terrain, allied units or enemy units. Units are only checked when a UnitLookup is
 * supplied.
 */
using System;
using TacticsGame.Abilities;
using TacticsGame.Network;
using TurnBasedStrategyFramework.Common.Cells;
using TurnBasedStrategyFramework.Common.Utilities;
using UnityEngine;

namespace TacticsGame.Grid
{
    public static class LineOfSightService
    {
        /// <summary>
        /// Cells whose MovementCost is at or above this value count as walls, but only when
        /// blockedByWalls is set.
        /// </summary>
        public const float WALL_MOVEMENT_COST_THRESHOLD = 1000f;

        public static bool HasLineOfSight(
            ICell origin,
            ICell target,
            LineOfSightSettings settings,
            ICellManager cellManager,
            int originPlayerNumber,
            UnitLookup unitLookup = null
        )
        {
            if (!settings.requiresLineOfSight)
            {
                return true;
            }

            if (origin == null || target == null || origin.Equals(target))
            {
                return true;
            }

            // Targets at distance 1 or less always count as visible, so neighbours skip the line
            // walk.
            if (origin.GetDistance(target) <= 1)
            {
                return true;
            }

            int x0 = origin.GridCoordinates.x;
            int y0 = origin.GridCoordinates.y;
            int x1 = target.GridCoordinates.x;
            int y1 = target.GridCoordinates.y;

            int dx = Math.Abs(x1 - x0);
            int dy = Math.Abs(y1 - y0);
            int sx = x1 > x0 ? 1 : x1 < x0 ? -1 : 0;
            int sy = y1 > y0 ? 1 : y1 < y0 ? -1 : 0;

            int cx = x0;
            int cy = y0;
            int stepsX = 0;
            int stepsY = 0;

            while (true)
            {
                // This compares where the line from the origin's centre next crosses a vertical
                // edge versus a horizontal one, scaled to integers and widened to long so it can't
                // overflow. A tie means the line passes exactly through a corner, so both axes
                // step and neither side cell is tested. For (0,0) to (2,1) it tests (1,0), then
                // (1,1), then reaches the target.
                long left = (long)(1 + 2 * stepsX) * dy;
                long right = (long)(1 + 2 * stepsY) * dx;
                if (left < right)
                {
                    cx += sx;
                    stepsX++;
                }
                else if (right < left)
                {
                    cy += sy;
                    stepsY++;
                }
                else
                {
                    cx += sx;
                    cy += sy;
                    stepsX++;
                    stepsY++;
                }

                // The loop breaks before testing the target, so a wall or unit on the target cell
                // never blocks.
                if (cx == x1 && cy == y1)
                {
                    break;
                }

                ICell stepCell = cellManager.GetCellAt(new Vector2IntImpl(cx, cy));

                // A position with no cell blocks only when walls block; otherwise the walk
                // continues past it.
                if (stepCell == null)
                {
                    if (settings.blockedByWalls)
                    {
                        return false;
                    }
                    continue;
                }

                if (IsCellBlocking(stepCell, settings, originPlayerNumber, unitLookup))
                {
                    return false;
                }
            }

            return true;
        }

        private static bool IsCellBlocking(
            ICell cell,
            LineOfSightSettings settings,
            int originPlayerNumber,
            UnitLookup unitLookup = null
        )
        {
            if (cell == null)
            {
                return settings.blockedByWalls;
            }

            if (settings.blockedByWalls && cell.MovementCost >= WALL_MOVEMENT_COST_THRESHOLD)
            {
                return true;
            }

            if (settings.blockedByAllies || settings.blockedByEnemies)
            {
                var unit = unitLookup?.GetUnitAt(new Vector2Int(cell.GridCoordinates.x, cell.GridCoordinates.y));
                // Units pending death never block. A unit counts as an ally when its player number
                // matches the origin's.
                if (unit != null && !unit.IsPendingDeath)
                {
                    bool isAlly = unit.PlayerNumber == originPlayerNumber;
                    if (isAlly && settings.blockedByAllies)
                        return true;
                    if (!isAlly && settings.blockedByEnemies)
                        return true;
                }
            }

            return false;
        }
    }
}
