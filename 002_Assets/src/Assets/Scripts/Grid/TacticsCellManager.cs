using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using TurnBasedStrategyFramework.Unity.Cells;
using TurnBasedStrategyFramework.Common.Utilities;
using TurnBasedStrategyFramework.Common.Cells;
using TurnBasedStrategyFramework.Unity;
using UnityEngine.Tilemaps;
using TacticsGame.Units.Data;

namespace TacticsGame.Grid
{
   /// <summary>
   /// Draws the grid overlays on two tilemaps. The highlight layer holds spawn zones, attack range,
   /// LoS-blocked, ZoC exit, danger and lock preview. The arrow layer holds path arrows, threat and
   /// AoE previews. Grid coordinates map straight to tilemap cells at z 0. Every public method
   /// returns quietly when a layer, tile asset or input it needs is null.
   /// </summary>
   public class TacticsCellManager : MonoBehaviour
   {
        [Header("Tilemap References")]
        [Tooltip("The highlight layer tilemap (same one used by TilemapCellManager)")]
        [SerializeField]
        private Tilemap _highlightLayer;
        
        [Tooltip("Arrow layer tilemap - should be above highlight layer for path arrows to draw on top")]
        [SerializeField]
        private Tilemap _arrowLayer;
        
        // Set at runtime through SetSpawnZoneLayer; holds SpawnZoneTile instances
        private Tilemap _spawnZoneLayer;
        
        /// <summary>
        /// Path pieces are straight lines, four corner curls and four heads, chosen by
        /// GetArrowSegmentSprite and GetArrowHeadSprite. A piece left unassigned makes SetTile draw
        /// an empty cell.
        /// </summary>
        [Header("Path Arrow Tiles")]
        [SerializeField]
        private Tile _lineHorizontal;

        [SerializeField]
        private Tile _lineVertical;

        [SerializeField]
        private Tile _curlLowerRight;

        [SerializeField]
        private Tile _curlUpperLeft;

        [SerializeField]
        private Tile _curlLowerLeft;

        [SerializeField]
        private Tile _curlUpperRight;

        [SerializeField]
        private Tile _arrowLeft;

        [SerializeField]
        private Tile _arrowRight;

        [SerializeField]
        private Tile _arrowUp;

        [SerializeField]
        private Tile _arrowDown;

        [Header("Spawn Zone Highlighting")]
        [Tooltip("Tile to use when highlighting player 1 spawn zones")]
        [SerializeField]
        private TileBase _player1SpawnHighlight;

        [Tooltip("Tile to use when highlighting player 2 spawn zones")]
        [SerializeField]
        private TileBase _player2SpawnHighlight;

        [Header("Attack Range Highlighting")]
        [Tooltip("Tile to use when showing attack range (typically red/orange tinted)")]
        [SerializeField]
        private TileBase _attackRangeTile;

        [Tooltip("Green tile for escape destinations (unit can disengage from ZoC by moving here).")]
        [SerializeField]
        private TileBase _escapeHighlightTile;

        [Tooltip("Yellow tile for ZoC-danger cells (moving here will lock the unit in ZoC next turn).")]
        [SerializeField]
        private TileBase _zocDangerHighlightTile;

        [Tooltip("Teal/purple tile previewed on an enemy's cell when hovering a move destination that would lock that enemy in ZoC.")]
        [SerializeField]
        private TileBase _zocLockPreviewTile;

        [Header("AoE Preview Highlighting")]
        [Tooltip("Tile shown on arrow layer when previewing AoE shape (distinct color from attack range)")]
        [SerializeField]
        private TileBase _aoePreviewTile;

        // Saved highlight layer state per cell, captured when a ZoC-lock preview
        // is applied. Used to restore whatever else was there (e.g. attack-range
        // tile) instead of blindly clearing on un-mark. Keyed by positions added
        // via MarkAsWouldLockEnemy and consumed by UnMarkWouldLockEnemy.
        private readonly Dictionary<Vector3Int, (TileBase tile, Color color)> _zocLockSavedTiles = new();

        /// <summary>
        /// The cell manager that we're using to
        /// track cell selection.
        /// </summary>
        private UnityCellManager _cellManager;

