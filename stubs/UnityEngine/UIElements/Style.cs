// Stand-in for UI Toolkit's style types (UnityEngine.UIElements: IStyle, IResolvedStyle, StyleLength, StyleFloat,
// StyleColor, StyleEnum<T>, StyleBackground, Length, StyleKeyword, DisplayStyle, Visibility, Align, PickingMode),
// written for this project's callers. Inline styles set from code (or from a UXML `style` attribute) win over USS rules.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    /// <summary>How a style value is given: Undefined means "the value field holds it", Null means "not set inline".</summary>
    public enum StyleKeyword { Undefined, Null, Auto, None, Initial }

    public enum DisplayStyle { Flex, None }

    public enum Visibility { Visible, Hidden }

    public enum Align { Auto, FlexStart, Center, FlexEnd, Stretch }

    public enum PickingMode { Position, Ignore }

    public enum LengthUnit { Pixel, Percent }

    public struct Length : IEquatable<Length>
    {
        public float value;
        public LengthUnit unit;

        public Length(float value) : this(value, LengthUnit.Pixel) { }
        public Length(float value, LengthUnit unit) { this.value = value; this.unit = unit; }

        public bool Equals(Length other) => value.Equals(other.value) && unit == other.unit;
        public override bool Equals(object obj) => obj is Length l && Equals(l);
        public override int GetHashCode() => HashCode.Combine(value, unit);
        public override string ToString() => unit == LengthUnit.Percent ? value + "%" : value + "px";
    }

    public struct StyleLength : IEquatable<StyleLength>
    {
        private Length _value;
        private StyleKeyword _keyword;

        public StyleLength(float value) : this(new Length(value)) { }
        public StyleLength(Length value) { _value = value; _keyword = StyleKeyword.Undefined; }
        public StyleLength(StyleKeyword keyword) { _value = default; _keyword = keyword; }

        public Length value { get => _value; set { _value = value; _keyword = StyleKeyword.Undefined; } }
        public StyleKeyword keyword { get => _keyword; set => _keyword = value; }

        public static implicit operator StyleLength(float value) => new StyleLength(value);

        public bool Equals(StyleLength other) => _keyword == other._keyword && _value.Equals(other._value);
        public override bool Equals(object obj) => obj is StyleLength s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(_value, _keyword);
        public override string ToString() => _keyword == StyleKeyword.Undefined ? _value.ToString() : _keyword.ToString();
    }

    public struct StyleFloat : IEquatable<StyleFloat>
    {
        private float _value;
        private StyleKeyword _keyword;

        public StyleFloat(float value) { _value = value; _keyword = StyleKeyword.Undefined; }
        public StyleFloat(StyleKeyword keyword) { _value = 0f; _keyword = keyword; }

        public float value { get => _value; set { _value = value; _keyword = StyleKeyword.Undefined; } }
        public StyleKeyword keyword { get => _keyword; set => _keyword = value; }

        public static implicit operator StyleFloat(float value) => new StyleFloat(value);

        public bool Equals(StyleFloat other) => _keyword == other._keyword && _value.Equals(other._value);
        public override bool Equals(object obj) => obj is StyleFloat s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(_value, _keyword);
        public override string ToString() => _keyword == StyleKeyword.Undefined ? _value.ToString() : _keyword.ToString();
    }

    public struct StyleColor : IEquatable<StyleColor>
    {
        private Color _value;
        private StyleKeyword _keyword;

        public StyleColor(Color value) { _value = value; _keyword = StyleKeyword.Undefined; }
        public StyleColor(StyleKeyword keyword) { _value = default; _keyword = keyword; }

        /// <summary>
        /// Unlike Unity's StyleColor, this stub has no value property, so a colour stored here can
        /// only be compared or checked by keyword, not read back as a Color.
        /// </summary>
        public StyleKeyword keyword { get => _keyword; set => _keyword = value; }

        public static implicit operator StyleColor(Color value) => new StyleColor(value);

        public bool Equals(StyleColor other) => _keyword == other._keyword && _value.Equals(other._value);
        public override bool Equals(object obj) => obj is StyleColor s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(_value, _keyword);
    }

    public struct StyleEnum<T> : IEquatable<StyleEnum<T>> where T : struct, IConvertible
    {
        private T _value;
        private StyleKeyword _keyword;

        public StyleEnum(T value) { _value = value; _keyword = StyleKeyword.Undefined; }
        public StyleEnum(StyleKeyword keyword) { _value = default; _keyword = keyword; }

        public T value { get => _value; set { _value = value; _keyword = StyleKeyword.Undefined; } }
        public StyleKeyword keyword { get => _keyword; set => _keyword = value; }

        public static implicit operator StyleEnum<T>(T value) => new StyleEnum<T>(value);
        public static bool operator ==(StyleEnum<T> a, StyleEnum<T> b) => a.Equals(b);
        public static bool operator !=(StyleEnum<T> a, StyleEnum<T> b) => !a.Equals(b);

        public bool Equals(StyleEnum<T> other) => _keyword == other._keyword && EqualityComparer<T>.Default.Equals(_value, other._value);
        public override bool Equals(object obj) => obj is StyleEnum<T> s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(_value, _keyword);
        public override string ToString() => _keyword == StyleKeyword.Undefined ? _value.ToString() : _keyword.ToString();
    }

    /// <summary>A background image: here a sprite.</summary>
    public struct Background : IEquatable<Background>
    {
        public Sprite sprite { get; set; }

        public static Background FromSprite(Sprite s) => new Background { sprite = s };

        public bool Equals(Background other) => ReferenceEquals(sprite, other.sprite);
        public override bool Equals(object obj) => obj is Background b && Equals(b);
        public override int GetHashCode() => sprite is null ? 0 : sprite.GetHashCode();
    }

    public struct StyleBackground : IEquatable<StyleBackground>
    {
        private Background _value;
        private StyleKeyword _keyword;

        public StyleBackground(Sprite v) { _value = Background.FromSprite(v); _keyword = StyleKeyword.Undefined; }
        public StyleBackground(StyleKeyword keyword) { _value = default; _keyword = keyword; }

        /// <summary>
        /// Unity's StyleBackground also exposes its Background through a value property. This stub
        /// has none, so the sprite can't be read back from the style.
        /// </summary>
        public StyleKeyword keyword { get => _keyword; set => _keyword = value; }

        public bool Equals(StyleBackground other) => _keyword == other._keyword && _value.Equals(other._value);
        public override bool Equals(object obj) => obj is StyleBackground s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(_value, _keyword);
    }

    /// <summary>The inline style of an element (<see cref="VisualElement.style"/>).</summary>
    public interface IStyle
    {
        /// <summary>
        /// This stub's IStyle holds only these properties. Unity's also has visibility, width,
        /// height, position, right, bottom and many more, so code setting those through the style
        /// property won't compile against this stub.
        /// </summary>
        StyleEnum<DisplayStyle> display { get; set; }
        StyleFloat opacity { get; set; }
        StyleLength left { get; set; }
        StyleLength top { get; set; }
        StyleLength marginLeft { get; set; }
        StyleLength marginTop { get; set; }
        StyleLength marginRight { get; set; }
        StyleLength marginBottom { get; set; }
        StyleLength fontSize { get; set; }
        StyleColor color { get; set; }
        StyleColor backgroundColor { get; set; }
        StyleBackground backgroundImage { get; set; }
        StyleEnum<Align> alignSelf { get; set; }
        StyleEnum<TextAnchor> unityTextAlign { get; set; }
        StyleLength borderTopLeftRadius { get; set; }
        StyleLength borderTopRightRadius { get; set; }
        StyleLength borderBottomLeftRadius { get; set; }
        StyleLength borderBottomRightRadius { get; set; }
    }

    /// <summary>The style values in effect after inline style and USS rules (sizes and offsets from Placement: no layout engine).</summary>
    public interface IResolvedStyle
    {
        DisplayStyle display { get; }
        Visibility visibility { get; }
        float opacity { get; }
        float width { get; }
        float height { get; }
    }

    /// <summary>Inline style storage: a value per USS property name; an absent entry reads as keyword Null.</summary>
    internal sealed class InlineStyle : IStyle
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        internal bool TryGet(string property, out object value) => _values.TryGetValue(property, out value);

        private T Get<T>(string property, T unset) => _values.TryGetValue(property, out var v) ? (T)v : unset;

        private void Set(string property, object value, StyleKeyword keyword)
        {
            if (keyword == StyleKeyword.Null) _values.Remove(property);
            else _values[property] = value;
        }

        public StyleEnum<DisplayStyle> display { get => Get("display", new StyleEnum<DisplayStyle>(StyleKeyword.Null)); set => Set("display", value, value.keyword); }
        public StyleEnum<Visibility> visibility { get => Get("visibility", new StyleEnum<Visibility>(StyleKeyword.Null)); set => Set("visibility", value, value.keyword); }
        public StyleFloat opacity { get => Get("opacity", new StyleFloat(StyleKeyword.Null)); set => Set("opacity", value, value.keyword); }
        public StyleLength left { get => Len("left"); set => Set("left", value, value.keyword); }
        public StyleLength top { get => Len("top"); set => Set("top", value, value.keyword); }
        public StyleLength marginLeft { get => Len("margin-left"); set => Set("margin-left", value, value.keyword); }
        public StyleLength marginTop { get => Len("margin-top"); set => Set("margin-top", value, value.keyword); }
        public StyleLength marginRight { get => Len("margin-right"); set => Set("margin-right", value, value.keyword); }
        public StyleLength marginBottom { get => Len("margin-bottom"); set => Set("margin-bottom", value, value.keyword); }
        public StyleLength fontSize { get => Len("font-size"); set => Set("font-size", value, value.keyword); }
        public StyleColor color { get => Get("color", new StyleColor(StyleKeyword.Null)); set => Set("color", value, value.keyword); }
        public StyleColor backgroundColor { get => Get("background-color", new StyleColor(StyleKeyword.Null)); set => Set("background-color", value, value.keyword); }
        public StyleBackground backgroundImage { get => Get("background-image", new StyleBackground(StyleKeyword.Null)); set => Set("background-image", value, value.keyword); }
        public StyleEnum<Align> alignSelf { get => Get("align-self", new StyleEnum<Align>(StyleKeyword.Null)); set => Set("align-self", value, value.keyword); }
        public StyleEnum<TextAnchor> unityTextAlign { get => Get("-unity-text-align", new StyleEnum<TextAnchor>(StyleKeyword.Null)); set => Set("-unity-text-align", value, value.keyword); }
        public StyleLength borderTopLeftRadius { get => Len("border-top-left-radius"); set => Set("border-top-left-radius", value, value.keyword); }
        public StyleLength borderTopRightRadius { get => Len("border-top-right-radius"); set => Set("border-top-right-radius", value, value.keyword); }
        public StyleLength borderBottomLeftRadius { get => Len("border-bottom-left-radius"); set => Set("border-bottom-left-radius", value, value.keyword); }
        public StyleLength borderBottomRightRadius { get => Len("border-bottom-right-radius"); set => Set("border-bottom-right-radius", value, value.keyword); }

        private StyleLength Len(string property) => Get(property, new StyleLength(StyleKeyword.Null));

        /// <summary>Applies a `style="..."` declaration from UXML (the properties this stand-in resolves).</summary>
        internal void ApplyDeclaration(string property, string value)
        {
            // Only the properties listed here are applied. Any other property, such as color or
            // background-color, is silently ignored, and so is a value that fails to parse.
            // Unity's UXML inline styles apply every USS property. The width, height, right,
            // bottom and position entries are stored but are not reachable through IStyle.
            switch (property)
            {
                case "display":
                    if (StyleValues.TryDisplay(value, out var d)) display = d;
                    break;
                case "visibility":
                    if (StyleValues.TryVisibility(value, out var v)) visibility = v;
                    break;
                case "opacity":
                    if (StyleValues.TryFloat(value, out var o)) opacity = o;
                    break;
                case "position":
                    _values["position"] = value.Trim();
                    break;
                case "width": case "height": case "left": case "top": case "right": case "bottom":
                case "margin-left": case "margin-top": case "margin-right": case "margin-bottom": case "font-size":
                    if (StyleValues.TryLength(value, out var l)) Set(property, new StyleLength(l), StyleKeyword.Undefined);
                    break;
            }
        }
    }

    /// <summary>Parsing of USS property values shared by the USS reader, UXML inline styles and the resolver.</summary>
    internal static class StyleValues
    {
        internal static bool TryDisplay(string s, out DisplayStyle d)
        {
            s = s?.Trim().ToLowerInvariant();
            if (s == "none") { d = DisplayStyle.None; return true; }
            if (s == "flex") { d = DisplayStyle.Flex; return true; }
            d = DisplayStyle.Flex;
            return false;
        }

        internal static bool TryVisibility(string s, out Visibility v)
        {
            s = s?.Trim().ToLowerInvariant();
            if (s == "hidden") { v = Visibility.Hidden; return true; }
            if (s == "visible") { v = Visibility.Visible; return true; }
            v = Visibility.Visible;
            return false;
        }

        internal static bool TryFloat(string s, out float f) =>
            float.TryParse(s?.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out f);

        /// <summary>
        /// Only plain numbers with an optional px or % suffix parse. For example, " 12PX " gives 12
        /// pixels and "50%" gives 50 percent, but "auto" fails and leaves the property unset,
        /// whereas USS accepts auto for lengths.
        /// </summary>
        internal static bool TryLength(string s, out Length l)
        {
            l = default;
            if (s == null) return false;
            s = s.Trim().ToLowerInvariant();
            var unit = LengthUnit.Pixel;
            if (s.EndsWith("px")) s = s.Substring(0, s.Length - 2);
            else if (s.EndsWith("%")) { s = s.Substring(0, s.Length - 1); unit = LengthUnit.Percent; }
            if (!TryFloat(s, out var f)) return false;
            l = new Length(f, unit);
            return true;
        }
    }
}
