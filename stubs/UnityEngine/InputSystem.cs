// Stand-in for UnityEngine.InputSystem (Input System package): Keyboard.current and Mouse.current driven by the host's device, written for this project's callers.
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None = 0, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl,
        Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        NumpadEnter = 77,
        F1 = 94, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public abstract class InputControl<TValue> where TValue : struct
    {
        public abstract TValue ReadValue();
    }

    public class AxisControl : InputControl<float>
    {
        internal float _value;
        public override float ReadValue() => _value;
    }

    /// <summary>A button; a press made between frames shows as wasPressedThisFrame during the next frame only.</summary>
    public class ButtonControl : AxisControl
    {
        bool _down;
        int _pressFrame = -1;
        public bool isPressed => _down;
        public bool wasPressedThisFrame => _pressFrame == Time.frameCount;
        public override float ReadValue() => _down ? 1f : 0f;
        internal void Set(bool down)
        {
            if (_down == down) return;
            _down = down;
            if (down) _pressFrame = Time.frameCount + 1;
        }
    }

    public sealed class KeyControl : ButtonControl
    {
        public Key keyCode { get; }
        internal KeyControl(Key key) { keyCode = key; }
    }

    public class Vector2Control : InputControl<Vector2>
    {
        public AxisControl x { get; } = new AxisControl();
        public AxisControl y { get; } = new AxisControl();
        public override Vector2 ReadValue() => new Vector2(x._value, y._value);
        internal void Set(Vector2 v) { x._value = v.x; y._value = v.y; }
    }

    public abstract class InputDevice
    {
    }

    public sealed class Keyboard : InputDevice
    {
        /// <summary>Always present: the typed-command device drives it.</summary>
        public static Keyboard current { get; } = new Keyboard();
        readonly Dictionary<Key, KeyControl> _keys = new Dictionary<Key, KeyControl>();

        /// <summary>
        /// Any Key value, None included, gets a control created on first use in this stub, whereas
        /// the Input System package throws ArgumentOutOfRangeException for a key outside its
        /// keyboard's key list.
        /// </summary>
        public KeyControl this[Key key] { get { if (!_keys.TryGetValue(key, out var k)) _keys[key] = k = new KeyControl(key); return k; } }
        /// <summary>Presses or releases a key (the device's seam).</summary>
        public void SetKey(Key key, bool down) => this[key].Set(down);

        public KeyControl aKey => this[Key.A];
        public KeyControl dKey => this[Key.D];
        public KeyControl hKey => this[Key.H];
        public KeyControl sKey => this[Key.S];
        public KeyControl wKey => this[Key.W];
        public KeyControl digit1Key => this[Key.Digit1];
        public KeyControl digit2Key => this[Key.Digit2];
        public KeyControl digit3Key => this[Key.Digit3];
        public KeyControl digit4Key => this[Key.Digit4];
        public KeyControl digit5Key => this[Key.Digit5];
        public KeyControl digit6Key => this[Key.Digit6];
        public KeyControl spaceKey => this[Key.Space];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl numpadEnterKey => this[Key.NumpadEnter];
        public KeyControl tabKey => this[Key.Tab];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];
        public KeyControl leftAltKey => this[Key.LeftAlt];
        public KeyControl rightAltKey => this[Key.RightAlt];
        public KeyControl f3Key => this[Key.F3];
        public KeyControl f11Key => this[Key.F11];
    }

    public sealed class Mouse : InputDevice
    {
        /// <summary>Always present: the typed-command device drives it.</summary>
        public static Mouse current { get; } = new Mouse();

        /// <summary>Screen pixels, (0,0) bottom-left.</summary>
        public Vector2Control position { get; } = new Vector2Control();
        /// <summary>
        /// Nothing in this stub writes scroll, so it always reads (0, 0), unlike the package, where
        /// it follows the mouse wheel.
        /// </summary>
        public Vector2Control scroll { get; } = new Vector2Control();
        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();
        public ButtonControl middleButton { get; } = new ButtonControl();

        public void SetPosition(Vector2 screenPosition) => position.Set(screenPosition);
        /// <summary>Button 0 left, 1 right, 2 middle.</summary>
        public void SetButton(int button, bool down)
        {
            switch (button)
            {
                case 0: leftButton.Set(down); break;
                case 1: rightButton.Set(down); break;
                case 2: middleButton.Set(down); break;
            }
        }
    }
}