       /// <summary>
       /// The cell manager must sit on this same GameObject. Without it, every cell scan and spawn
       /// check below returns nothing or false instead of failing.
       /// </summary>
       private void Awake()
       {
           // Get cell manager from this GameObject
           _cellManager = GetComponent<UnityCellManager>();
           
           // Ensure UnitLookup component exists (needed for handling destroyed units)
           if (GetComponent<UnitLookup>() == null)
           {
               // Added at runtime so a UnitLookup is always present on this GameObject once Awake
               // has run.
               gameObject.AddComponent<UnitLookup>();
           }

           // Diagnostic: if the inspector-assigned ZoC-lock preview tile is
           // missing, MarkAsWouldLockEnemy will silently no-op. Warn once at
           // startup so the cause is visible instead of a mysterious "nothing
           // happens on destination hover".
           if (_zocLockPreviewTile == null)
           {
               Debug.LogWarning("[TacticsCellManager] _zocLockPreviewTile not assigned — ZoC lock hover preview will not render. Assign a tile asset in the Inspector.");
           }
       }
       
       /// <summary>
       /// Call this to set the spawn zone layer (MapLayout calls it on Awake)
       /// </summary>
       public void SetSpawnZoneLayer(Tilemap spawnZoneLayer)
       {
           // Until this runs, GetSpawnZoneOwner reports -1 for every cell. PvE tiles are tinted
           // clear as soon as the layer is known.
           _spawnZoneLayer = spawnZoneLayer;
           // Hide all PvE spawn tiles (spawnZoneOwner = 0) - only show player spawns (1 or 2)
           HideAllPvESpawnTiles();
       }
       
       /// <summary>
       /// Call this to set the highlight layer (MapGridWiring calls it on Awake)
       /// </summary>
       public void SetHighlightLayer(Tilemap highlightLayer)
       {
           // Replaces the inspector reference. Highlights already drawn stay on the previous
           // tilemap.
           _highlightLayer = highlightLayer;
       }
       
       /// <summary>
       /// Call this to set the arrow layer (MapGridWiring calls it on Awake)
       /// </summary>
       public void SetArrowLayer(Tilemap arrowLayer)
       {
           _arrowLayer = arrowLayer;
       }
       
       /// <summary>
       /// Gets the spawn zone owner for a given cell position.
       /// Returns 1 (P1) or 2 (P2) for player spawns, 0 for PvE enemy spawns,
       /// and -1 when there is no spawn zone tile.
       /// </summary>
       public int GetSpawnZoneOwner(Vector2Int gridCoords)
       {
           if (_spawnZoneLayer == null)
           {
               return -1; // No spawn zone layer
           }
           
           // Grid coordinates are used directly as tilemap cell positions at z 0, so the spawn
           // layer must share the cell grid's origin and orientation.
           var pos = new Vector3Int(gridCoords.x, gridCoords.y, 0);
           // GetTile<SpawnZoneTile> yields null both for empty cells and for tiles of any other
           // type, so plain tiles on this layer count as no spawn zone.
           var tile = _spawnZoneLayer.GetTile<SpawnZoneTile>(pos);
           
           if (tile == null)
           {
               return -1; // No spawn zone tile at this position
           }
           
           return tile.spawnZoneOwner;
       }

       /// <summary>
       /// Gets all cells that have spawn zones for a specific player (by checking SpawnZoneTile components)
       /// </summary>
       public IEnumerable<ICell> GetSpawnZonesForPlayer(int playerNumber)
       {
           // This is an iterator. These guards and the cell scan run only when the result is
           // enumerated, and again on every enumeration.
           if (_cellManager == null || _spawnZoneLayer == null)
           {
               yield break;
           }
           
           // Check all cells in the cell manager to see which ones have spawn zone tiles
           var allCells = _cellManager.GetCells();
           if (allCells == null)
           {
               yield break;
           }
           
           foreach (var cell in allCells)
           {
               var gridCoords = new Vector2Int(cell.GridCoordinates.x, cell.GridCoordinates.y);
               // Passing 0 yields PvE cells, and passing -1 yields every managed cell without a
               // spawn tile. Spawn tiles outside the cell manager's cells are never returned.
               if (GetSpawnZoneOwner(gridCoords) == playerNumber)
               {
                   yield return cell;
               }
           }
       }

       /// <summary>
       /// Gets grid positions of spawn zones for a specific player.
       /// </summary>
       public IEnumerable<Vector2Int> GetSpawnZonePositionsForPlayer(int playerNumber)
       {
           foreach (var cell in GetSpawnZonesForPlayer(playerNumber))
           {
               yield return new Vector2Int(cell.GridCoordinates.x, cell.GridCoordinates.y);
           }
       }

