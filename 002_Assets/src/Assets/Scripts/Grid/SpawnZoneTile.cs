using UnityEngine;
using UnityEngine.Tilemaps;
using TacticsGame.Units.Data;

namespace TacticsGame.Grid
{
    /// <summary>
    /// A visual-only tile that defines where units can be placed.
    /// ZERO game logic — pure visual overlay for spawn zones.
    /// 
    /// Usage:
    /// 1. Assign your zone sprites/colors in the tile's sprite or color field
    /// 2. Place on the SpawnZoneLayer tilemap in the Map hierarchy
    /// 3. Set spawnZoneOwner: 1=Player1, 2=Player2, 0=PvE (neutral enemies)
    /// 4. For PvE zones, assign pveUnitData — units auto-spawn during deployment
    /// 
    /// This tile does NOT modify grid cell MovementCost, walkability, or occupancy.
    /// The game reads the SpawnZoneLayer tilemap directly to find spawn positions.
    /// </summary>
    [CreateAssetMenu(fileName = "NewSpawnZoneTile", menuName = "TacticsGame/Spawn Zone Tile")]
    public class SpawnZoneTile : Tile
    {
        /// <summary>
        /// Owner values stop at 0..2 because TacticsCellManager uses -1 to mean "no spawn tile". 0
        /// marks PvE, and the manager treats any value above 0 as a player zone.
        /// </summary>
        [Header("Spawn Zone")]
        [Tooltip("Owner: 1=Player1, 2=Player2, 0=PvE (neutral enemies)")]
        [Range(0, 2)]
        public int spawnZoneOwner = 1;

        [Header("PvE Auto-Spawn (only for PvE zones)")]
        [Tooltip("If set, this unit will auto-spawn here during deployment. Only used when spawnZoneOwner=0.")]
        public UnitData pveUnitData;

        [Tooltip("PowerScore for the auto-spawned PvE unit. Drives tier badge color (0=Bronze, 24=Silver, 54=Gold, 84=Diamond).")]
        public int pvePowerScore;

        public override void GetTileData(Vector3Int position, ITilemap tilemap, ref TileData tileData)
        {
            base.GetTileData(position, tilemap, ref tileData);
            // PvE tiles (owner 0): hide the tile sprite while the game is running
            if (spawnZoneOwner == 0 && Application.isPlaying)
            {
                // Only the sprite is dropped, and only in play mode. The editor keeps showing PvE
                // zones, and the tile stays on the map for owner and PvE spawn lookups.
                tileData.sprite = null;
            }
        }
    }
}
