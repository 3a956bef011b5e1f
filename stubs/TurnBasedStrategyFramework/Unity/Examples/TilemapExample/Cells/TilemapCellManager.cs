// Stand-in for TurnBasedStrategyFramework.Unity.Examples.TilemapExample.Cells.TilemapCellManager (Turn Based Strategy Framework), written for this project's callers.
using System.Collections.Generic;
using System.Threading.Tasks;
using TurnBasedStrategyFramework.Common.Cells;
using TurnBasedStrategyFramework.Unity.Cells;
using TurnBasedStrategyFramework.Unity.Controllers;
using TurnBasedStrategyFramework.Unity.Extensions;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Tilemaps;

namespace TurnBasedStrategyFramework.Unity.Examples.TilemapExample.Cells
{
    /// <summary>
    /// Cells from a tilemap: one cell per tile of the data layer, keyed by the tile's cell coordinates,
    /// its centre as world position and its cost from a <see cref="TerrainTile"/> (1 for other tiles).
    /// Each frame it finds the cell under the mouse (Mouse.current through Camera.main and the data layer)
    /// and raises CellHighlighted/CellDehighlighted when that changes and CellClicked on a left press.
    /// Reachable cells are painted on the highlight layer with <see cref="ReachableTile"/>.
    /// </summary>
    public class TilemapCellManager : UnityCellManager
    {
        [SerializeField] private Tilemap _dataLayer;
        [SerializeField] private Tilemap _highlightLayer;

        /// <summary>Tile painted on the highlight layer for reachable cells (a plain tile named "ReachableHighlight" when none is set).</summary>
        public TileBase ReachableTile;

        private readonly CellPointer _pointer = new CellPointer();

        /// <summary>The tilemap whose tiles are the cells. Set it before <see cref="Initialize"/>.</summary>
        public void SetDataLayer(Tilemap dataLayer)
        {
            _dataLayer = dataLayer;
        }

        /// <summary>The tilemap reachable cells are painted on.</summary>
        public void SetHighlightLayer(Tilemap highlightLayer)
        {
            _highlightLayer = highlightLayer;
        }

        public override void Initialize()
        {
            if (_dataLayer == null)
            {
                Debug.LogWarning($"[TilemapCellManager] {name}: no data layer set; no cells built.");
                return;
            }

            var cells = new List<Cell>();
            BoundsInt bounds = _dataLayer.cellBounds;
            for (int y = bounds.yMin; y < bounds.yMax; y++)
            {
                for (int x = bounds.xMin; x < bounds.xMax; x++)
                {
                    var position = new Vector3Int(x, y, 0);
                    TileBase tile = _dataLayer.GetTile(position);
                    if (tile == null) continue;

                    float cost = tile is TerrainTile terrain ? terrain.movementCost : 1f;
                    var world = _dataLayer.GetCellCenterWorld(position).ToIVector3();

                    // Keep the existing cell object for a square that is still there: subscribers stay attached.
                    Cell cell = FindCell(x, y);
                    if (cell != null)
                    {
                        cell.MovementCost = cost;
                        cell.WorldPosition = world;
                    }
                    else
                    {
                        cell = new Cell(x, y, cost, world);
                    }
                    cells.Add(cell);
                }
            }

            _pointer.Reset();
            SetCells(cells);
        }

        private void Update()
        {
            if (GetCells() == null) return;

            Cell under = null;
            bool pressed = false;
            Mouse mouse = Mouse.current;
            Camera camera = Camera.main;
            if (mouse != null && camera != null && _dataLayer != null)
            {
                Vector2 screen = mouse.position.ReadValue();
                Vector3 world = camera.ScreenToWorldPoint(new Vector3(screen.x, screen.y, 0f));
                Vector3Int cellPosition = _dataLayer.WorldToCell(world);
                under = FindCell(cellPosition.x, cellPosition.y);
                pressed = mouse.leftButton.wasPressedThisFrame;
            }
            _pointer.Track(under, pressed);
        }

        private void OnDisable()
        {
            _pointer.Reset();
        }

        public override Task MarkAsReachable(IEnumerable<ICell> cells)
        {
            if (_highlightLayer == null || cells == null) return Task.CompletedTask;
            TileBase tile = GetReachableTile();
            foreach (var cell in cells)
            {
                if (cell == null) continue;
                _highlightLayer.SetTile(new Vector3Int(cell.GridCoordinates.x, cell.GridCoordinates.y, 0), tile);
            }
            return Task.CompletedTask;
        }

        public override Task UnMark(IEnumerable<ICell> cells)
        {
            if (_highlightLayer == null || cells == null || ReachableTile == null) return Task.CompletedTask;
            foreach (var cell in cells)
            {
                if (cell == null) continue;
                var position = new Vector3Int(cell.GridCoordinates.x, cell.GridCoordinates.y, 0);
                // Only the reachable mark is ours; other overlays on the shared highlight layer stay.
                if (_highlightLayer.GetTile(position) == ReachableTile)
                {
                    _highlightLayer.SetTile(position, null);
                }
            }
            return Task.CompletedTask;
        }

        private TileBase GetReachableTile()
        {
            if (ReachableTile == null)
            {
                var tile = ScriptableObject.CreateInstance<Tile>();
                tile.name = "ReachableHighlight";
                ReachableTile = tile;
            }
            return ReachableTile;
        }
    }
}
