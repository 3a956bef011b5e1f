// Stand-in for the tilemap example's data tile carrying a movement cost (Turn Based Strategy Framework), for the battle maps the host builds.
using UnityEngine.Tilemaps;

namespace TurnBasedStrategyFramework.Unity.Examples.TilemapExample.Cells
{
    /// <summary>
    /// A data-layer tile with its cell's entry cost. Any other tile on the data layer costs 1;
    /// 1000 or more makes the cell impassable (walls, void).
    /// </summary>
    public class TerrainTile : Tile
    {
        public float movementCost = 1f;
    }
}
