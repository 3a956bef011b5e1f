using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using TurnBasedStrategyFramework.Common.Cells;
using TacticsGame.Network;

namespace TacticsGame.Grid
{
    /// <summary>
    /// Pathfinding service that builds and caches movement graphs.
    /// Centralizes all path queries through ICellManager (no raw tilemap/unit queries).
    /// Movement graph: Cell -> neighbors (with movement cost)
    /// Path queries are cached per origin cell. Invalidate when units move, die, or world changes.
    /// </summary>
    /// <remarks>
    /// Constructed with either IGridContext (preferred — exposes the battle-scoped UnitLookup) or
    /// raw ICellManager (back-compat for callers not yet migrated). When only the cellManager
    /// constructor is used, GetUnitLookup() has nothing to return and behaves accordingly.
    /// </remarks>
    public class PathfindingService
    {
        private readonly ICellManager _cellManager;
        private readonly IGridContext _gridContext;

        // Cache state
        private ICell _cacheOrigin;
        private bool _cacheValid = false;
        private bool _cacheHasZoC; // whether cache was built with ZoC applied

        // Cached graph - REUSED across cache invalidations to avoid allocations
        // Graph[cell] = dictionary of neighbors and movement costs
        private readonly Dictionary<ICell, Dictionary<ICell, float>> _graph = new Dictionary<ICell, Dictionary<ICell, float>>();

        // Pooled Dictionary<ICell,float> for graph edges - avoids GC on every graph rebuild
        private readonly Stack<Dictionary<ICell, float>> _edgeDictPool = new Stack<Dictionary<ICell, float>>();

        // Reusable collections for pathfinding (avoid allocations per query)
        private readonly Dictionary<ICell, ICell> _cameFrom = new Dictionary<ICell, ICell>();
        private readonly Dictionary<ICell, float> _costCache = new Dictionary<ICell, float>();
        private readonly Dictionary<ICell, LinkedList<ICell>> _pathCache = new Dictionary<ICell, LinkedList<ICell>>();

        // Pooled LinkedLists for path cache (reused across cache rebuilds)
        private readonly Stack<LinkedList<ICell>> _pathListPool = new Stack<LinkedList<ICell>>();

        // Reusable priority queue for Dijkstra (avoid allocation each pathfinding call)
        private readonly PriorityQueue<ICell> _frontier = new PriorityQueue<ICell>();

        public PathfindingService(ICellManager cellManager)
        {
            _cellManager = cellManager;
            _gridContext = null;
        }

        public PathfindingService(IGridContext gridContext)
        {
            _gridContext = gridContext;
            _cellManager = gridContext != null ? gridContext.CellManager : null;
        }

        /// <summary>Battle-scoped unit lookup. Null only when constructed without an IGridContext.</summary>
        private UnitLookup GetUnitLookup()
        {
            // Logs a warning on every call that finds no lookup.
            var lookup = _gridContext?.UnitLookup;
            if (lookup == null)
            {
                Debug.LogWarning("[PathfindingService] No battle-scoped UnitLookup available - occupancy checks may be incorrect");
            }
            return lookup;
        }

        /// <summary>
        /// Invalidates the path cache. Call when:
        /// - A unit moves (positions change)
        /// - A unit dies (occupied cells change)
        /// - World geometry changes (cell costs modified)
        /// </summary>
        public void InvalidateCache()
        {
            _cacheValid = false;
            _cacheOrigin = null;
            _cacheHasZoC = false; // reset so next query forces rebuild
        }