       /// <summary>
       /// Highlights spawn zones for a player
       /// </summary>
       public void HighlightSpawnZones(int playerNumber)
       {
           if (_highlightLayer == null)
           {
               return;
           }
           
           // Any player number other than 1 picks the player 2 tile, 0 included.
           var highlightTile = playerNumber == 1 ? _player1SpawnHighlight : _player2SpawnHighlight;
           if (highlightTile == null)
           {
               Debug.LogWarning($"[TacticsCellManager] No highlight tile configured for player {playerNumber}");
               return;
           }
           
           // Overwrites whatever highlight is already on those cells. Nothing is saved for a later
           // restore.
           foreach (var cell in GetSpawnZonesForPlayer(playerNumber))
           {
               var pos = new Vector3Int(
                   cell.GridCoordinates.x,
                   cell.GridCoordinates.y,
                   0
               );
               _highlightLayer.SetTile(pos, highlightTile);
           }
       }
       
       /// <summary>
       /// Clears highlights from spawn zones for a player
       /// </summary>
       public void ClearSpawnZoneHighlights(int playerNumber)
       {
           if (_highlightLayer == null)
           {
               return;
           }
           
           foreach (var cell in GetSpawnZonesForPlayer(playerNumber))
           {
               var pos = new Vector3Int(
                   cell.GridCoordinates.x,
                   cell.GridCoordinates.y,
                   0
               );
               // Clears the whole highlight cell, including any attack-range or ZoC tile drawn
               // there after the spawn highlight.
               _highlightLayer.SetTile(pos, null);
           }
       }
       
       /// <summary>
       /// Checks if a position is valid for spawning a specific player
       /// </summary>
       public bool IsValidSpawnPosition(Vector2Int gridCoords, int playerNumber, UnitLookup unitLookup)
       {
           // Check spawn zone belongs to this player
           if (GetSpawnZoneOwner(gridCoords) != playerNumber)
           {
               // This also rejects cells with no spawn tile (-1). PvE zones are rejected unless
               // playerNumber is 0.
               return false;
           }
           
           // Check cell exists in cell manager
           if (_cellManager == null)
           {
               return false;
           }
           
           // A spawn tile outside the playable cells is rejected even when its owner matches.
           var cell = _cellManager.GetCellAt(new Vector2IntImpl(gridCoords.x, gridCoords.y));
           if (cell == null)
           {
               return false;
           }
           
           // Check not occupied by a living unit (corpses don't occupy spawn positions)
           if (unitLookup != null && unitLookup.IsCellOccupiedByLivingUnit(gridCoords))
           {
               return false;
           }
           
           // A null unitLookup skips the occupancy check, so any owned cell on the grid is
           // accepted.
           return true;
       }
       
       /// <summary>
       /// Gets the cell manager (for external access)
       /// </summary>
       public UnityCellManager CellManager
       {
           get { return _cellManager; }
       }
       
       // ============================================================================
       // SPAWN TILE VISIBILITY MANAGEMENT
       // ============================================================================
       
       /// <summary>
       /// Hides the player spawn tile at the specified position (called when unit is spawned/placed).
       /// PvE enemy spawn tiles are left untouched.
       /// </summary>
       public void HideSpawnTileAt(Vector2Int gridCoords)
       {
           if (_spawnZoneLayer == null)
           {
               return;
           }
           
           var pos = new Vector3Int(gridCoords.x, gridCoords.y, 0);
           var tile = _spawnZoneLayer.GetTile<SpawnZoneTile>(pos);
           
           // Only player spawn zone tiles (owner 1 or 2)
           if (tile != null && tile.spawnZoneOwner > 0)
           {
               // Tiles lock their color by default, so the flags must be cleared first or SetColor
               // has no effect. Tinting clear keeps the tile on the layer, which lets
               // GetSpawnZoneOwner and ShowSpawnTileAt still find it.
               _spawnZoneLayer.SetTileFlags(pos, TileFlags.None);
               _spawnZoneLayer.SetColor(pos, Color.clear); // Making it invisible
           }
       }
       
       /// <summary>
       /// Shows the player spawn tile at the specified position (for replay feature).
       /// PvE enemy spawn tiles are left untouched.
       /// </summary>
       public void ShowSpawnTileAt(Vector2Int gridCoords)
       {
           if (_spawnZoneLayer == null)
           {
               return;
           }
           
           var pos = new Vector3Int(gridCoords.x, gridCoords.y, 0);
           var tile = _spawnZoneLayer.GetTile<SpawnZoneTile>(pos);
           
           // Only player spawn zone tiles (owner 1 or 2)
           if (tile != null && tile.spawnZoneOwner > 0)
           {
               _spawnZoneLayer.SetTileFlags(pos, TileFlags.None);
               // White is the neutral tint, so the sprite shows with its own colors again.
               _spawnZoneLayer.SetColor(pos, Color.white); // Making it visible again
           }
       }
       
