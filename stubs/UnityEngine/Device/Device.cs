// Stand-in for the player's mouse and keyboard (the Unity player reads them from the OS), written for this
// project's host: typed commands, one a line, drive the UI Toolkit documents and the Input System devices.
//   click NAME           click a visible element (ClickEvent to it and its ancestors; Button.clicked of the button)
//   type NAME TEXT       set a TextField's value (ChangeEvent<string>)
//   choose NAME VALUE    pick a DropdownField choice (or its index), or set a Slider's value
//   hover X Y            move the mouse over battle-grid cell X,Y (tilemap cell centre -> Camera.main -> screen)
//   cell X Y             the same, then press and release the left button over two frames
//   key KEY              press KEY for one frame;  hold KEY / release KEY
//   wait SECONDS         let SECONDS of game time pass
//   screen               print the screen (Device.RenderScreen)
//   quit                 stop reading commands
// After each command (`wait` and `screen` too; not `quit`) the engine runs one second of game time. NAME is an element name; failing that, the text
// a Label or Button shows (exact, then the beginning of it), or ".class"; a last number N picks the N-th match
// in screen order. Unknown commands and names are reported on standard error and the loop goes on.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace UnityEngine.StandIn
{
    public static class Device
    {
        /// <summary>Where `screen` prints (RunLoop sets it; standard output otherwise).</summary>
        public static TextWriter Output { get; set; } = Console.Out;

        /// <summary>True once `quit` was read.</summary>
        public static bool QuitRequested { get; private set; }

        /// <summary>Reads and runs commands until `quit` or the end of the input.</summary>
        public static void RunLoop(TextReader input, TextWriter screenOut)
        {
            Output = screenOut ?? Console.Out;
            string line;
            while (!QuitRequested && (line = input.ReadLine()) != null)
                Execute(line);
            Output.Flush();
        }

        /// <summary>Runs one command line, then one second of game time (except for `quit`).</summary>
        public static void Execute(string line)
        {
            line = line?.Trim();
            if (string.IsNullOrEmpty(line) || line.StartsWith("#")) return;
            int sp = line.IndexOf(' ');
            string cmd = (sp < 0 ? line : line.Substring(0, sp)).ToLowerInvariant();
            string rest = sp < 0 ? string.Empty : line.Substring(sp + 1).Trim();

            switch (cmd)
            {
                case "quit":
                case "exit":
                    QuitRequested = true;
                    return;
                case "click": Click(rest); break;
                case "type": TypeText(rest); break;
                case "choose": Choose(rest); break;
                case "hover": MoveToCell(rest, press: false); break;
                case "cell": MoveToCell(rest, press: true); break;
                case "key": PressKey(rest); break;
                case "hold": SetKey(rest, true); break;
                case "release": SetKey(rest, false); break;
                case "wait":
                    if (double.TryParse(rest, NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds) && seconds >= 0)
                        Engine.Run(seconds);
                    else
                        Say($"wait: '{rest}' is not a number of seconds");
                    break;
                case "screen":
                    Output.WriteLine($"=== screen at {Time.time:0.0}s ===");
                    Output.Write(RenderScreen());
                    Output.Flush();
                    break;
                default:
                    Say($"unknown command '{cmd}' (click, type, choose, hover, cell, key, hold, release, wait, screen, quit)");
                    break;
            }
            Engine.Run(1.0);
        }

        /// <summary>The screen as text: visible UI, OnGUI text, and the battle map while one is shown.</summary>
        public static string RenderScreen() => ScreenRenderer.Render();

        private static void Say(string message) => Console.Error.WriteLine("device: " + message);

        // ---- UI commands ----

        private static void Click(string spec)
        {
            var e = FindElement(spec, _ => true);
            if (e == null) return;
            // A click lands on the nearest element that takes the pointer.
            var target = e;
            while (target.pickingMode == PickingMode.Ignore && target.parent != null) target = target.parent;
            if (!target.enabledInHierarchy)
            {
                Say($"click: '{spec}' is disabled");
                return;
            }
            VisualElement b = target;
            while (b != null && !(b is Button)) b = b.parent;
            if (b is Button button)
            {
                try { button.RaiseClicked(); }
                catch (Exception ex) { Debug.LogException(ex); }
            }
            target.Dispatch(new ClickEvent());
        }

        private static void TypeText(string rest)
        {
            SplitNameAndValue(rest, out var name, out var text);
            var e = FindElement(name, x => x is TextField);
            if (e == null) return;
            if (!e.enabledInHierarchy) { Say($"type: '{name}' is disabled"); return; }
            ((TextField)e).value = text;
        }

        private static void Choose(string rest)
        {
            SplitNameAndValue(rest, out var name, out var value);
            var e = FindElement(name, x => x is DropdownField || x is Slider);
            if (e == null) return;
            if (!e.enabledInHierarchy) { Say($"choose: '{name}' is disabled"); return; }
            if (e is DropdownField d)
            {
                string choice = d.choices.FirstOrDefault(c => c == value)
                    ?? d.choices.FirstOrDefault(c => string.Equals(c, value, StringComparison.OrdinalIgnoreCase));
                if (choice == null && int.TryParse(value, out var index) && index >= 0 && index < d.choices.Count)
                    choice = d.choices[index];
                if (choice == null)
                {
                    Say($"choose: '{value}' is not a choice of '{name}' ({string.Join(" | ", d.choices)})");
                    return;
                }
                d.value = choice;
            }
            else if (e is Slider s)
            {
                if (!float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var f))
                {
                    Say($"choose: '{value}' is not a number for slider '{name}'");
                    return;
                }
                s.value = f;
            }
        }

        private static void SplitNameAndValue(string rest, out string name, out string value)
        {
            int sp = rest.IndexOf(' ');
            name = sp < 0 ? rest : rest.Substring(0, sp);
            value = sp < 0 ? string.Empty : rest.Substring(sp + 1);
        }

        /// <summary>Finds a visible element of an enabled document by name, shown text or .class (see the file header).</summary>
        private static VisualElement FindElement(string spec, Func<VisualElement, bool> kind)
        {
            if (string.IsNullOrEmpty(spec)) { Say("which element? (a name, a shown text or .class)"); return null; }
            var visible = ScreenRenderer.VisibleElements().Where(kind).ToList();

            var found = Match(visible, spec);
            if (found.Count > 0) return found[0];

            // "NAME N": the N-th match.
            int sp = spec.LastIndexOf(' ');
            if (sp > 0 && int.TryParse(spec.Substring(sp + 1), out var n) && n >= 1)
            {
                found = Match(visible, spec.Substring(0, sp).Trim());
                if (found.Count >= n) return found[n - 1];
                if (found.Count > 0) { Say($"only {found.Count} visible '{spec.Substring(0, sp).Trim()}'"); return null; }
            }

            Say($"no visible element '{spec}'");
            return null;
        }

        private static List<VisualElement> Match(List<VisualElement> visible, string spec)
        {
            var byName = visible.Where(e => e.name == spec).ToList();
            if (byName.Count > 0) return byName;
            if (spec.StartsWith(".") && spec.Length > 1)
            {
                var classes = spec.Substring(1).Split('.');
                return visible.Where(e => classes.All(e.ClassListContains)).ToList();
            }
            var byText = visible.Where(e => e is TextElement t && t.text == spec).ToList();
            if (byText.Count > 0) return byText;
            return visible.Where(e => e is TextElement t && !string.IsNullOrEmpty(t.text) && t.text.StartsWith(spec, StringComparison.Ordinal)).ToList();
        }

        // ---- mouse over the battle grid ----

        private static void MoveToCell(string rest, bool press)
        {
            var parts = rest.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2 || !int.TryParse(parts[0], out var x) || !int.TryParse(parts[1], out var y))
            {
                Say($"{(press ? "cell" : "hover")}: give the cell as X Y");
                return;
            }
            var map = BattleMap.Current();
            if (map == null) { Say("no battle map is shown"); return; }
            var camera = Camera.main;
            if (camera == null) { Say("no camera"); return; }

            var cell = new Vector3Int(x, y, 0);
            if (!map.HasCell(cell)) Say($"cell {x},{y} is off the map (the mouse goes there anyway)");
            Vector3 world = map.CellCentre(cell);
            Vector3 screen = camera.WorldToScreenPoint(world);
            if (screen.x < 0 || screen.y < 0 || screen.x >= Screen.width || screen.y >= Screen.height)
                Say($"cell {x},{y} is outside the camera's view");

            var mouse = Mouse.current;
            mouse.SetPosition(new Vector2(screen.x, screen.y));
            if (!press) return;
            Engine.Step();
            mouse.SetButton(0, true);
            Engine.Step();
            mouse.SetButton(0, false);
            Engine.Step();
        }

        // ---- keyboard ----

        private static void PressKey(string name)
        {
            if (!TryKey(name, out var key)) return;
            Keyboard.current.SetKey(key, true);
            Engine.Step();
            Keyboard.current.SetKey(key, false);
        }

        private static void SetKey(string name, bool down)
        {
            if (TryKey(name, out var key)) Keyboard.current.SetKey(key, down);
        }

        private static readonly Dictionary<string, string> KeyAliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["esc"] = "Escape", ["return"] = "Enter", ["alt"] = "LeftAlt", ["ctrl"] = "LeftCtrl", ["control"] = "LeftCtrl",
            ["shift"] = "LeftShift", ["up"] = "UpArrow", ["down"] = "DownArrow", ["left"] = "LeftArrow", ["right"] = "RightArrow",
        };

        private static bool TryKey(string name, out Key key)
        {
            key = default;
            name = name?.Trim() ?? string.Empty;
            if (KeyAliases.TryGetValue(name, out var alias)) name = alias;
            else if (name.Length == 1 && char.IsDigit(name[0])) name = "Digit" + name;
            if (name.Length > 0 && !char.IsDigit(name[0]) && Enum.TryParse(name, true, out key) && Enum.IsDefined(typeof(Key), key))
                return true;
            Say($"unknown key '{name}'");
            return false;
        }
    }
}