        /// <summary>
        /// Builds the movement graph and caches all shortest paths from origin.
        /// Call this once per movement range calculation.
        /// </summary>
        /// <param name="origin">The starting cell for pathfinding</param>
        /// <param name="ignoreOccupancy">If true, enemy-occupied cells are not treated as blocking</param>
        public void CachePaths(ICell origin, bool ignoreOccupancy = false, NetworkUnit movingUnit = null, bool ignoreZoC = false, NetworkUnit hypotheticalUnit = null, Vector2Int hypotheticalPos = default)
        {
            // Returns without touching cache state, so a previously valid cache stays in use.
            if (origin == null || _cellManager == null) return;

            _cacheOrigin = origin;
            // ZoC applies only with a moving unit. Recording it lets GetReachableCells detect a
            // cache built without ZoC.
            _cacheHasZoC = movingUnit != null && !ignoreZoC;

            // Build graph in-place: clears existing, populates without new allocations
            BuildGraphInPlace(origin, ignoreOccupancy, movingUnit, ignoreZoC, hypotheticalUnit, hypotheticalPos);

            // Find all paths from origin reusing cached data structures
            FindAllPathsInPlace(origin);

            _cacheValid = true;
        }

        /// <summary>
        /// Returns a cached path from the current cache origin to the destination.
        /// If no cache exists or the destination is not reachable, returns empty.
        /// </summary>
        public IEnumerable<ICell> FindPath(ICell destination)
        {
            if (!_cacheValid || destination == null)
                return Enumerable.Empty<ICell>();

            if (!_pathCache.TryGetValue(destination, out var path))
                return Enumerable.Empty<ICell>();

            // This is the cached list itself, not a copy. The next CachePaths clears it and may
            // reuse it for another destination, so copy it before recaching. It excludes the
            // origin and ends at the destination; for the origin itself it is empty.
            return path;
        }

        /// <summary>Number of cells in the cached graph (per-query timing log uses this).</summary>
        public int CachedCellCount => _cacheValid ? _costCache.Count : 0;

        /// <summary>Returns the cached movement cost to reach a destination (float.MaxValue if not cached)</summary>
        public float GetCostTo(ICell destination)
        {
            if (!_cacheValid || destination == null)
                return float.MaxValue;

            // float.MaxValue also marks cells the last search never reached; the origin costs 0.
            if (!_costCache.TryGetValue(destination, out float cost))
                return float.MaxValue;

            return cost;
        }

        /// <summary>
        /// Returns all cells reachable from origin given the movement points.
        /// Uses cached path data to avoid re-running Dijkstra.
        /// </summary>
        public HashSet<ICell> GetReachableCells(
            ICell origin,
            float movementPoints,
            NetworkUnit movingUnit = null,
            bool ignoreZoC = false)
        {
            // Build cache if not built, origin changed, or ZoC state changed
            // Only force ZoC rebuild when moving unit was provided AND cached without ZoC
            bool needsZoCRebuild = movingUnit != null && !ignoreZoC && !_cacheHasZoC;
            // Reuse compares only the origin and the ZoC flag. The ignoreOccupancy and
            // hypothetical-unit arguments of an earlier CachePaths are not compared. A cache built
            // with ZoC is also reused for a query without it. InvalidateCache forces a rebuild.
            if (!_cacheValid || _cacheOrigin == null || !_cacheOrigin.Equals(origin) || needsZoCRebuild)
            {
                // Rebuilds with occupancy applied and no hypothetical unit.
                CachePaths(origin, ignoreZoC: ignoreZoC, movingUnit: movingUnit);
            }

            var reachable = new HashSet<ICell>();
            if (!_cacheValid)
                return reachable;

            // Get current positions for occupancy check via battle-scoped UnitLookup.
            var unitLookup = GetUnitLookup();
            // When built from an ICellManager alone this is always null, so the result is always
            // empty.
            if (unitLookup == null)
            {
                Debug.LogWarning("[PathfindingService] UnitLookup not available - cannot determine reachable cells");
                return reachable;
            }

            foreach (var kvp in _pathCache)
            {
                ICell cell = kvp.Key;
                var path = kvp.Value;

                var cellPos = new Vector2Int(cell.GridCoordinates.x, cell.GridCoordinates.y);

                // Check if cell is occupied by living unit
                bool isOccupied = unitLookup.IsCellOccupiedByLivingUnit(cellPos);

                // Allies can be passed through, but no occupied cell is ever an end point. This
                // also drops the origin when a living unit stands on it.
                if (!isOccupied)
                {
                    // Sums entry costs along the path, the same total Dijkstra found. Cells
                    // costing 1 then 2 give 3, which is reachable with 3 movement points.
                    float cost = CalculatePathCost(origin, path);
                    if (cost <= movementPoints)
                        reachable.Add(cell);
                }
            }

            return reachable;
        }

