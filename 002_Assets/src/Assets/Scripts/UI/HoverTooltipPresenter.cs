/*
 * Shows one floating text tooltip inside a UI Toolkit root and keeps it near the pointer. Attach
 * wires enter and leave callbacks on an element; entering asks a text provider and calls Show, and
 * leaving calls Hide. Show tracks a single active target and listens to its mouse moves, so only
 * one element drives positioning at a time. Position converts the pointer into root-relative
 * coordinates and clamps the box inside the root.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace TacticsGame.UI
{
    public sealed class HoverTooltipPresenter
    {
        private readonly VisualElement _root;
        private readonly VisualElement _tooltip;
        private readonly Label _label;
        private VisualElement _activeTarget;

        public HoverTooltipPresenter(VisualElement root, string ussClass = "ability-tooltip")
        {
            if (root == null) throw new ArgumentNullException(nameof(root));
            _root = root;

            _tooltip = new VisualElement { name = ussClass };
            _tooltip.AddToClassList(ussClass);
            _tooltip.AddToClassList("hidden");
            // The tooltip and its label both ignore picking, so they never receive pointer events
            // themselves.
            _tooltip.pickingMode = PickingMode.Ignore;

            _label = new Label();
            _label.AddToClassList(ussClass + "-text");
            _label.pickingMode = PickingMode.Ignore;
            _tooltip.Add(_label);

            _root.Add(_tooltip);
        }

        public void Attach(VisualElement target, Func<string> textProvider)
        {
            if (target == null || textProvider == null) return;

            target.RegisterCallback<MouseEnterEvent>(_ =>
            {
                var text = textProvider();
                // A null or empty provider result suppresses the tooltip for this hover instead of
                // showing an empty box.
                if (string.IsNullOrEmpty(text)) return;
                Show(target, text);
            });
            target.RegisterCallback<MouseLeaveEvent>(_ => Hide());
        }

        public void Show(VisualElement target, string text)
        {
            if (target == null || string.IsNullOrEmpty(text)) return;

            _label.text = text;
            _tooltip.RemoveFromClassList("hidden");
            _tooltip.BringToFront();

            // Moving from one element to another drops the old move listener, so only the current
            // target repositions the tooltip.
            if (_activeTarget != null && _activeTarget != target)
                _activeTarget.UnregisterCallback<MouseMoveEvent>(OnMouseMove);

            _activeTarget = target;
            target.RegisterCallback<MouseMoveEvent>(OnMouseMove);
            Position(target.worldBound.center);
        }

        public void Hide()
        {
            if (_activeTarget != null)
            {
                _activeTarget.UnregisterCallback<MouseMoveEvent>(OnMouseMove);
                _activeTarget = null;
            }
            _tooltip.AddToClassList("hidden");
        }

        private void OnMouseMove(MouseMoveEvent evt) => Position(evt.mousePosition);

        private void Position(Vector2 mousePos)
        {
            // Deferred through the element's scheduler, so the size and root bounds are read when
            // the callback runs, not at call time.
            _tooltip.schedule.Execute(() =>
            {
                var rootRect = _root.worldBound;
                float tw = _tooltip.resolvedStyle.width;
                float th = _tooltip.resolvedStyle.height;
                // Centers the box horizontally and sits it 16 above the pointer; e.g. pointer x
                // 500, root x 100 and width 200 give 300, which is then kept 8 from the left and
                // right root edges and 8 from the top.
                float x = mousePos.x - rootRect.x - tw / 2f;
                float y = mousePos.y - rootRect.y - th - 16f;
                x = Mathf.Max(8, Mathf.Min(x, rootRect.width - tw - 8));
                y = Mathf.Max(8, y);
                _tooltip.style.left = x;
                _tooltip.style.top = y;
            });
        }
    }
}
