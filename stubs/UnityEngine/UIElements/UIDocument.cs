// Stand-in for UI Toolkit's UIDocument component (UnityEngine.UIElements), written for this project's callers.
// When the component is enabled it builds rootVisualElement afresh from visualTreeAsset and puts it on the panel
// of its PanelSettings; when disabled it takes it off the panel. Setting visualTreeAsset or panelSettings while
// enabled rebuilds / moves the tree, as in Unity. Once a frame (LateUpdate) the panels run scheduled work.
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public class UIDocument : MonoBehaviour
    {
        [SerializeField] private VisualTreeAsset _visualTreeAsset;
        [SerializeField] private PanelSettings _panelSettings;
        private TemplateContainer _root;
        private Panel _panel;

        /// <summary>The enabled documents, in the order they were enabled (the order the screen and the device use).</summary>
        internal static readonly List<UIDocument> Enabled = new List<UIDocument>();

        public VisualTreeAsset visualTreeAsset
        {
            get => _visualTreeAsset;
            set
            {
                _visualTreeAsset = value;
                if (_panel != null) Rebuild();
            }
        }

        /// <summary>The panel settings the document is drawn with: its own, or the settings shared by documents that have none.</summary>
        public PanelSettings panelSettings
        {
            get => _panelSettings != null ? _panelSettings : PanelSettings.Default;
            set
            {
                _panelSettings = value;
                if (_panel == null) return;
                Detach();
                Attach();
            }
        }

        /// <summary>The root of the document's elements (null before the component was first enabled).</summary>
        public VisualElement rootVisualElement => _root;

        private void OnEnable()
        {
            Rebuild();
            if (!Enabled.Contains(this)) Enabled.Add(this);
        }

        private void OnDisable()
        {
            Detach();
            Enabled.Remove(this);
        }

        private void LateUpdate() => VisualElementScheduler.Tick(Time.frameCount);

        private void Rebuild()
        {
            Detach();
            _root = _visualTreeAsset != null ? _visualTreeAsset.Instantiate() : new TemplateContainer();
            _root.name = gameObject.name + "-container";
            _root.pickingMode = PickingMode.Ignore;
            Attach();
        }

        private void Attach()
        {
            _panel = Panel.For(_panelSettings);
            _panel.visualTree.Add(_root);
        }

        private void Detach()
        {
            _root?.RemoveFromHierarchy();
            _panel = null;
        }
    }
}
