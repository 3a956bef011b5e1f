// Stand-in for what the Unity player draws on the screen (its renderer), written for this project's host: the screen
// as text. First the visible UI Toolkit tree of each enabled UIDocument, one element a line indented by depth
// (type, #name or .classes, shown text, field values, progress values, dropdown choices; an element hidden by
// display:none, by opacity 0 or by visibility:hidden is left out, display:none and opacity 0 with its subtree),
// then the text OnGUI drew this frame (GUI.FrameText), then, while a battle map is shown (active tilemaps with
// tiles), a character grid of its cells with each visible sprite and world-space text at its cell and a legend of their objects.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine.Tilemaps;
using UnityEngine.UIElements;

namespace UnityEngine.StandIn
{
    internal static class ScreenRenderer
    {
        internal static string Render()
        {
            var sb = new StringBuilder();
            foreach (var doc in Documents())
            {
                var root = doc.rootVisualElement;
                if (Hidden(root)) continue;
                sb.Append('[').Append(doc.gameObject.name).Append(']').AppendLine();
                foreach (var child in root.HierarchyChildren.ToArray()) RenderElement(sb, child, 1);
            }

            if (GUI.FrameText.Count > 0)
            {
                sb.AppendLine("[OnGUI]");
                foreach (var text in GUI.FrameText)
                    foreach (var line in text.Replace("\r", "").Split('\n'))
                        sb.Append("  ").AppendLine(line);
            }

            foreach (var map in BattleMap.Shown()) map.Render(sb);
            return sb.ToString();
        }

        /// <summary>The enabled documents whose tree is on a panel, in the order they were enabled.</summary>
        internal static IEnumerable<UIDocument> Documents() =>
            UIDocument.Enabled.Where(d => d != null && d.isActiveAndEnabled && d.rootVisualElement?.panel != null).ToArray();

        /// <summary>Every element the screen shows, in screen order.</summary>
        internal static IEnumerable<VisualElement> VisibleElements()
        {
            var list = new List<VisualElement>();
            foreach (var doc in Documents())
            {
                var root = doc.rootVisualElement;
                if (!Hidden(root)) Collect(root, list);
            }
            return list;
        }

        private static void Collect(VisualElement e, List<VisualElement> list)
        {
            if (Hidden(e)) return;
            if (e.resolvedStyle.visibility == Visibility.Visible && !e.IsInternal) list.Add(e);
            foreach (var c in e.HierarchyChildren.ToArray()) Collect(c, list);
        }

        /// <summary>Hidden with its subtree: display:none or opacity 0.</summary>
        private static bool Hidden(VisualElement e)
        {
            var r = e.resolvedStyle;
            return r.display == DisplayStyle.None || r.opacity <= 0f;
        }

        private static void RenderElement(StringBuilder sb, VisualElement e, int depth)
        {
            if (Hidden(e)) return;
            bool shown = !e.IsInternal && e.resolvedStyle.visibility == Visibility.Visible;
            if (shown) sb.Append(' ', depth * 2).AppendLine(Describe(e));
            int childDepth = shown ? depth + 1 : depth;
            foreach (var child in e.HierarchyChildren.ToArray()) RenderElement(sb, child, childDepth);
        }

