/*
 * Turns an AbilityShapeData, an anchor position and a facing into the grid positions an ability
 * covers. Resolve dispatches on the shape type to one helper that appends to a shared list, then
 * drops every position with no cell in the cell manager. Line, Cone3 and Custom first reduce
 * facing to one cardinal step with NormalizeCardinal. Custom offsets are authored as if facing up
 * and are turned by RotateOffset. Positions are not deduplicated.
 */
using System.Collections.Generic;
using TurnBasedStrategyFramework.Common.Cells;
using UnityEngine;

namespace TacticsGame.Abilities.Shapes
{
    /// <summary>
    /// Resolves grid-position-based ability area shapes.
    /// </summary>
    public static class AbilityShapeResolver
    {
        public static IReadOnlyList<Vector2Int> Resolve(
            AbilityShapeData shape, Vector2Int anchor, Vector2Int facing, ICellManager cellManager)
        {
            // A null shape behaves like Single but skips the cell filter, so the anchor is
            // returned even when it lies off the grid.
            if (shape == null)
            {
                return new List<Vector2Int> { anchor };
            }

            var results = new List<Vector2Int>();

            // A shape value with no matching case leaves the list empty.
            switch (shape.shape)
            {
                case AbilityShapeType.Single: results.Add(anchor); break;
                case AbilityShapeType.Circle: ResolveCircle(results, anchor, shape.radius, shape.includeAnchor); break;
                case AbilityShapeType.Ring: ResolveRing(results, anchor, shape.radius, shape.minRadius, shape.includeAnchor); break;
                case AbilityShapeType.Line: ResolveLine(results, anchor, facing, shape.radius, shape.includeAnchor); break;
                case AbilityShapeType.Cross: ResolveCross(results, anchor, shape.radius, shape.includeAnchor); break;
                case AbilityShapeType.DiagCross: ResolveDiagCross(results, anchor, shape.radius, shape.includeAnchor); break;
                case AbilityShapeType.Star8: ResolveStar8(results, anchor, shape.radius, shape.includeAnchor); break;
                case AbilityShapeType.Cone3: ResolveCone3(results, anchor, facing); break;
                case AbilityShapeType.Custom: ResolveCustom(results, anchor, facing, shape.offsets, shape.includeAnchor); break;
            }

            // With a null cellManager every computed position is kept, including ones off the
            // grid.
            if (cellManager != null)
            {
                results.RemoveAll(pos => cellManager.GetCellAt(new TurnBasedStrategyFramework.Common.Utilities.Vector2IntImpl(pos.x, pos.y)) == null);
            }

            return results;
        }

        /// <summary>
        /// Manhattan diamond that keeps offsets with |dx|+|dy| &lt;= radius. Radius 2 gives 13
        /// positions, or 12 without the anchor. Radius 0 yields only the anchor, and only when
        /// includeAnchor is set.
        /// </summary>
        private static void ResolveCircle(List<Vector2Int> results, Vector2Int anchor, int radius, bool includeAnchor)
        {
            for (int dx = -radius; dx <= radius; dx++)
            for (int dy = -radius; dy <= radius; dy++)
            {
                if (dx == 0 && dy == 0 && !includeAnchor) continue;
                if (Mathf.Abs(dx) + Mathf.Abs(dy) <= radius)
                    results.Add(anchor + new Vector2Int(dx, dy));
            }
        }

        /// <summary>
        /// Band of Manhattan distances from minRadius to radius. Radius 2 with minRadius 2 gives
        /// the 8 positions at exactly distance 2. A minRadius of 1 or more removes the anchor
        /// whatever includeAnchor says.
        /// </summary>
        private static void ResolveRing(List<Vector2Int> results, Vector2Int anchor, int radius, int minRadius, bool includeAnchor)
        {
            for (int dx = -radius; dx <= radius; dx++)
            for (int dy = -radius; dy <= radius; dy++)
            {
                int dist = Mathf.Abs(dx) + Mathf.Abs(dy);
                if (dist > radius || dist < minRadius) continue;
                if (dx == 0 && dy == 0 && !includeAnchor) continue;
                results.Add(anchor + new Vector2Int(dx, dy));
            }
        }

        /// <summary>
        /// radius acts as the length, and the line starts one step out from the anchor. Length 3
        /// with facing (0,5) gives anchor+(0,1) through anchor+(0,3).
        /// </summary>
        private static void ResolveLine(List<Vector2Int> results, Vector2Int anchor, Vector2Int facing, int length, bool includeAnchor)
        {
            if (includeAnchor) results.Add(anchor);
            Vector2Int dir = NormalizeCardinal(facing);
            for (int i = 1; i <= length; i++)
                results.Add(anchor + dir * i);
        }

