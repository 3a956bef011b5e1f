// The prefabs the Unity editor would hold for this project: player, match, unit and the battle layout.
// The battle map is a blank placeholder: a rectangle of open tiles with a few walls and the spawn zones.
using Mirror;
using TacticsGame.Battle;
using TacticsGame.Deployment;
using TacticsGame.Grid;
using TacticsGame.Match;
using TacticsGame.Network;
using TacticsGame.Units;
using TacticsGame.UI;
using TacticsGame.VFX;
using TacticsGame.Animation;
using TMPro;
using TurnBasedStrategyFramework.Unity.Examples.TilemapExample.Cells;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.Tilemaps;

namespace TacticsHost
{
    /// <summary>
    /// Prefabs are built from code once per process and kept in the static properties below, each
    /// registered with Engine before use.
    /// </summary>
    public static class Prefabs
    {
        /// <summary>
        /// The map spans x 0 to 11 and y 0 to 7; MainScene centres its camera from these sizes and
        /// PaintMap puts the second spawn zone in the last two columns.
        /// </summary>
        public const int MapWidth = 12;
        public const int MapHeight = 8;

        /// <summary>Impassable cells of the placeholder map.</summary>
        public static readonly Vector2Int[] Walls = { new Vector2Int(5, 3), new Vector2Int(5, 4), new Vector2Int(6, 6) };

        /// <summary>
        /// Each property stays null until RegisterAll runs.
        /// </summary>
        public static GameObject Player { get; private set; }
        public static GameObject Match { get; private set; }
        public static GameObject Unit { get; private set; }
        public static GameObject BattleLayout { get; private set; }
        public static DamagePopup DamagePopup { get; private set; }

        /// <summary>Builds and registers every prefab once per process.</summary>
        public static void RegisterAll()
        {
            // Player serves as the built-once flag: once it is set, later calls return at once and
            // the same objects are reused.
            if (Player != null) return;
            Player = Register(BuildPlayer());
            Match = Register(BuildMatch());
            Unit = Register(BuildUnit());
            // Built after Unit, since the layout stores the unit prefab in its BattleInstance.
            BattleLayout = Register(BuildBattleLayout(Unit));
            var popup = Engine.CreatePrefab("DamagePopup");
            popup.AddComponent<TextMeshPro>();
            // The TextMeshPro goes on before DamagePopup, and the property keeps the DamagePopup
            // component rather than its GameObject.
            DamagePopup = Register(popup).AddComponent<DamagePopup>();
        }

        /// <summary>
        /// Returns its argument so a build call and its registration fit in one expression.
        /// </summary>
        static GameObject Register(GameObject prefab)
        {
            Engine.RegisterPrefab(prefab);
            return prefab;
        }

        static GameObject BuildPlayer()
        {
            var go = Engine.CreatePrefab("TacticsPlayer");
            // The NetworkIdentity lets Mirror spawn the object on clients.
            go.AddComponent<NetworkIdentity>();
            go.AddComponent<TacticsPlayer>();
            return go;
        }

        static GameObject BuildMatch()
        {
            var go = Engine.CreatePrefab("MatchInstance");
            go.AddComponent<NetworkIdentity>();
            go.AddComponent<MatchInstance>();
            return go;
        }

        static GameObject BuildUnit()
        {
            var go = Engine.CreatePrefab("Unit");
            // Sprite and power badge sit on child objects; SetParent with false keeps each child's
            // local position at the parent's origin.
            var visual = new GameObject("Visual");
            visual.transform.SetParent(go.transform, false);
            var badge = new GameObject("PowerBadge");
            badge.transform.SetParent(go.transform, false);

            go.AddComponent<NetworkIdentity>();
            go.AddComponent<NetworkUnit>();
            go.AddComponent<NetworkTilemapUnit>();
            go.AddComponent<UnitHealthBar>();
            var renderer = visual.AddComponent<SpriteRenderer>();
            renderer.sprite = Resources.Load<Sprite>("Units/unit");
            // The animator receives the sprite renderer created on the Visual child.
            visual.AddComponent<UnitAnimator>().Set("_spriteRenderer", renderer);
            var label = badge.AddComponent<TextMeshPro>();
            badge.AddComponent<UnitPowerBadge>().Set("_label", label);
            return go;
        }