        private static string Describe(VisualElement e)
        {
            var sb = new StringBuilder(e.TypeName);
            if (!string.IsNullOrEmpty(e.name)) sb.Append(" #").Append(e.name);
            else foreach (var c in e.Classes) sb.Append(" .").Append(c);

            switch (e)
            {
                case TextElement t when !string.IsNullOrEmpty(t.text):
                    sb.Append(" \"").Append(OneLine(t.text)).Append('"');
                    break;
                case ProgressBar p:
                    if (!string.IsNullOrEmpty(p.title)) sb.Append(" \"").Append(OneLine(p.title)).Append('"');
                    sb.Append(' ').Append(Num(p.value)).Append('/').Append(Num(p.highValue));
                    if (p.lowValue != 0f) sb.Append(" (from ").Append(Num(p.lowValue)).Append(')');
                    break;
                case Slider s:
                    if (!string.IsNullOrEmpty(s.label)) sb.Append(" \"").Append(OneLine(s.label)).Append('"');
                    sb.Append(" = ").Append(Num(s.value)).Append(" (").Append(Num(s.lowValue)).Append("..").Append(Num(s.highValue)).Append(')');
                    break;
                case DropdownField d:
                    if (!string.IsNullOrEmpty(d.label)) sb.Append(" \"").Append(OneLine(d.label)).Append('"');
                    sb.Append(" = \"").Append(OneLine(d.value ?? "")).Append("\" {").Append(string.Join(" | ", d.choices)).Append('}');
                    break;
                case TextField f:
                    if (!string.IsNullOrEmpty(f.label)) sb.Append(" \"").Append(OneLine(f.label)).Append('"');
                    sb.Append(" = \"").Append(OneLine(f.value)).Append('"');
                    break;
                case Image i when i.sprite != null:
                    sb.Append(" sprite=").Append(i.sprite.name);
                    break;
            }
            if (!e.enabledSelf) sb.Append(" (disabled)");
            return sb.ToString();
        }

        private static string OneLine(string s) => s.Replace("\r", "").Replace("\n", " / ");

        private static string Num(float f) => f.ToString("0.##", CultureInfo.InvariantCulture);
    }

    /// <summary>The tilemaps under one Grid that have tiles: a battle map as the screen shows it.</summary>
    internal sealed class BattleMap
    {
        private readonly Transform _grid;
        private readonly List<Tilemap> _layers;   // the base layer (most tiles) first
        private readonly int _xMin, _xMax, _yMin, _yMax;

        private BattleMap(Transform grid, List<Tilemap> layers)
        {
            _grid = grid;
            _layers = layers;
            _xMin = _yMin = int.MaxValue;
            _xMax = _yMax = int.MinValue;
            foreach (var c in layers.SelectMany(Cells))
            {
                _xMin = Math.Min(_xMin, c.x); _xMax = Math.Max(_xMax, c.x);
                _yMin = Math.Min(_yMin, c.y); _yMax = Math.Max(_yMax, c.y);
            }
        }

        private static IEnumerable<Vector3Int> Cells(Tilemap t) => t.cellBounds.allPositionsWithin.Where(t.HasTile);