       /// <summary>
       /// Hides all player spawn tiles (called during pre-game phase when placing units)
       /// </summary>
       public void HideAllPlayerSpawnTiles()
       {
           // Scans only cells known to the cell manager, so player spawn tiles outside the
           // playable grid keep their current tint.
           if (_spawnZoneLayer == null || _cellManager == null)
           {
               return;
           }
           
           var allCells = _cellManager.GetCells();
           if (allCells == null)
           {
               return;
           }
           
           foreach (var cell in allCells)
           {
               var gridCoords = new Vector2Int(cell.GridCoordinates.x, cell.GridCoordinates.y);
               var pos = new Vector3Int(gridCoords.x, gridCoords.y, 0);
               var tile = _spawnZoneLayer.GetTile<SpawnZoneTile>(pos);
               
               // Hide PvP spawn zone tiles (owner > 0), leave PvE spawn tiles (owner == 0) untouched
               if (tile != null && tile.spawnZoneOwner > 0)
               {
                   _spawnZoneLayer.SetTileFlags(pos, TileFlags.None);
                   _spawnZoneLayer.SetColor(pos, Color.clear);
               }
           }
       }
       
       /// <summary>
       /// Shows all player spawn tiles (called during battle phase)
       /// </summary>
       public void ShowAllPlayerSpawnTiles()
       {
           if (_spawnZoneLayer == null || _cellManager == null)
           {
               return;
           }
           
           var allCells = _cellManager.GetCells();
           if (allCells == null)
           {
               return;
           }
           
           foreach (var cell in allCells)
           {
               var gridCoords = new Vector2Int(cell.GridCoordinates.x, cell.GridCoordinates.y);
               var pos = new Vector3Int(gridCoords.x, gridCoords.y, 0);
               var tile = _spawnZoneLayer.GetTile<SpawnZoneTile>(pos);
               
               // Show PvP spawn zone tiles (owner > 0), but PvE spawn positions remain hidden
               if (tile != null && tile.spawnZoneOwner > 0)
               {
                   _spawnZoneLayer.SetTileFlags(pos, TileFlags.None);
                   _spawnZoneLayer.SetColor(pos, Color.white);
               }
           }
       }
       
       /// <summary>
       /// Hides all PvE spawn tiles (spawnZoneOwner = 0)
       /// </summary>
       private void HideAllPvESpawnTiles()
       {
           if (_spawnZoneLayer == null)
           {
               return;
           }
           
           // Walks the tilemap's own bounds instead of the cell manager's cells. This works
           // without a cell manager and also reaches PvE tiles off the managed grid. xMax and yMax
           // are exclusive.
           var bounds = _spawnZoneLayer.cellBounds;
           for (int x = bounds.xMin; x < bounds.xMax; x++)
           {
               for (int y = bounds.yMin; y < bounds.yMax; y++)
               {
                   var pos = new Vector3Int(x, y, 0);
                   var tile = _spawnZoneLayer.GetTile<SpawnZoneTile>(pos);
                   
                   // Hide PvE spawn tiles (spawnZoneOwner = 0)
                   if (tile != null && tile.spawnZoneOwner == 0)
                   {
                       _spawnZoneLayer.SetTileFlags(pos, TileFlags.None);
                       _spawnZoneLayer.SetColor(pos, Color.clear);
                   }
               }
           }
       }
       
       /// <summary>
       /// Gets all PvE spawn positions from the tilemap (tiles with spawnZoneOwner = 0).
       /// Returns enemy spawn positions, unit data, and power scores.
       /// </summary>
       public IEnumerable<(Vector2Int position, UnitData unitData, int powerScore)> GetPvESpawnsFromTilemap()
       {
           if (_spawnZoneLayer == null)
           {
               yield break;
           }
           
           if (_cellManager == null)
           {
               yield break;
           }
           
           // Iterate through all cells in the cell manager
           var allCells = _cellManager.GetCells();
           if (allCells == null)
           {
               yield break;
           }
           
           // Only managed cells are scanned, unlike HideAllPvESpawnTiles. A PvE tile off the grid
           // is hidden but never yielded here.
           foreach (var cell in allCells)
           {
               var gridCoords = new Vector2Int(cell.GridCoordinates.x, cell.GridCoordinates.y);
               var pos = new Vector3Int(gridCoords.x, gridCoords.y, 0);
               var tile = _spawnZoneLayer.GetTile<SpawnZoneTile>(pos);
               
               // Only return PvE spawn positions (spawnZoneOwner = 0)
               if (tile != null && tile.spawnZoneOwner == 0)
               {
                   // Tiles with no pveUnitData are still yielded, so callers receive a null unit.
                   // The power score is passed through as set on the tile.
                   yield return (gridCoords, tile.pveUnitData, tile.pvePowerScore);
               }
           }
       }