        /// <summary>Calculates total cost of traversing a path</summary>
        public float CalculatePathCost(ICell origin, IEnumerable<ICell> path)
        {
            float totalCost = 0f;
            foreach (var cell in path)
            {
                totalCost += cell.MovementCost;
            }
            return totalCost;
        }

        /// <summary>
        /// Builds the edge (connectivity) graph with the entry cost of each neighbor.
        /// Edge dictionaries are reused from a pool between rebuilds.
        /// </summary>
        private void BuildGraphInPlace(ICell origin, bool ignoreOccupancy = false, NetworkUnit movingUnit = null, bool ignoreZoC = false, NetworkUnit hypotheticalUnit = null, Vector2Int hypotheticalPos = default)
        {
            // Clear existing graph, pooling edge dicts for reuse
            foreach (var kvp in _graph)
            {
                // Edge dictionaries go back to the pool before the graph is cleared. Otherwise
                // they would be dropped and each rebuild would allocate fresh ones.
                kvp.Value.Clear();
                _edgeDictPool.Push(kvp.Value);
            }
            _graph.Clear();

            // Get unit lookup once (single battle-scoped lookup).
            var unitLookup = GetUnitLookup();

            var allCells = _cellManager.GetCells();

            foreach (var cell in allCells)
            {
                // Check if cell is in ZoC (adjacent to enemy with DEF >= unit's DEX)
                bool isInZoC = !ignoreZoC && movingUnit != null && !cell.Equals(origin) &&
                               IsCellInZoC(cell, movingUnit, unitLookup, hypotheticalUnit, hypotheticalPos);

                // Graph build is pure — edge dictionaries reused from pool.
                Dictionary<ICell, float> edges = _edgeDictPool.Count > 0
                    ? _edgeDictPool.Pop()
                    : new Dictionary<ICell, float>();

                // A ZoC cell keeps an empty edge set: it can be entered but not left, so any path
                // through it stops there.
                if (!isInZoC)
                {
                    // Only add edges if not in ZoC (units in ZoC can't move to adjacent cells)
                    foreach (var neighbor in cell.GetNeighbours(_cellManager))
                    {
                        // Entry cost 1000 marks the cell as physically impassable (wall / void).
                        if (neighbor.MovementCost >= LineOfSightService.WALL_MOVEMENT_COST_THRESHOLD)
                            continue;
                        var neighborPos = new Vector2Int(neighbor.GridCoordinates.x, neighbor.GridCoordinates.y);
                        // An enemy-occupied neighbor gets no incoming edge, so paths can neither
                        // end on it nor pass through it. Allies don't block. With no movingUnit,
                        // any living unit blocks. The origin is exempt.
                        if (!ignoreOccupancy && IsEnemyBlocking(neighborPos, movingUnit, unitLookup, hypotheticalUnit, hypotheticalPos) && !neighbor.Equals(origin))
                        {
                            continue;
                        }
                        // The edge weight is the cost of entering the neighbor. The cost of the
                        // cell being left is never counted.
                        edges[neighbor] = neighbor.MovementCost;
                    }
                }

                // Keep vertices that emit edges, the origin, and ZoC-blocked cells.
                if (edges.Count > 0 || cell.Equals(origin) || isInZoC)
                {
                    _graph[cell] = edges;   // dict now owned by graph; pooled on next CachePaths
                }
                else
                {
                    // Edgeless, non-ZoC, non-origin vertex — cheap to drop.
                    _edgeDictPool.Push(edges);
                }
            }
        }

