// Stand-in for UnityEngine.Grid and UnityEngine.Tilemaps (Tilemap, TileBase, Tile, TileData, ITilemap, TileFlags) (Unity engine), written for this project's callers.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Tilemaps;

namespace UnityEngine
{
    /// <summary>A rectangular grid: cell (x,y) starts at transform.position + (x*cellSize.x, y*cellSize.y).</summary>
    public class GridLayout : Behaviour
    {
        [SerializeField] Vector3 m_CellSize = new Vector3(1, 1, 0);
        [SerializeField] Vector3 m_CellGap;

        /// <summary>The grid whose cell size applies: a Grid in the parents, else this layout.</summary>
        internal GridLayout Layout => this is Grid ? this : GetComponentInParent<Grid>(true) ?? (GridLayout)this;
        Vector3 Step { get { var l = Layout; return l.m_CellSize + l.m_CellGap; } }

        /// <summary>World position of the cell's lower-left corner.</summary>
        public Vector3 CellToWorld(Vector3Int cell)
        {
            var s = Step;
            return transform.TransformPoint(new Vector3(cell.x * s.x, cell.y * s.y, cell.z * s.z));
        }
        public Vector3Int WorldToCell(Vector3 world)
        {
            var s = Step;
            var l = transform.InverseTransformPoint(world);
            return new Vector3Int(Mathf.FloorToInt(s.x != 0 ? l.x / s.x : 0), Mathf.FloorToInt(s.y != 0 ? l.y / s.y : 0), Mathf.FloorToInt(s.z != 0 ? l.z / s.z : 0));
        }
        public Vector3 GetCellCenterWorld(Vector3Int cell)
        {
            var c = Layout.m_CellSize;
            return transform.TransformPoint(transform.InverseTransformPoint(CellToWorld(cell)) + new Vector3(c.x / 2f, c.y / 2f, 0));
        }
    }

    public sealed class Grid : GridLayout { }
}

namespace UnityEngine.Tilemaps
{
    [Flags]
    public enum TileFlags { None = 0, LockColor = 1, LockTransform = 2, InstantiateGameObjectRuntimeOnly = 4, KeepGameObjectRuntimeOnly = 8, LockAll = 3 }

    public struct TileData
    {
        public Sprite sprite;
        public Color color;
        public TileFlags flags;
        public GameObject gameObject;
    }

    /// <summary>The tilemap as a tile sees it in GetTileData.</summary>
    public class ITilemap
    {
        /// <summary>
        /// This stub's ITilemap ignores the map and offers nothing to read, whereas Unity's
        /// ITilemap lets a tile query the tilemap it is being placed on.
        /// </summary>
        internal ITilemap(Tilemap map) { }
    }

    public abstract class TileBase : ScriptableObject
    {
        public virtual void GetTileData(Vector3Int position, ITilemap tilemap, ref TileData tileData) { }
    }

    /// <summary>A tile with a sprite and a colour; flags default to LockColor as in Unity.</summary>
    public class Tile : TileBase
    {
        public Sprite sprite;
        public Color color = Color.white;
        public TileFlags flags = TileFlags.LockColor;
        public GameObject gameObject;

        public override void GetTileData(Vector3Int position, ITilemap tilemap, ref TileData tileData)
        {
            tileData.sprite = sprite;
            tileData.color = color;
            tileData.flags = flags;
            tileData.gameObject = gameObject;
        }
    }

    /// <summary>Tiles by cell. Each placed tile's flags/colour start from its TileData; SetColor needs the cell's LockColor flag cleared.</summary>
    public sealed class Tilemap : GridLayout
    {
        sealed class Cell { public TileBase Tile; public TileFlags Flags; public Color Color = Color.white; }
        Dictionary<Vector3Int, Cell> _cells = new Dictionary<Vector3Int, Cell>();
        BoundsInt _bounds;
        [SerializeField] Color m_Color = Color.white;

        public Color color { get => m_Color; set => m_Color = value; }
        public BoundsInt cellBounds => _bounds;

        internal override void CopyEngineState(Component source, Func<Object, Object> map)
        {
            var s = (Tilemap)source;
            _cells = s._cells.ToDictionary(kv => kv.Key, kv => new Cell { Tile = kv.Value.Tile, Flags = kv.Value.Flags, Color = kv.Value.Color });
            _bounds = s._bounds;
        }

        public TileBase GetTile(Vector3Int position) => _cells.TryGetValue(position, out var c) ? c.Tile : null;
        public T GetTile<T>(Vector3Int position) where T : TileBase => GetTile(position) as T;
        public bool HasTile(Vector3Int position) => _cells.ContainsKey(position);

        public void SetTile(Vector3Int position, TileBase tile)
        {
            if (tile == null) { _cells.Remove(position); return; }
            var data = new TileData { color = Color.white };
            tile.GetTileData(position, new ITilemap(this), ref data);
            // Only the TileData's flags and colour are kept for the cell. Its sprite and
            // gameObject are dropped, whereas Unity draws that sprite and can instantiate that
            // gameObject for the cell.
            _cells[position] = new Cell { Tile = tile, Flags = data.flags, Color = data.color };
            Grow(position);
        }
        public void ClearAllTiles() { _cells.Clear(); _bounds = default; }

        void Grow(Vector3Int p)
        {
            if (_bounds.size.x == 0 || _bounds.size.y == 0)
            {
                _bounds = new BoundsInt(p, new Vector3Int(1, 1, 1));
                return;
            }
            var min = new Vector3Int(Math.Min(_bounds.xMin, p.x), Math.Min(_bounds.yMin, p.y), Math.Min(_bounds.zMin, p.z));
            var max = new Vector3Int(Math.Max(_bounds.xMax, p.x + 1), Math.Max(_bounds.yMax, p.y + 1), Math.Max(_bounds.zMax, p.z + 1));
            _bounds = new BoundsInt(min, max - min);
        }
        /// <summary>Shrinks cellBounds to the cells that hold tiles.</summary>
        public void CompressBounds()
        {
            _bounds = default;
            foreach (var p in _cells.Keys) Grow(p);
        }

        public void SetTileFlags(Vector3Int position, TileFlags flags) { if (_cells.TryGetValue(position, out var c)) c.Flags = flags; }
        public Color GetColor(Vector3Int position) => _cells.TryGetValue(position, out var c) ? c.Color : Color.white;
        public void SetColor(Vector3Int position, Color color)
        {
            if (_cells.TryGetValue(position, out var c) && (c.Flags & TileFlags.LockColor) == 0) c.Color = color;
        }
    }
}