        /// <summary>Every battle map shown now.</summary>
        internal static List<BattleMap> Shown()
        {
            var tilemaps = Object.FindObjectsByType<Tilemap>(FindObjectsSortMode.None)
                .Where(t => t != null && t.isActiveAndEnabled && t.color.a > 0f && Cells(t).Any())
                .ToList();
            return tilemaps
                .GroupBy(t => t.transform.parent != null ? t.transform.parent : t.transform)
                .Select(g => new BattleMap(g.Key, g.OrderByDescending(t => Cells(t).Count()).ThenBy(t => t.name, StringComparer.Ordinal).ToList()))
                .OrderBy(m => m._grid.name, StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>The map the mouse commands use: the shown map under the main camera, or the first one.</summary>
        internal static BattleMap Current()
        {
            var maps = Shown();
            if (maps.Count == 0) return null;
            var cam = Camera.main;
            if (cam != null)
            {
                foreach (var m in maps)
                {
                    var c = m._layers[0].WorldToCell(cam.transform.position);
                    if (c.x >= m._xMin && c.x <= m._xMax && c.y >= m._yMin && c.y <= m._yMax) return m;
                }
            }
            return maps[0];
        }

        internal bool HasCell(Vector3Int cell) => _layers.Any(t => t.HasTile(cell));

        internal Vector3 CellCentre(Vector3Int cell) => _layers[0].GetCellCenterWorld(cell);

        internal void Render(StringBuilder sb)
        {
            var baseLayer = _layers[0];
            var layerMarks = new List<(Tilemap layer, char mark)> { (baseLayer, '.') };
            for (int i = 1; i < _layers.Count; i++) layerMarks.Add((_layers[i], (char)('a' + Math.Min(i - 1, 25))));

            // Sprites on the map, by cell.
            var byCell = new SortedDictionary<(int negY, int x), List<string>>();
            void Place(Transform t, string text)
            {
                // A sprite is drawn at the cell of the object the legend names (a health bar above a unit is the unit's);
                // a text where it floats (a damage popup is pooled far from its cell).
                var named = Named(t);
                var c = baseLayer.WorldToCell(text == null ? named.position : t.position);
                if (c.x < _xMin || c.x > _xMax || c.y < _yMin || c.y > _yMax) return;
                string name = text == null ? named.gameObject.name : $"{named.gameObject.name} \"{text}\"";
                var key = (-c.y, c.x);
                if (!byCell.TryGetValue(key, out var names)) byCell[key] = names = new List<string>();
                if (!names.Contains(name)) names.Add(name);
            }
            foreach (var sr in Object.FindObjectsByType<SpriteRenderer>(FindObjectsSortMode.None))
                if (sr != null && sr.enabled && sr.gameObject.activeInHierarchy && sr.sprite != null && sr.color.a > 0f) Place(sr.transform, null);
            // World-space text (damage popups, power badges).
            foreach (var tmp in Object.FindObjectsByType<TMPro.TextMeshPro>(FindObjectsSortMode.None))
                if (tmp != null && tmp.enabled && tmp.gameObject.activeInHierarchy && tmp.GetParsedText().Length > 0) Place(tmp.transform, tmp.GetParsedText());
            var marks = new Dictionary<(int, int), char>();
            int n = 0;
            foreach (var key in byCell.Keys) marks[key] = SpriteMark(n++);

            // The base layer's most common tile is ground ('.'); any other tile there (a wall, water) is '#'.
            var ground = Cells(baseLayer).GroupBy(baseLayer.GetTile).OrderByDescending(g => g.Count()).First().Key;
            sb.Append("[map ").Append(_grid.name).Append("] cells x ").Append(_xMin).Append("..").Append(_xMax)
              .Append(", y ").Append(_yMin).Append("..").Append(_yMax).Append("; layers: ")
              .Append(string.Join(", ", layerMarks.Select(l => $"{l.layer.name} '{l.mark}'"))).Append($", other {baseLayer.name} tiles '#'").AppendLine();

            sb.Append("     ");
            for (int x = _xMin; x <= _xMax; x++) sb.Append(x.ToString(CultureInfo.InvariantCulture).PadLeft(3));
            sb.AppendLine();
            for (int y = _yMax; y >= _yMin; y--)
            {
                sb.Append(y.ToString(CultureInfo.InvariantCulture).PadLeft(4)).Append(' ');
                for (int x = _xMin; x <= _xMax; x++)
                {
                    var cell = new Vector3Int(x, y, 0);
                    char ch = ' ';
                    if (marks.TryGetValue((-y, x), out var m)) ch = m;
                    else
                    {
                        // The top-most overlay layer with a tile here, else the base layer.
                        for (int i = layerMarks.Count - 1; i >= 0; i--)
                            if (layerMarks[i].layer.HasTile(cell)) { ch = layerMarks[i].mark; break; }
                        if (ch == '.' && baseLayer.GetTile(cell) != ground) ch = '#';
                    }
                    sb.Append("  ").Append(ch);
                }
                sb.AppendLine();
            }
            foreach (var kv in byCell)
                sb.Append("  ").Append(marks[kv.Key]).Append(" (").Append(kv.Key.x).Append(',').Append(-kv.Key.negY).Append(") ")
                  .AppendLine(string.Join(", ", kv.Value));
        }

        private static char SpriteMark(int i) =>
            i < 9 ? (char)('1' + i) : i < 9 + 26 ? (char)('A' + i - 9) : '#';

        /// <summary>The sprite's object as the legend names it: the top-most ancestor that does not hold the map too.</summary>
        private Transform Named(Transform t)
        {
            var named = t;
            while (named.parent != null && !IsUnder(_grid, named.parent)) named = named.parent;
            return named;
        }

        private static bool IsUnder(Transform t, Transform ancestor)
        {
            for (var a = t; a != null; a = a.parent)
                if (a == ancestor) return true;
            return false;
        }
    }
}