        /// <summary>
        /// Resolves the occupant at a position, optionally treating a hypothetical unit
        /// as being at a specific position (for post-move ZoC evaluation without mutating
        /// the live unit). Returns null if no unit is at the position after the override.
        ///
        /// When `unitLookup` is null, only the hypothetical override is consulted.
        /// </summary>
        private static NetworkUnit ResolveOccupant(Vector2Int pos, UnitLookup unitLookup, NetworkUnit hypotheticalUnit, Vector2Int hypotheticalPos)
        {
            // Hypothetical override takes precedence at the hypothetical cell.
            if (hypotheticalUnit != null && pos == hypotheticalPos)
                return hypotheticalUnit;

            // With no lookup, only the hypothetical unit can be found; every other position reads
            // as empty.
            if (unitLookup == null)
                return null;

            var actual = unitLookup.GetUnitAt(pos);

            // If we've hypothetically moved this unit, the actual cell is empty.
            if (hypotheticalUnit != null && actual == hypotheticalUnit)
                return null;

            return actual;
        }

        /// <summary>
        /// Returns true if there's an enemy unit at the position.
        /// Allies do NOT block movement. If movingUnit is null, checks for ANY living unit.
        /// Pending-death units are skipped so corpses don't block pathing.
        /// </summary>
        /// <param name="hypotheticalUnit">If non-null, treated as standing at hypotheticalPos instead of its actual cell.</param>
        private static bool IsEnemyBlocking(Vector2Int pos, NetworkUnit movingUnit, UnitLookup unitLookup, NetworkUnit hypotheticalUnit = null, Vector2Int hypotheticalPos = default)
        {
            var unit = ResolveOccupant(pos, unitLookup, hypotheticalUnit, hypotheticalPos);
            if (unit == null || unit.IsPendingDeath) return false;
            if (movingUnit != null && unit.PlayerNumber == movingUnit.PlayerNumber) return false;
            return true;
        }

        /// <summary>
        /// Checks if a cell is in an enemy's Zone of Control.
        /// A cell is in ZoC if ANY adjacent cell is occupied by an enemy unit with DEF >= the moving unit's DEX.
        /// Pending-death enemies no longer project ZoC.
        /// </summary>
        /// <param name="hypotheticalUnit">If non-null, treated as standing at hypotheticalPos instead of its actual cell.</param>
        private bool IsCellInZoC(ICell cell, NetworkUnit movingUnit, UnitLookup unitLookup, NetworkUnit hypotheticalUnit = null, Vector2Int hypotheticalPos = default)
        {
            if (movingUnit == null) return false; // No moving unit means no ZoC check needed

            var neighbors = cell.GetNeighbours(_cellManager);

            foreach (var neighbor in neighbors)
            {
                var neighborPos = new Vector2Int(neighbor.GridCoordinates.x, neighbor.GridCoordinates.y);
                // Ties count: an enemy with DEF 5 exerts ZoC on a mover with DEX 5, but not on one
                // with DEX 6. Pending-death enemies exert none.
                var occupant = ResolveOccupant(neighborPos, unitLookup, hypotheticalUnit, hypotheticalPos);

                // If occupied by enemy unit and that enemy has DEF >= moving unit's DEX, it's in ZoC.
                if (occupant != null
                    && !occupant.IsPendingDeath
                    && occupant.PlayerNumber != movingUnit.PlayerNumber
                    && occupant.EffectiveDef >= movingUnit.EffectiveDex)
                    return true;
            }

            return false;
        }

        // ===== PathfindingService In-Place Convenience Methods =====