       // ============================================================================
       // ATTACK RANGE HIGHLIGHTING
       // ============================================================================
       
       /// <summary>
       /// Marks cells with attack range highlighting - typically red/orange tint
       /// </summary>
       public void MarkAsAttackRange(IEnumerable<ICell> cells, float alpha = 0.8f)
       {
           if (_highlightLayer == null || cells == null || _attackRangeTile == null)
           {
               return;
           }
           
           // Repaints each cell over whatever is there. Unlike MarkAsWouldLockEnemy, nothing is
           // saved for restore.
           foreach (var cell in cells)
           {
               var pos = new Vector3Int(
                   cell.GridCoordinates.x,
                   cell.GridCoordinates.y,
                   0
               );
               
               // Color the attack range tile red/orange
               _highlightLayer.SetTile(pos, _attackRangeTile);
               // A white tint leaves the tile asset's own colors as they are and only scales
               // opacity. For example, alpha 0.8 shows the tile at 80% of its opacity.
               _highlightLayer.SetTileFlags(pos, TileFlags.None);
               _highlightLayer.SetColor(pos, new Color(1f, 1f, 1f, alpha));
           }
       }
       
       /// <summary>
       /// Marks a single cell with attack range highlighting
       /// </summary>
       public void MarkAsAttackRange(ICell cell, float alpha = 0.8f)
       {
           if (_highlightLayer == null || cell == null || _attackRangeTile == null)
           {
               return;
           }
           
           var pos = new Vector3Int(
               cell.GridCoordinates.x,
               cell.GridCoordinates.y,
               0
           );
           
           _highlightLayer.SetTile(pos, _attackRangeTile);
           _highlightLayer.SetTileFlags(pos, TileFlags.None);
           _highlightLayer.SetColor(pos, new Color(1f, 1f, 1f, alpha));
       }
       
       /// <summary>
       /// Removes attack range highlighting
       /// </summary>
       public void UnMarkAttackRange(IEnumerable<ICell> cells)
       {
           if (_highlightLayer == null || cells == null)
           {
               return;
           }
           
           foreach (var cell in cells)
           {
               var pos = new Vector3Int(
                   cell.GridCoordinates.x,
                   cell.GridCoordinates.y,
                   0
               );
               
               // Clears the cell outright. This also removes spawn, blocked, escape, danger or
               // lock-preview tiles sharing the cell.
               _highlightLayer.SetTile(pos, null);
           }
       }

       /// <summary>
       /// Marks LoS-blocked cells inside attack range with a desaturated grey
       /// overlay. Called AFTER <see cref="MarkAsAttackRange"/> so the grey tint
       /// draws on top of the shared attack-range tile, making the occlusion
       /// legible: red = you could hit it if LoS were clear; grey = blocked.
       /// Inline tint only — no new tile asset required.
       /// </summary>
       public void MarkAsBlockedRange(IEnumerable<ICell> cells)
       {
           if (_highlightLayer == null || cells == null || _attackRangeTile == null)
           {
               return;
           }

           foreach (var cell in cells)
           {
               var pos = new Vector3Int(
                   cell.GridCoordinates.x,
                   cell.GridCoordinates.y,
                   0
               );

               // The tile is set here as well, so the grey shows even on cells that
               // MarkAsAttackRange never marked.
               _highlightLayer.SetTile(pos, _attackRangeTile);
               _highlightLayer.SetTileFlags(pos, TileFlags.None);
               // Desaturated dark-grey tint at slightly higher alpha so it reads
               // over the shared attack-range tile. White would be neutral; a
               // dark tint reads as "present but unusable".
               _highlightLayer.SetColor(pos, new Color(0.35f, 0.35f, 0.35f, 0.7f));
           }
       }

