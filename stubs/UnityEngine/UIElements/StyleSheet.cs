// Stand-in for UI Toolkit's USS style sheets (UnityEngine.UIElements.StyleSheet) and style resolution,
// written for this project's callers: a small USS reader (rules with type, #name and .class selectors,
// descendant ' ' and child '>' combinators, :root/:enabled/:disabled; other pseudo-classes never match)
// and the cascade (inline style, then matching rules by specificity and order) for the properties this
// stand-in resolves: display, visibility, opacity, width, height, left, top.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace UnityEngine.UIElements
{
    public class StyleSheet : ScriptableObject
    {
        internal sealed class Compound
        {
            internal string Type;             // null or "*" = any
            internal readonly List<string> Ids = new List<string>();
            internal readonly List<string> Classes = new List<string>();
            internal readonly List<string> Pseudo = new List<string>();
            internal char Combinator = ' ';   // how it joins the compound on its right: ' ' descendant, '>' child
        }

        internal sealed class Selector
        {
            internal readonly List<Compound> Parts = new List<Compound>(); // left to right
            internal int Specificity;
        }

        internal sealed class Rule
        {
            internal readonly List<Selector> Selectors = new List<Selector>();
            internal readonly Dictionary<string, string> Properties = new Dictionary<string, string>();
            internal int Order;
        }

        internal readonly List<Rule> Rules = new List<Rule>();
        internal string Path;

        /// <summary>Reads a .uss file.</summary>
        internal static StyleSheet LoadFromFile(string path)
        {
            // Unity builds StyleSheet assets through its USS importer and has no such loading
            // method; this stub reads the file text directly each time it is called.
            var sheet = CreateInstance<StyleSheet>();
            sheet.name = System.IO.Path.GetFileNameWithoutExtension(path);
            sheet.Path = path;
            sheet.Parse(File.ReadAllText(path));
            return sheet;
        }

        private void Parse(string text)
        {
            text = Regex.Replace(text, @"/\*.*?\*/", " ", RegexOptions.Singleline);
            int pos = 0;
            while (pos < text.Length)
            {
                int open = text.IndexOf('{', pos);
                if (open < 0) break;
                int close = text.IndexOf('}', open);
                if (close < 0) close = text.Length;
                string selectorText = text.Substring(pos, open - pos).Trim();
                string body = text.Substring(open + 1, close - open - 1);
                pos = close + 1;
                if (selectorText.StartsWith("@")) continue; // @import and the like: not used by the screens

                var rule = new Rule { Order = Rules.Count };
                foreach (var part in selectorText.Split(','))
                {
                    var sel = ParseSelector(part.Trim());
                    if (sel != null) rule.Selectors.Add(sel);
                }
                foreach (var decl in body.Split(';'))
                {
                    int colon = decl.IndexOf(':');
                    if (colon <= 0) continue;
                    string prop = decl.Substring(0, colon).Trim().ToLowerInvariant();
                    string value = decl.Substring(colon + 1).Trim();
                    if (prop.Length > 0) rule.Properties[prop] = value;
                }
                if (rule.Selectors.Count > 0) Rules.Add(rule);
            }
        }

        private static Selector ParseSelector(string text)
        {
            if (text.Length == 0) return null;
            // Put spaces around '>' so that it becomes a token of its own.
            var tokens = text.Replace(">", " > ").Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            var sel = new Selector();
            char pending = ' ';
            foreach (var tok in tokens)
            {
                if (tok == ">") { pending = '>'; continue; }
                var c = ParseCompound(tok);
                if (c == null) return null;
                c.Combinator = pending;
                pending = ' ';
                sel.Parts.Add(c);
                sel.Specificity += c.Ids.Count * 100 + (c.Classes.Count + c.Pseudo.Count) * 10 + (c.Type != null && c.Type != "*" ? 1 : 0);
            }
            return sel.Parts.Count > 0 ? sel : null;
        }

        private static Compound ParseCompound(string tok)
        {
            var c = new Compound();
            var m = Regex.Matches(tok, @"([#.:]?)([A-Za-z0-9_\-*]+)");
            int consumed = 0;
            foreach (Match x in m)
            {
                if (x.Index != consumed) return null;
                consumed += x.Length;
                string kind = x.Groups[1].Value, ident = x.Groups[2].Value;
                switch (kind)
                {
                    case "#": c.Ids.Add(ident); break;
                    case ".": c.Classes.Add(ident); break;
                    case ":": c.Pseudo.Add(ident.ToLowerInvariant()); break;
                    default: c.Type = ident; break;
                }
            }
            return consumed == tok.Length ? c : null;
        }

        internal static bool Matches(Selector sel, VisualElement e)
        {
            return MatchFrom(sel, sel.Parts.Count - 1, e);
        }

        private static bool MatchFrom(Selector sel, int index, VisualElement e)
        {
            var part = sel.Parts[index];
            if (!MatchCompound(part, e)) return false;
            if (index == 0) return true;
            if (part.Combinator == '>')
                return e.parent != null && MatchFrom(sel, index - 1, e.parent);
            for (var a = e.parent; a != null; a = a.parent)
                if (MatchFrom(sel, index - 1, a)) return true;
            return false;
        }

        private static bool MatchCompound(Compound c, VisualElement e)
        {
            if (c.Type != null && c.Type != "*" && c.Type != e.TypeName) return false;
            foreach (var id in c.Ids) if (e.name != id) return false;
            foreach (var cls in c.Classes) if (!e.ClassListContains(cls)) return false;
            foreach (var p in c.Pseudo)
            {
                switch (p)
                {
                    case "root": if (e.parent != null && e.parent.OwnerPanel == null) return false; break;
                    case "disabled": if (e.enabledInHierarchy) return false; break;
                    case "enabled": if (!e.enabledInHierarchy) return false; break;
                    // Unity matches :hover, :active, :focus, :checked and other pseudo-classes
                    // from the element's pointer, focus and checked state, but this stub has no
                    // such state, so any compound naming one of them never matches.
                    default: return false; // :hover, :active, :focus, :checked ... : no pointer state here
                }
            }
            return true;
        }
    }

    /// <summary>The values USS rules give an element, by specificity then order (nearer sheets later).</summary>
    internal static class StyleResolver
    {
        /// <summary>Bumped by every change that can change which rules match (classes, names, tree, enabled state).</summary>
        internal static int Version;

        internal static string FromSheets(VisualElement e, string property) =>
            Computed(e).TryGetValue(property, out var v) ? v : null;

        private static Dictionary<string, string> Computed(VisualElement e)
        {
            if (e.SheetCache != null && e.SheetCacheVersion == Version) return e.SheetCache;

            var chain = new List<VisualElement>();
            for (var a = e; a != null; a = a.parent) chain.Add(a);
            var best = new Dictionary<string, (string value, int spec, int sheet, int order)>();
            int sheetIndex = 0;
            for (int i = chain.Count - 1; i >= 0; i--)
            {
                foreach (var sheet in chain[i].StyleSheets)
                {
                    sheetIndex++;
                    foreach (var rule in sheet.Rules)
                    {
                        int spec = -1;
                        foreach (var sel in rule.Selectors)
                            if (sel.Specificity > spec && StyleSheet.Matches(sel, e)) spec = sel.Specificity;
                        if (spec < 0) continue;
                        foreach (var kv in rule.Properties)
                        {
                            // Later sheets and later rules win ties, so >= on the (sheet, order) walk.
                            if (!best.TryGetValue(kv.Key, out var b) || spec >= b.spec)
                                best[kv.Key] = (kv.Value, spec, sheetIndex, rule.Order);
                        }
                    }
                }
            }
            var result = new Dictionary<string, string>();
            foreach (var kv in best) result[kv.Key] = kv.Value.value;
            e.SheetCache = result;
            e.SheetCacheVersion = Version;
            return result;
        }
    }

    internal sealed class ResolvedStyle : IResolvedStyle
    {
        private readonly VisualElement _e;
        internal ResolvedStyle(VisualElement e) { _e = e; }

        public DisplayStyle display
        {
            get
            {
                var inline = _e.Inline.display;
                if (inline.keyword == StyleKeyword.Undefined) return inline.value;
                if (inline.keyword == StyleKeyword.None) return DisplayStyle.None;
                return StyleValues.TryDisplay(StyleResolver.FromSheets(_e, "display"), out var d) ? d : DisplayStyle.Flex;
            }
        }

        /// <summary>Visibility is inherited: hidden unless this element or the nearest one that sets it says visible.</summary>
        public Visibility visibility
        {
            get
            {
                for (var a = _e; a != null; a = a.parent)
                {
                    var inline = a.Inline.visibility;
                    if (inline.keyword == StyleKeyword.Undefined) return inline.value;
                    if (StyleValues.TryVisibility(StyleResolver.FromSheets(a, "visibility"), out var v)) return v;
                }
                return Visibility.Visible;
            }
        }

        public float opacity
        {
            get
            {
                var inline = _e.Inline.opacity;
                if (inline.keyword == StyleKeyword.Undefined) return inline.value;
                return StyleValues.TryFloat(StyleResolver.FromSheets(_e, "opacity"), out var f) ? f : 1f;
            }
        }

        /// <summary>
        /// Unity fills width and height from its layout pass, but here they come from Placement,
        /// which gives a zero-sized box to any element that is not absolutely positioned with
        /// enough offsets.
        /// </summary>
        public float width => Box.width;
        public float height => Box.height;

        private Rect Box => _e.worldBound;
    }

    /// <summary>
    /// Where an element is, without a layout engine: a panel's root and each UIDocument's root cover the screen;
    /// an absolutely positioned element whose parent is placed is placed from its left/right/top/bottom/width/height
    /// (px or %). Any other element (in the flex flow) has no known place: an empty box at its parent's corner,
    /// so that it holds no point.
    /// </summary>
    internal static class Placement
    {
        internal static Rect Box(VisualElement e, out bool placed)
        {
            var p = e.parent;
            if (p == null)
            {
                placed = e.OwnerPanel != null;
                return placed ? e.OwnerPanel.ScreenRect : default;
            }
            var pr = Box(p, out bool parentPlaced);
            if (p.OwnerPanel != null && parentPlaced) { placed = true; return pr; } // a document's root fills the panel
            placed = false;
            if (!parentPlaced || !string.Equals(Raw(e, "position")?.Trim(), "absolute", StringComparison.OrdinalIgnoreCase))
                return new Rect(pr.x, pr.y, 0f, 0f);
            if (!Axis(e, "left", "right", "width", pr.width, out float x, out float w)
                || !Axis(e, "top", "bottom", "height", pr.height, out float y, out float h))
                return new Rect(pr.x, pr.y, 0f, 0f);
            placed = true;
            return new Rect(pr.x + x, pr.y + y, w, h);
        }

        private static bool Axis(VisualElement e, string start, string end, string size, float parentSize, out float pos, out float len)
        {
            bool hasStart = TryLength(e, start, parentSize, out float s);
            bool hasEnd = TryLength(e, end, parentSize, out float en);
            bool hasSize = TryLength(e, size, parentSize, out float sz);
            pos = 0f; len = 0f;
            if (hasSize && hasStart) { pos = s; len = sz; return true; }
            if (hasSize && hasEnd) { pos = parentSize - en - sz; len = sz; return true; }
            if (hasStart && hasEnd) { pos = s; len = Math.Max(0f, parentSize - s - en); return true; }
            return false;
        }

        private static bool TryLength(VisualElement e, string property, float parentSize, out float value)
        {
            value = 0f;
            Length l;
            if (e.Inline.TryGet(property, out var o) && o is StyleLength sl && sl.keyword == StyleKeyword.Undefined) l = sl.value;
            else if (!StyleValues.TryLength(StyleResolver.FromSheets(e, property), out l)) return false;
            value = l.unit == LengthUnit.Percent ? parentSize * l.value / 100f : l.value;
            return true;
        }

        private static string Raw(VisualElement e, string property) =>
            e.Inline.TryGet(property, out var o) && o is string s ? s : StyleResolver.FromSheets(e, property);
    }
}