        /// <summary>
        /// Orthogonal arms only. Radius 2 gives 8 positions, plus the anchor when included.
        /// </summary>
        private static void ResolveCross(List<Vector2Int> results, Vector2Int anchor, int radius, bool includeAnchor)
        {
            if (includeAnchor) results.Add(anchor);
            for (int i = 1; i <= radius; i++)
            {
                results.Add(anchor + new Vector2Int(i, 0));
                results.Add(anchor + new Vector2Int(-i, 0));
                results.Add(anchor + new Vector2Int(0, i));
                results.Add(anchor + new Vector2Int(0, -i));
            }
        }

        /// <summary>
        /// Diagonal arms only, adding the four corner positions at each step i.
        /// </summary>
        private static void ResolveDiagCross(List<Vector2Int> results, Vector2Int anchor, int radius, bool includeAnchor)
        {
            if (includeAnchor) results.Add(anchor);
            for (int i = 1; i <= radius; i++)
            {
                results.Add(anchor + new Vector2Int(i, i));
                results.Add(anchor + new Vector2Int(i, -i));
                results.Add(anchor + new Vector2Int(-i, i));
                results.Add(anchor + new Vector2Int(-i, -i));
            }
        }

        /// <summary>
        /// Rows, columns and both diagonals through the anchor within the square of side
        /// 2·radius+1. Radius 1 gives all 8 neighbours, and radius 2 gives 16.
        /// </summary>
        private static void ResolveStar8(List<Vector2Int> results, Vector2Int anchor, int radius, bool includeAnchor)
        {
            for (int dx = -radius; dx <= radius; dx++)
            for (int dy = -radius; dy <= radius; dy++)
            {
                if (dx == 0 && dy == 0 && !includeAnchor) continue;
                if (dx == 0 || dy == 0 || Mathf.Abs(dx) == Mathf.Abs(dy))
                    results.Add(anchor + new Vector2Int(dx, dy));
            }
        }

        /// <summary>
        /// Always three positions one step ahead, ignoring radius and includeAnchor.
        /// </summary>
        private static void ResolveCone3(List<Vector2Int> results, Vector2Int anchor, Vector2Int facing)
        {
            Vector2Int fwd = NormalizeCardinal(facing);
            // Quarter turns of fwd. For fwd (0,1), left is (-1,0) and right is (1,0), so the cone
            // covers the three cells of the row in front.
            Vector2Int left = new Vector2Int(-fwd.y, fwd.x);
            Vector2Int right = new Vector2Int(fwd.y, -fwd.x);

            results.Add(anchor + fwd);
            results.Add(anchor + fwd + left);
            results.Add(anchor + fwd + right);
        }

        /// <summary>
        /// A null offsets array yields just the anchor, if included. An offset of (0,0) together
        /// with includeAnchor adds the anchor twice.
        /// </summary>
        private static void ResolveCustom(List<Vector2Int> results, Vector2Int anchor, Vector2Int facing, Vector2Int[] offsets, bool includeAnchor)
        {
            if (includeAnchor) results.Add(anchor);
            if (offsets == null) return;
            Vector2Int normFacing = NormalizeCardinal(facing);
            foreach (var offset in offsets)
            {
                Vector2Int rotated = RotateOffset(offset, normFacing);
                results.Add(anchor + rotated);
            }
        }

        /// <summary>
        /// Turns an offset authored for facing up so that its forward axis follows facing. Offset
        /// (0,1) becomes (1,0) for right, (0,-1) for down and (-1,0) for left.
        /// </summary>
        public static Vector2Int RotateOffset(Vector2Int offset, Vector2Int facing)
        {
            Vector2Int f = NormalizeCardinal(facing);
            if (f == Vector2Int.up) return offset;
            if (f == Vector2Int.right) return new Vector2Int(offset.y, -offset.x);
            if (f == Vector2Int.down) return new Vector2Int(-offset.x, -offset.y);
            if (f == Vector2Int.left) return new Vector2Int(-offset.y, offset.x);
            return offset;
        }

        /// <summary>
        /// Collapses a direction to its dominant axis, with ties going to x: (1,1) gives (1,0) and
        /// (-2,2) gives (-1,0). The zero vector defaults to up.
        /// </summary>
        public static Vector2Int NormalizeCardinal(Vector2Int dir)
        {
            if (dir == Vector2Int.zero) return Vector2Int.up;
            if (Mathf.Abs(dir.x) >= Mathf.Abs(dir.y))
                return new Vector2Int(dir.x > 0 ? 1 : -1, 0);
            return new Vector2Int(0, dir.y > 0 ? 1 : -1);
        }
    }
}