        static GameObject BuildBattleLayout(GameObject unitPrefab)
        {
            var root = Engine.CreatePrefab("BattleLayout");
            // Four tilemaps share one Grid child: terrain data, highlights, path arrows and spawn
            // zones; MapLayout and MapGridWiring receive them by reference below.
            var grid = Child(root, "Grid");
            var data = Child(grid, "DataLayer").AddComponent<Tilemap>();
            var highlight = Child(grid, "HighlightLayer").AddComponent<Tilemap>();
            var arrow = Child(grid, "ArrowLayer").AddComponent<Tilemap>();
            var spawn = Child(grid, "SpawnZoneLayer").AddComponent<Tilemap>();

            grid.AddComponent<Grid>();
            var cells = grid.AddComponent<TilemapCellManager>();
            cells.ReachableTile = MarkerTile("Reachable");
            var tactics = grid.AddComponent<TacticsCellManager>();
            // Each of the 17 field names gets its own blank tile named after it without the
            // leading underscore, so "_arrowLeft" is filled with a tile called "arrowLeft".
            foreach (var field in new[] { "_lineHorizontal", "_lineVertical", "_curlLowerRight", "_curlUpperLeft", "_curlLowerLeft",
                "_curlUpperRight", "_arrowLeft", "_arrowRight", "_arrowUp", "_arrowDown", "_player1SpawnHighlight", "_player2SpawnHighlight",
                "_attackRangeTile", "_escapeHighlightTile", "_zocDangerHighlightTile", "_zocLockPreviewTile", "_aoePreviewTile" })
                tactics.Set(field, MarkerTile(field.TrimStart('_')));
            grid.AddComponent<UnitLookup>();

            root.AddComponent<NetworkIdentity>();
            root.AddComponent<BattleInstance>().Set("_unitPrefab", unitPrefab);
            // The match allows two players with one to four units each, and hasPvEUnits goes with
            // the two PvE spawn cells PaintMap places.
            var config = root.AddComponent<MapConfig>();
            config.mapName = "Placeholder Field";
            config.hasPvEUnits = true;
            config.maxPlayers = 2;
            config.minUnitsPerPlayer = 1;
            config.maxUnitsPerPlayer = 4;
            root.AddComponent<MapLayout>().Set("_spawnZoneLayer", spawn);
            // The Set calls chain here, filling the three layer fields of one MapGridWiring.
            root.AddComponent<MapGridWiring>().Set("_dataLayer", data).Set("_highlightLayer", highlight).Set("_arrowLayer", arrow);

            PaintMap(data, spawn);
            return root;
        }

        static void PaintMap(Tilemap data, Tilemap spawn)
        {
            // One tile instance each for ground and wall is shared by all cells of that kind.
            var ground = ScriptableObject.CreateInstance<TerrainTile>();
            ground.name = "Ground";
            var wall = ScriptableObject.CreateInstance<TerrainTile>();
            wall.name = "Wall";
            wall.movementCost = 1000f;
            // Every cell of the 12 by 8 data layer gets a tile, 96 in all; a cell listed in Walls
            // gets the wall tile with movement cost 1000, so (5, 3) is wall and (5, 2) is ground.
            for (int x = 0; x < MapWidth; x++)
                for (int y = 0; y < MapHeight; y++)
                    data.SetTile(new Vector3Int(x, y, 0), System.Array.IndexOf(Walls, new Vector2Int(x, y)) >= 0 ? wall : ground);

            var p1 = Resources.Load<SpawnZoneTile>("Tiles/spawn-p1");
            var p2 = Resources.Load<SpawnZoneTile>("Tiles/spawn-p2");
            // Rows 2 to 5 in columns 0 and 1 form player one's zone and columns 10 and 11 player
            // two's, eight cells each.
            for (int y = 2; y <= 5; y++)
            {
                spawn.SetTile(new Vector3Int(0, y, 0), p1);
                spawn.SetTile(new Vector3Int(1, y, 0), p1);
                spawn.SetTile(new Vector3Int(MapWidth - 1, y, 0), p2);
                spawn.SetTile(new Vector3Int(MapWidth - 2, y, 0), p2);
            }
            // Two single PvE spawn cells at x 8, rows 3 and 5.
            spawn.SetTile(new Vector3Int(8, 3, 0), Resources.Load<SpawnZoneTile>("Tiles/spawn-pve-vanguard"));
            spawn.SetTile(new Vector3Int(8, 5, 0), Resources.Load<SpawnZoneTile>("Tiles/spawn-pve-ranger"));
        }

        static GameObject Child(GameObject parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            return go;
        }

        static Tile MarkerTile(string name)
        {
            // A fresh Tile with no sprite is made per call, so each marker is a distinct object
            // told apart only by its name.
            var tile = ScriptableObject.CreateInstance<Tile>();
            tile.name = name;
            return tile;
        }
    }
}