       /// <summary>
       /// Removes the LoS-blocked grey overlay (called on unit deselect /
       /// range refresh). Same tile positions as the attack-range sweep,
       /// so we just clear the tile and the color tint goes with it.
       /// </summary>
       public void UnMarkBlockedRange(IEnumerable<ICell> cells)
       {
           if (_highlightLayer == null || cells == null)
           {
               return;
           }

           foreach (var cell in cells)
           {
               var pos = new Vector3Int(
                   cell.GridCoordinates.x,
                   cell.GridCoordinates.y,
                   0
               );

               _highlightLayer.SetTile(pos, null);
           }
       }

       /// <summary>
       /// Marks escape-destination cells with the dedicated ZoC-exit highlight
       /// (green). Called after <see cref="MarkAsAttackRange"/> so the escape
       /// indicator draws on top of the shared attack-range tile.
       /// </summary>
       public void MarkAsLocked(IEnumerable<ICell> cells)
       {
           if (_highlightLayer == null || cells == null || _escapeHighlightTile == null)
           {
               return;
           }
           foreach (var cell in cells)
           {
               var pos = new Vector3Int(cell.GridCoordinates.x, cell.GridCoordinates.y, 0);
               // Replace the attack-range tile with the escape highlight so
               // the player sees "green = safe exit" over the cells they can
               // actually disengage on this turn.
               _highlightLayer.SetTile(pos, _escapeHighlightTile);
           }
       }

       /// <summary>
       /// Clears the cell to empty. The attack-range tile that MarkAsLocked replaced does not come
       /// back.
       /// </summary>
       public void UnMarkLocked(IEnumerable<ICell> cells)
       {
           if (_highlightLayer == null || cells == null)
           {
               return;
           }
           foreach (var cell in cells)
           {
               var pos = new Vector3Int(cell.GridCoordinates.x, cell.GridCoordinates.y, 0);
               _highlightLayer.SetTile(pos, null);
           }
       }

       /// <summary>
       /// Marks cells as Zone-of-Control DANGER: they are inside the ZoC threat
       /// set of at least one enemy, so moving the active unit there will lock
       /// it in combat next turn. Distinct from the ZoC exit cells (green).
       /// Uses the dedicated yellow tile asset.
       /// </summary>
       public void MarkAsEscapeDanger(IEnumerable<ICell> cells)
       {
           if (_highlightLayer == null || cells == null || _zocDangerHighlightTile == null)
           {
               return;
           }

           foreach (var cell in cells)
           {
               var pos = new Vector3Int(cell.GridCoordinates.x, cell.GridCoordinates.y, 0);
               // Replace the attack-range tint with the ZoC-danger warning tile.
               _highlightLayer.SetTile(pos, _zocDangerHighlightTile);
           }
       }

       /// <summary>
       /// Clears the cell to empty. The attack-range tile that MarkAsEscapeDanger replaced does not
       /// come back.
       /// </summary>
       public void UnMarkEscapeDanger(IEnumerable<ICell> cells)
       {
           if (_highlightLayer == null || cells == null)
           {
               return;
           }

           foreach (var cell in cells)
           {
               var pos = new Vector3Int(cell.GridCoordinates.x, cell.GridCoordinates.y, 0);
               _highlightLayer.SetTile(pos, null);
           }
       }

       /// <summary>
       /// Marks cells with the ZoC-lock preview tile (teal) shown while hovering
       /// a move destination. Distinct from ZoC exit (green) and ZoC danger
       /// (yellow). Saves the previous tile state so it can be restored by
       /// <see cref="UnMarkWouldLockEnemy"/>.
       /// </summary>
       public void MarkAsWouldLockEnemy(IEnumerable<ICell> cells)
       {
           if (_highlightLayer == null || cells == null || _zocLockPreviewTile == null)
           {
               return;
           }

           foreach (var cell in cells)
           {
               var pos = new Vector3Int(cell.GridCoordinates.x, cell.GridCoordinates.y, 0);
               // An empty cell gives a null tile. It is saved as such, so un-marking leaves the
               // cell empty again.
               var prevTile = _highlightLayer.GetTile(pos);
               var prevColor = _highlightLayer.GetColor(pos);
               // Each position keeps one saved entry. Marking a cell again before un-marking
               // replaces the entry with whatever is on the cell at that moment, which may be the
               // preview tile itself.
               _zocLockSavedTiles[pos] = (prevTile, prevColor);
               _highlightLayer.SetTile(pos, _zocLockPreviewTile);
               _highlightLayer.SetTileFlags(pos, TileFlags.None);
               // Strong alpha + full saturation tint so the teal preview is
               // visually distinct over the red attack-range tile underneath.
               _highlightLayer.SetColor(pos, new Color(0f, 0.75f, 0.75f, 0.85f));
           }
       }

