// Stand-in for UI Toolkit's controls (UnityEngine.UIElements: TextElement, Label, Button, Image, BaseField<T>,
// TextField, Slider, ProgressBar, DropdownField, ScrollView), written for this project's callers.
// Setting a field's `value` sends ChangeEvent<T> when it changes; SetValueWithoutNotify does not.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    /// <summary>An element that shows a text.</summary>
    public class TextElement : VisualElement
    {
        public virtual string text { get; set; } = string.Empty;
    }

    public class Label : TextElement
    {
        public Label() { }
        public Label(string text) { this.text = text ?? string.Empty; }
    }

    public class Button : TextElement
    {
        /// <summary>Raised when the button is clicked (pressed and released over it while enabled).</summary>
        public event Action clicked;

        public Button() { }
        public Button(Action clickEvent) { clicked += clickEvent; }

        internal void RaiseClicked() => clicked?.Invoke();
    }

    /// <summary>Shows a sprite.</summary>
    public class Image : VisualElement
    {
        public Sprite sprite { get; set; }
    }

    /// <summary>A control with a label and a value of type T.</summary>
    public abstract class BaseField<TValueType> : VisualElement, INotifyValueChanged<TValueType>
    {
        private TValueType _value;

        public string label { get; set; }

        public virtual TValueType value
        {
            get => _value;
            set
            {
                var previous = _value;
                SetValueWithoutNotify(value);
                if (EqualityComparer<TValueType>.Default.Equals(previous, _value)) return;
                Dispatch(new ChangeEvent<TValueType> { previousValue = previous, newValue = _value });
            }
        }

        public virtual void SetValueWithoutNotify(TValueType newValue) => _value = newValue;

        internal TValueType rawValue { get => _value; set => _value = value; }
    }

    public class TextField : BaseField<string>
    {
        public TextField() { rawValue = string.Empty; }

        public override void SetValueWithoutNotify(string newValue) => base.SetValueWithoutNotify(newValue ?? string.Empty);
    }

    /// <summary>A horizontal slider; its value stays between lowValue and highValue.</summary>
    public class Slider : BaseField<float>
    {
        private float _low;
        private float _high = 10f;

        public Slider() { }

        public float lowValue
        {
            get => _low;
            set { _low = value; SetValueWithoutNotify(rawValue); }
        }

        public float highValue
        {
            get => _high;
            set { _high = value; SetValueWithoutNotify(rawValue); }
        }

        public override void SetValueWithoutNotify(float newValue)
        {
            float min = Math.Min(_low, _high), max = Math.Max(_low, _high);
            base.SetValueWithoutNotify(Math.Max(min, Math.Min(max, newValue)));
        }
    }

    /// <summary>Shows a value between lowValue and highValue as a bar, with an optional title.</summary>
    public class ProgressBar : VisualElement, INotifyValueChanged<float>
    {
        private float _value;

        public float lowValue { get; set; }
        public float highValue { get; set; } = 100f;
        public string title { get; set; }

        public float value
        {
            get => _value;
            set
            {
                if (_value.Equals(value)) return;
                var previous = _value;
                _value = value;
                Dispatch(new ChangeEvent<float> { previousValue = previous, newValue = value });
            }
        }

        public void SetValueWithoutNotify(float newValue) => _value = newValue;
    }

    /// <summary>A field whose value is picked from a list of choices.</summary>
    public class DropdownField : BaseField<string>
    {
        private List<string> _choices = new List<string>();

        public DropdownField() { }

        public List<string> choices
        {
            get => _choices;
            set => _choices = value ?? new List<string>();
        }
    }

    /// <summary>A scrollable area; elements added to it go into its content container.</summary>
    public class ScrollView : VisualElement
    {
        private readonly VisualElement _content;

        public ScrollView()
        {
            _content = new VisualElement { name = "unity-content-container", IsInternal = true };
            _content.AddToClassList("unity-scroll-view__content-container");
            HierarchyInsert(0, _content);
        }

        public override VisualElement contentContainer => _content;

        /// <summary>Brings a descendant of the content into view. The screen shows the whole content (there is no
        /// viewport to move), so this only checks the element is in the content, as Unity does.</summary>
        public void ScrollTo(VisualElement child)
        {
            if (child == null) throw new ArgumentNullException(nameof(child));
            for (var e = child.parent; e != null; e = e.parent)
                if (e == _content) return;
            throw new ArgumentException("Cannot scroll to a VisualElement that's not a child of the ScrollView content-container.");
        }
    }
}
