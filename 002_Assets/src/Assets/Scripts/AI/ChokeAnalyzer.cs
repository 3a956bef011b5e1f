/*
 * Finds narrow corridor cells between enemies and allies on a grid. Analyze pairs each enemy with
 * its nearest living ally by Manhattan distance and runs a capped four-neighbour BFS between them.
 * It passes that path to ScorePathCells, which uses MeasureWidth to count walkable cells across
 * the path at each step. Per-cell best scores and widths are merged across all enemy paths,
 * filtered by a threshold, sorted highest first and trimmed to a fixed count. Walkability comes
 * only from the caller's predicate.
 */
using System.Collections.Generic;
using TacticsGame.Network;
using UnityEngine;

namespace TacticsGame.AI
{
    public static class ChokeAnalyzer
    {
        const int MAX_CHOKE_POINTS = 8;
        /// <summary>
        /// Upper bound on cells recorded in the BFS parent map, start included; once it is exceeded
        /// the search gives up and that enemy contributes no path.
        /// </summary>
        const int MAX_BFS_NODES = 3600;
        /// <summary>
        /// Cells probed on each side of a path cell, so a measured width is at most 1 + 4 + 4 = 9.
        /// </summary>
        const int WIDTH_PROBE_DEPTH = 4;
        /// <summary>
        /// With the score formula, widths 1, 2 and 3 score 1.0, 0.65 and 0.30 and pass; width 4
        /// scores 0 and is dropped.
        /// </summary>
        const float SCORE_THRESHOLD = 0.25f;
        /// <summary>
        /// Offsets for the four orthogonal neighbours, read in pairs by index: (0,1), (0,-1),
        /// (1,0), (-1,0).
        /// </summary>
        static readonly int[] DX = { 0, 0, 1, -1 };
        static readonly int[] DY = { 1, -1, 0, 0 };

        public static ChokeData Analyze(
            ScoringContext context,
            System.Func<Vector2Int, bool> isWalkable)
        {
            ChokeData result = new ChokeData { Points = new List<ChokePoint>() };

            // Without both sides there is no enemy-to-ally route to score, so an empty list is
            // returned.
            if (context.Enemies.Count == 0 || context.Allies.Count == 0)
            {
                return result;
            }

            Dictionary<Vector2Int, float> scores = new Dictionary<Vector2Int, float>();
            Dictionary<Vector2Int, int> widths = new Dictionary<Vector2Int, int>();

            foreach (NetworkUnit enemy in context.Enemies)
            {
                if (enemy.CurrentCell == null)
                {
                    continue;
                }

                NetworkUnit nearestAlly = NearestUnit(enemy.CellPosition, context.Allies);
                if (nearestAlly == null)
                {
                    continue;
                }

                // BFS from enemy to nearest ally, collect path cells
                List<Vector2Int> path = BfsPath(enemy.CellPosition, nearestAlly.CellPosition, isWalkable);
                // BfsPath returns null when the goal is unreachable or the node cap is hit; at
                // least two cells are needed because the first cell's direction is taken from
                // path[1] - path[0].
                if (path == null || path.Count < 2)
                {
                    continue;
                }

                ScorePathCells(path, isWalkable, scores, widths);
            }

            foreach (KeyValuePair<Vector2Int, float> kvp in scores)
            {
                if (kvp.Value < SCORE_THRESHOLD)
                {
                    continue;
                }
                int width;
                result.Points.Add(new ChokePoint { Position = kvp.Key, Width = widths.TryGetValue(kvp.Key, out width) ? width : 1, Score = kvp.Value });
            }

            // Comparing b to a sorts by descending score, so the trim below keeps the eight
            // highest.
            result.Points.Sort(delegate(ChokePoint a, ChokePoint b) { return b.Score.CompareTo(a.Score); });
            if (result.Points.Count > MAX_CHOKE_POINTS)
            {
                result.Points.RemoveRange(MAX_CHOKE_POINTS, result.Points.Count - MAX_CHOKE_POINTS);
            }

            return result;
        }