        /// <summary>
        /// Finds all shortest paths in-place, reusing the pre-populated graph.
        /// This avoids new allocations on each CachePaths call.
        /// </summary>
        private void FindAllPathsInPlace(ICell origin)
        {
            _frontier.Clear();
            _cameFrom.Clear();
            _costCache.Clear();
            // Lazy Dijkstra: a cheaper cost re-queues the cell and leaves the old entry in place.
            // A stale entry still reads the current best cost from _costCache, so it only repeats
            // relaxation work and never yields a wrong cost.
            _frontier.Enqueue(origin, 0);
            // The null predecessor ends the backtrack below.
            _cameFrom[origin] = null;
            _costCache[origin] = 0;

            while (_frontier.Count > 0)
            {
                var current = _frontier.Dequeue();
                if (!_graph.TryGetValue(current, out var edges)) continue;

                float currentCost = _costCache[current];

                foreach (var edge in edges)
                {
                    var next = edge.Key;
                    // Uses cache instead of calling MovementCost again!
                    float newCost = currentCost + edge.Value;

                    // If not in cache OR we found a cheaper path → update & re-queue
                    if (!_costCache.TryGetValue(next, out float existingCost) || newCost < existingCost)
                    {
                        _costCache[next] = newCost;
                        _cameFrom[next] = current;
                        _frontier.Enqueue(next, newCost);
                    }
                }
            }

            // Build path cache reusing pooled LinkedLists instead of allocating new ones each time
            foreach (var kvp in _pathCache)
            {
                kvp.Value.Clear();
                _pathListPool.Push(kvp.Value);
            }
            _pathCache.Clear();

            // _cameFrom holds exactly the cells reached, origin included, so every reachable cell
            // and no other gets a path.
            foreach (var cell in _cameFrom.Keys)
            {
                // Pop from pool instead of allocating new LinkedList
                var path = _pathListPool.Count > 0 ? _pathListPool.Pop() : new LinkedList<ICell>();

                var backtrack = cell;
                // Adding each predecessor at the front yields origin-to-destination order without
                // a reverse.
                while (backtrack != null && !backtrack.Equals(origin))
                {
                    path.AddFirst(backtrack);
                    backtrack = _cameFrom[backtrack];
                }

                _pathCache[cell] = path;
            }
        }
        // ===== Priority Queue (Minimal - Uses List<(Item, float)>) =====

        private class PriorityQueue<T>
        {
            /// <summary>
            /// Binary min-heap stored in a list: the children of i are at 2i+1 and 2i+2, and the
            /// parent is at (i-1)/2. Equal priorities come out in no fixed order.
            /// </summary>
            private readonly List<(T item, float priority)> _heap = new List<(T, float)>();

            public int Count => _heap.Count;

            public void Clear() => _heap.Clear();

            public void Enqueue(T item, float priority)
            {
                _heap.Add((item, priority));
                HeapifyUp(_heap.Count - 1);
            }

            public T Dequeue()
            {
                // Requires Count > 0; on an empty heap, index 0 throws.
                var result = _heap[0].item;
                int lastIndex = _heap.Count - 1;

                // Moves the last leaf to the root, then sifts it down. The sift is skipped when
                // the removed item was the only one.
                _heap[0] = _heap[lastIndex];
                _heap.RemoveAt(lastIndex);

                if (_heap.Count > 0)
                    HeapifyDown(0);

                return result;
            }

            private void HeapifyUp(int i)
            {
                while (i > 0)
                {
                    int parent = (i - 1) / 2;
                    if (_heap[i].priority >= _heap[parent].priority) break;
                    (_heap[i], _heap[parent]) = (_heap[parent], _heap[i]);
                    i = parent;
                }
            }

            private void HeapifyDown(int i)
            {
                while (true)
                {
                    int left = 2 * i + 1;
                    int right = 2 * i + 2;
                    int smallest = i;

                    if (left < _heap.Count && _heap[left].priority < _heap[smallest].priority)
                        smallest = left;
                    if (right < _heap.Count && _heap[right].priority < _heap[smallest].priority)
                        smallest = right;

                    if (smallest == i) break;

                    (_heap[i], _heap[smallest]) = (_heap[smallest], _heap[i]);
                    i = smallest;
                }
            }
        }
    }
}