       /// <summary>
       /// Cells that were never marked fall to a plain clear. Passing any other cells wipes their
       /// highlight.
       /// </summary>
       public void UnMarkWouldLockEnemy(IEnumerable<ICell> cells)
       {
           if (_highlightLayer == null || cells == null)
           {
               return;
           }

           foreach (var cell in cells)
           {
               var pos = new Vector3Int(cell.GridCoordinates.x, cell.GridCoordinates.y, 0);
               if (_zocLockSavedTiles.TryGetValue(pos, out var prev))
               {
                   // Restore both tile and color so the original attack-range /
                   // escape / danger highlight underneath reappears exactly
                   // as it was before the preview landed.
                   _highlightLayer.SetTile(pos, prev.tile);
                   // A saved null means the cell was empty, and SetTile(null) has already cleared
                   // it, so there is no color to restore.
                   if (prev.tile != null)
                   {
                       _highlightLayer.SetTileFlags(pos, TileFlags.None);
                       _highlightLayer.SetColor(pos, prev.color);
                   }
                   // Dropping the entry means a second un-mark of the same cell clears it instead
                   // of restoring it again.
                   _zocLockSavedTiles.Remove(pos);
               }
               else
               {
                   // No saved state — clear unconditionally.
                   _highlightLayer.SetTile(pos, null);
               }
           }
       }
       
       // ============================================================================
       // PATH ARROW VISUALIZATION
       // ============================================================================
       
       /// <summary>
       /// Marks the movement path using arrow tiles (matches TBSF demo pattern).
       /// Cells are ordered from the cell after the origin to the destination;
       /// the last cell gets the arrow head.
       /// </summary>
       public void MarkAsPath(IEnumerable<ICell> cells, ICell originCell)
       {
           // Cells are read as single steps, ordered from just after the origin to the
           // destination. originCell supplies the incoming direction for the first cell only.
           if (_arrowLayer == null || cells == null)
               return;
           
           int index = 0;
           // Materialized once so neighbours can be looked up by index. An empty sequence draws
           // nothing.
           var cellList = cells.ToList();
           foreach (var cell in cellList)
           {
               var cellGridCoordinates = cellList[index].GridCoordinates;
               var previousCellGridCoordinates = index > 0
                   ? cellList[index - 1].GridCoordinates
                   : originCell.GridCoordinates;
               // The destination has no successor, so it stands in as its own next. This value is
               // only read for cells before the last, because the last gets an arrow head.
               var nextCellGridCoordinates = index < cellList.Count - 1
                   ? cellList[index + 1].GridCoordinates
                   : cellGridCoordinates;
               
               // Last cell is the destination, so show arrow head
               var pathItemSprite = index == cellList.Count - 1
                   ? GetArrowHeadSprite(previousCellGridCoordinates, cellGridCoordinates)
                   : GetArrowSegmentSprite(previousCellGridCoordinates, cellGridCoordinates,
                       nextCellGridCoordinates);
               
               _arrowLayer.SetTile(new Vector3Int(cell.GridCoordinates.x, cell.GridCoordinates.y, 0), 
                   pathItemSprite);
               index++;
           }
       }
       
       /// <summary>
       /// Clears the movement path arrows
       /// </summary>
       public void ClearPath(IEnumerable<ICell> cells)
       {
           if (_arrowLayer == null || cells == null)
               return;
           
           // Only the given cells are cleared. Pass the same cells given to MarkAsPath, or arrows
           // elsewhere remain.
           foreach (var cell in cells)
           {
               _arrowLayer.SetTile(new Vector3Int(cell.GridCoordinates.x, cell.GridCoordinates.y, 0), null);
           }
       }
       
       /// <summary>
       /// Clears all path arrows from the arrow layer
       /// </summary>
       public void ClearAllArrows()
       {
           if (_arrowLayer == null)
               return;
           
           // Wipes the whole arrow layer. That includes threat and AoE previews, not only path
           // arrows.
           _arrowLayer.ClearAllTiles();
       }
       
