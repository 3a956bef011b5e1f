// Stand-in for UI Toolkit's runtime panel (UnityEngine.UIElements: IPanel, PanelSettings, RuntimePanelUtils,
// IVisualElementScheduler), written for this project's callers. A panel holds the roots of the UIDocuments that
// share a PanelSettings, covers the 1920x1080 screen divided by the settings' scale, answers Pick, and once a
// frame runs the work elements scheduled with schedule.Execute.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public interface IPanel
    {
        /// <summary>The top-most visible, pickable element whose box holds the point (panel coordinates), or null.</summary>
        VisualElement Pick(Vector2 point);
    }

    /// <summary>Settings shared by the documents drawn on one panel.</summary>
    public class PanelSettings : ScriptableObject
    {
        /// <summary>Multiplies the size of everything on the panel.</summary>
        public float scale = 1f;

        internal Panel Panel;

        /// <summary>Used by UIDocuments that have no PanelSettings of their own.</summary>
        internal static PanelSettings Default => _default ??= CreateInstance<PanelSettings>();
        private static PanelSettings _default;
    }

    internal sealed class Panel : IPanel
    {
        private readonly PanelSettings _settings;

        internal Panel(PanelSettings settings)
        {
            _settings = settings;
            visualTree = new VisualElement { name = "panel-root", pickingMode = PickingMode.Ignore, OwnerPanel = this };
        }

        public VisualElement visualTree { get; }

        internal float Scale => _settings != null && _settings.scale > 0f ? _settings.scale : 1f;

        internal Rect ScreenRect => new Rect(0f, 0f, Screen.width / Scale, Screen.height / Scale);

        public VisualElement Pick(Vector2 point) => PickIn(visualTree, point);

        private static VisualElement PickIn(VisualElement e, Vector2 point)
        {
            var r = e.resolvedStyle;
            if (r.display == DisplayStyle.None) return null;
            // Later children are drawn over earlier ones.
            var children = e.HierarchyChildren;
            for (int i = children.Count - 1; i >= 0; i--)
            {
                var hit = PickIn(children[i], point);
                if (hit != null) return hit;
            }
            if (e.pickingMode == PickingMode.Ignore || r.visibility == Visibility.Hidden) return null;
            return e.worldBound.Contains(point) ? e : null;
        }

        internal static Panel For(PanelSettings settings)
        {
            settings ??= PanelSettings.Default;
            return settings.Panel ??= new Panel(settings);
        }
    }

    public static class RuntimePanelUtils
    {
        /// <summary>Screen position (origin top left, pixels) to panel position (origin top left, panel units).</summary>
        public static Vector2 ScreenToPanel(IPanel panel, Vector2 screenPosition)
        {
            float scale = panel is Panel p ? p.Scale : 1f;
            return new Vector2(screenPosition.x / scale, screenPosition.y / scale);
        }
    }

    /// <summary>
    /// Empty in this stub; Unity's scheduled item also exposes element, isActive, Pause, Resume and
    /// timing methods such as Every.
    /// </summary>
    public interface IVisualElementScheduledItem
    {
    }

    public interface IVisualElementScheduler
    {
        /// <summary>Runs the action at the next panel update (once a frame, after LateUpdate) while the element is on a panel.</summary>
        IVisualElementScheduledItem Execute(Action timerUpdateEvent);
    }

    internal sealed class VisualElementScheduler : IVisualElementScheduler
    {
        private sealed class Item : IVisualElementScheduledItem
        {
            internal Action Action;
            public VisualElement element { get; internal set; }
            public bool isActive { get; internal set; }
        }

        private static readonly List<Item> Pending = new List<Item>();
        private static int _lastTickFrame = -1;
        private readonly VisualElement _element;

        internal VisualElementScheduler(VisualElement element) { _element = element; }

        public IVisualElementScheduledItem Execute(Action timerUpdateEvent)
        {
            var item = new Item { Action = timerUpdateEvent, element = _element, isActive = true };
            Pending.Add(item);
            return item;
        }

        /// <summary>Runs, once per frame, the scheduled work of elements that are on a panel; the rest waits.</summary>
        internal static void Tick(int frame)
        {
            if (frame == _lastTickFrame) return;
            _lastTickFrame = frame;
            var due = Pending.FindAll(i => i.element.panel != null);
            foreach (var item in due)
            {
                Pending.Remove(item);
                item.isActive = false;
                try { item.Action?.Invoke(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }
}
