// Stand-in for UI Toolkit's VisualTreeAsset (UnityEngine.UIElements) and the UXML importer, written for this
// project's callers. `LoadFromFile(uxmlPath)` (a stand-in member: Unity imports UXML in the editor) reads a
// standard UXML file: each element's local tag name gives its type (VisualElement, Label, Button, TextField,
// Slider, ProgressBar, DropdownField, ScrollView, Image); attributes name, class, text, tooltip, picking-mode,
// enabled, style, label, value, low-value, high-value, title, choices, index; nesting; and
// `<Style src="X.uss"/>` (src relative to the uxml file) attaching a style sheet to the enclosing element.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml.Linq;

namespace UnityEngine.UIElements
{
    public class VisualTreeAsset : ScriptableObject
    {
        private XElement _root;
        private string _directory;
        private readonly Dictionary<string, StyleSheet> _sheets = new Dictionary<string, StyleSheet>();

        /// <summary>Reads a .uxml file (and the .uss files it names).</summary>
        public static VisualTreeAsset LoadFromFile(string uxmlPath)
        {
            var asset = CreateInstance<VisualTreeAsset>();
            asset.name = Path.GetFileNameWithoutExtension(uxmlPath);
            asset._directory = Path.GetDirectoryName(Path.GetFullPath(uxmlPath));
            asset._root = XDocument.Load(uxmlPath).Root;
            return asset;
        }

        /// <summary>A new tree of elements built from the asset, under a TemplateContainer.</summary>
        public TemplateContainer Instantiate()
        {
            var container = new TemplateContainer(name);
            if (_root != null) BuildChildren(_root, container);
            return container;
        }

        private void BuildChildren(XElement xml, VisualElement parent)
        {
            foreach (var child in xml.Elements())
            {
                // Only the local name is used, so the namespace prefix is ignored; a custom
                // element from any namespace becomes a plain VisualElement unless its local name
                // is one of the cases below, whereas Unity finds element types through their
                // namespace.
                string tag = child.Name.LocalName;
                if (tag == "Style")
                {
                    var sheet = LoadSheet((string)child.Attribute("src") ?? (string)child.Attribute("path"));
                    if (sheet != null) { parent.StyleSheets.Add(sheet); StyleResolver.Version++; }
                    continue;
                }
                var element = Create(tag);
                ApplyAttributes(child, element);
                parent.Add(element);
                BuildChildren(child, element);
            }
        }

        private static VisualElement Create(string tag)
        {
            switch (tag)
            {
                case "VisualElement": return new VisualElement();
                case "Label": return new Label();
                case "Button": return new Button();
                case "TextField": return new TextField();
                case "Slider": return new Slider();
                case "ProgressBar": return new ProgressBar();
                case "DropdownField": return new DropdownField();
                case "ScrollView": return new ScrollView();
                case "Image": return new Image();
                case "TemplateContainer": return new TemplateContainer();
                // Unity's UXML supports <Template> and <Instance>, but here they land in this case
                // as empty VisualElements with a warning, and their referenced trees are not
                // built.
                default:
                    Debug.LogWarning($"[UXML] unknown element <{tag}>: read as a VisualElement");
                    return new VisualElement();
            }
        }

        /// <summary>
        /// Only the attributes handled below are read, so focusable, tabindex and view-data-key,
        /// which Unity's importer applies, are silently ignored here.
        /// </summary>
        private static void ApplyAttributes(XElement xml, VisualElement e)
        {
            string Attr(string n) => (string)xml.Attribute(n);

            if (Attr("name") is string n) e.name = n;
            if (Attr("class") is string cls)
                foreach (var c in cls.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)) e.AddToClassList(c);
            if (Attr("tooltip") is string tip) e.tooltip = tip;
            if (Attr("picking-mode") is string pm && Enum.TryParse<PickingMode>(pm, true, out var mode)) e.pickingMode = mode;
            if (Attr("enabled") is string en && bool.TryParse(en, out var enabled)) e.SetEnabled(enabled);
            if (Attr("style") is string style)
                foreach (var decl in style.Split(';'))
                {
                    int colon = decl.IndexOf(':');
                    if (colon > 0) e.Inline.ApplyDeclaration(decl.Substring(0, colon).Trim().ToLowerInvariant(), decl.Substring(colon + 1).Trim());
                }
            if (e is TextElement te && Attr("text") is string text) te.text = text;

            switch (e)
            {
                case Slider s:
                    if (Attr("label") is string sl) s.label = sl;
                    if (TryFloat(Attr("low-value"), out var lo)) s.lowValue = lo;
                    if (TryFloat(Attr("high-value"), out var hi)) s.highValue = hi;
                    if (TryFloat(Attr("value"), out var sv)) s.SetValueWithoutNotify(sv);
                    break;
                case ProgressBar p:
                    if (Attr("title") is string pt) p.title = pt;
                    if (TryFloat(Attr("low-value"), out var plo)) p.lowValue = plo;
                    if (TryFloat(Attr("high-value"), out var phi)) p.highValue = phi;
                    if (TryFloat(Attr("value"), out var pv)) p.SetValueWithoutNotify(pv);
                    break;
                case DropdownField d:
                    if (Attr("label") is string dl) d.label = dl;
                    if (Attr("choices") is string ch)
                        d.choices = new List<string>(Array.ConvertAll(ch.Split(','), x => x.Trim()));
                    if (Attr("value") is string dv) d.SetValueWithoutNotify(dv);
                    else if (int.TryParse(Attr("index"), out var di) && di >= 0 && di < d.choices.Count) d.SetValueWithoutNotify(d.choices[di]);
                    break;
                case TextField t:
                    if (Attr("label") is string tl) t.label = tl;
                    if (Attr("value") is string tv) t.SetValueWithoutNotify(tv);
                    break;
            }
        }

        private static bool TryFloat(string s, out float f) =>
            float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out f);

        /// <summary>Finds a style sheet named by a Style src: relative to the uxml, or (Unity's project form,
        /// "project://database/Assets/UI/X.uss?fileID=..." or "/Assets/UI/X.uss") by its file name beside the uxml.</summary>
        private StyleSheet LoadSheet(string src)
        {
            if (string.IsNullOrEmpty(src)) return null;
            string s = Uri.UnescapeDataString(src);
            int q = s.IndexOf('?');
            if (q >= 0) s = s.Substring(0, q);
            const string project = "project://database/";
            if (s.StartsWith(project)) s = s.Substring(project.Length);

            string path = Path.Combine(_directory, s.TrimStart('/'));
            if (!File.Exists(path)) path = Path.Combine(_directory, Path.GetFileName(s));
            if (!File.Exists(path))
            {
                Debug.LogWarning($"[UXML] {name}: style sheet '{src}' not found");
                return null;
            }
            path = Path.GetFullPath(path);
            if (!_sheets.TryGetValue(path, out var sheet))
                _sheets[path] = sheet = StyleSheet.LoadFromFile(path);
            return sheet;
        }
    }
}