       /// <summary>
       /// Determines which arrow tile to use for a segment based on path direction.
       /// This matches the TBSF demo's GetArrowSegmentSprite logic.
       /// </summary>
       private Tile GetArrowSegmentSprite(IVector2Int origin, IVector2Int first, IVector2Int second)
       {
           // Horizontal line
           if (second.y == origin.y)
           {
               // Previous and next on the same row make a straight horizontal run. The middle
               // cell's own position does not affect this choice.
               return _lineHorizontal;
           }
           
           // Vertical line
           if (second.x == origin.x)
           {
               return _lineVertical;
           }
           
           // Curved arrows - matching TBSF demo logic
           if (origin.y > second.y)
           {
               // Previous and next differ on both axes here, so this cell is a corner. In this
               // branch the path ends lower than it started. The curl depends on whether it ends
               // right of or level with the start, and whether the first leg (origin to first) is
               // horizontal.
               if (origin.x <= second.x)
               {
                   return origin.y == first.y ? _curlUpperRight : _curlLowerLeft;
               }
               
               return origin.y == first.y ? _curlUpperLeft : _curlLowerRight;
           }
           else
           {
               if (origin.x <= second.x)
               {
                   // Example: origin (0,0), first (1,0), second (1,1). The path rises, x does not
                   // fall, and the first leg is horizontal, so this returns _curlLowerRight.
                   return origin.y == first.y ? _curlLowerRight : _curlUpperLeft;
               }
               
               return origin.y == first.y ? _curlLowerLeft : _curlUpperRight;
           }
       }
       
       /// <summary>
       /// Determines which arrow head tile to use (pointing in direction of movement).
       /// </summary>
       private Tile GetArrowHeadSprite(IVector2Int from, IVector2Int to)
       {
           // Moving horizontally
           if (to.x != from.x)
           {
               // Any horizontal change decides the head before vertical movement is checked. When
               // from and to are the same cell, the down arrow is returned.
               return to.x >= from.x ? _arrowRight : _arrowLeft;
           }
           
           // Moving vertically
           return to.y > from.y ? _arrowUp : _arrowDown;
       }
       
       /// <summary>
       /// Marks cells with enemy threat preview (red/orange overlay)
       /// </summary>
       public void MarkAsThreatPreview(IEnumerable<ICell> cells)
       {
           if (_arrowLayer == null || cells == null || _attackRangeTile == null)
               return;
           
           // Red/orange overlay for threat preview
           Color threatColor = new Color(1f, 0.35f, 0.35f, 0.55f);
           
           foreach (var cell in cells)
           {
               var pos = new Vector3Int(cell.GridCoordinates.x, cell.GridCoordinates.y, 0);
               // Drawn on the arrow layer, so it shares cells with path arrows and AoE previews.
               // Whichever is set last shows, and un-marking any of them clears the cell for all.
               // The tint multiplies the attack-range tile, shifting it toward red at 55% opacity.
               _arrowLayer.SetTile(pos, _attackRangeTile);
               _arrowLayer.SetTileFlags(pos, TileFlags.None);
               _arrowLayer.SetColor(pos, threatColor);
           }
       }
       
       /// <summary>
       /// Removes threat preview highlighting from cells
       /// </summary>
       public void UnMarkThreatPreview(IEnumerable<ICell> cells)
       {
           if (_arrowLayer == null || cells == null)
               return;
           
           foreach (var cell in cells)
           {
               var pos = new Vector3Int(cell.GridCoordinates.x, cell.GridCoordinates.y, 0);
               _arrowLayer.SetTile(pos, null);
           }
       }
       
       /// <summary>
       /// Marks cells with AoE preview highlighting (distinct color from attack range)
       /// </summary>
       public void MarkAsAoEPreview(IEnumerable<ICell> cells)
       {
           if (_arrowLayer == null || cells == null || _aoePreviewTile == null)
               return;
           
           // Shares the arrow layer with paths and threat previews. UnMarkAoEPreview, ClearPath
           // and UnMarkThreatPreview each clear these cells whatever was drawn there.
           foreach (var cell in cells)
           {
               var pos = new Vector3Int(cell.GridCoordinates.x, cell.GridCoordinates.y, 0);
               _arrowLayer.SetTile(pos, _aoePreviewTile);
           }
       }
       
       /// <summary>
       /// Removes AoE preview highlighting from cells
       /// </summary>
       public void UnMarkAoEPreview(IEnumerable<ICell> cells)
       {
           if (_arrowLayer == null || cells == null)
               return;
           
           foreach (var cell in cells)
           {
               var pos = new Vector3Int(cell.GridCoordinates.x, cell.GridCoordinates.y, 0);
               _arrowLayer.SetTile(pos, null);
           }
       }
   }
}