        static void ScorePathCells(
            List<Vector2Int> path,
            System.Func<Vector2Int, bool> isWalkable,
            Dictionary<Vector2Int, float> scores,
            Dictionary<Vector2Int, int> widths)
        {
            for (int idx = 0; idx < path.Count; idx++)
            {
                Vector2Int cell = path[idx];

                // Direction of travel into this cell; the first cell borrows the step toward the
                // second because the BFS path omits the start cell.
                Vector2Int dir = idx == 0 ? path[1] - path[0] : path[idx] - path[idx - 1];
                dir = new Vector2Int(Mathf.Clamp(dir.x, -1, 1), Mathf.Clamp(dir.y, -1, 1));

                int width = MeasureWidth(cell, dir, isWalkable);
                // Narrower passages score higher: width 1 gives 1.0, each extra cell subtracts
                // 0.35, and the result is floored at 0.
                float score = Mathf.Max(0f, 1f - (width - 1) * 0.35f);

                float existingScore;
                // A cell shared by several enemy paths keeps its highest score, with the matching
                // width stored alongside it.
                if (!scores.TryGetValue(cell, out existingScore) || score > existingScore)
                {
                    scores[cell] = score;
                    widths[cell] = width;
                }
            }
        }

        static List<Vector2Int> BfsPath(Vector2Int start, Vector2Int goal, System.Func<Vector2Int, bool> isWalkable)
        {
            // Both endpoints must pass the predicate, so a unit standing on a cell the predicate
            // rejects yields no path.
            if (!isWalkable(start) || !isWalkable(goal))
            {
                return null;
            }

            // The start maps to itself, and the parent map doubles as the visited set, so each
            // cell is enqueued at most once.
            Dictionary<Vector2Int, Vector2Int> parent = new Dictionary<Vector2Int, Vector2Int> { { start, start } };
            Queue<Vector2Int> queue = new Queue<Vector2Int>();
            queue.Enqueue(start);

            while (queue.Count > 0)
            {
                if (parent.Count > MAX_BFS_NODES)
                {
                    return null;
                }

                Vector2Int cur = queue.Dequeue();

                if (cur == goal)
                {
                    // Walking parents back stops at the start without adding it, so the reversed
                    // path runs from the start's neighbour to the goal inclusive; a start equal to
                    // the goal gives an empty list.
                    List<Vector2Int> path = new List<Vector2Int>();
                    while (cur != start)
                    {
                        path.Add(cur);
                        cur = parent[cur];
                    }
                    path.Reverse();
                    return path;
                }

                for (int i = 0; i < 4; i++)
                {
                    Vector2Int next = new Vector2Int(cur.x + DX[i], cur.y + DY[i]);
                    if (!parent.ContainsKey(next) && isWalkable(next))
                    {
                        parent[next] = cur;
                        queue.Enqueue(next);
                    }
                }
            }

            return null;
        }

        static int MeasureWidth(Vector2Int pos, Vector2Int pathDir, System.Func<Vector2Int, bool> isWalkable)
        {
            // Rotating the direction by 90 degrees gives the axis across the path; for dir (0,1)
            // the perpendicular is (-1,0), so the probes go left and right.
            int perpX = -pathDir.y;
            int perpY = pathDir.x;

            int width = 1;
            // Each side counts walkable cells only up to the first blocked one, so cells beyond a
            // wall do not widen the passage.
            for (int d = 1; d <= WIDTH_PROBE_DEPTH; d++)
            {
                if (!isWalkable(new Vector2Int(pos.x + perpX * d, pos.y + perpY * d)))
                {
                    break;
                }
                width++;
            }
            for (int d = 1; d <= WIDTH_PROBE_DEPTH; d++)
            {
                if (!isWalkable(new Vector2Int(pos.x - perpX * d, pos.y - perpY * d)))
                {
                    break;
                }
                width++;
            }
            return width;
        }

        static NetworkUnit NearestUnit(Vector2Int pos, List<NetworkUnit> units)
        {
            NetworkUnit best = null;
            float bestDist = float.MaxValue;
            foreach (NetworkUnit u in units)
            {
                if (u == null || u.IsPendingDeath)
                {
                    continue;
                }
                // Manhattan distance, matching the four-way movement of the BFS; on ties the first
                // unit found is kept.
                float dist = Mathf.Abs(u.CellPosition.x - pos.x) + Mathf.Abs(u.CellPosition.y - pos.y);
                if (dist < bestDist)
                {
                    bestDist = dist;
                    best = u;
                }
            }
            return best;
        }
    }
}
