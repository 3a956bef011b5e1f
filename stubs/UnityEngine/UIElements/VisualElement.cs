// Stand-in for UI Toolkit's VisualElement (UnityEngine.UIElements), written for this project's callers:
// the element tree (name, class list, children, content container), inline and resolved style, enabled state,
// picking mode, tooltip, the per-element scheduler and event callbacks. There is no layout engine: an element's
// box (worldBound) comes from its px left/top/width/height styles, and a panel's root covers the whole screen.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public class VisualElement : IEventHandler
    {
        private readonly List<VisualElement> _children = new List<VisualElement>();
        private readonly List<string> _classes = new List<string>();
        private readonly Dictionary<Type, List<Delegate>> _callbacks = new Dictionary<Type, List<Delegate>>();
        private readonly InlineStyle _style = new InlineStyle();
        private VisualElement _parent;
        private bool _enabledSelf = true;
        private VisualElementScheduler _scheduler;

        /// <summary>Style sheets attached to this element; they apply to it and its descendants.</summary>
        internal readonly List<StyleSheet> StyleSheets = new List<StyleSheet>();

        /// <summary>Set on the root element of a panel.</summary>
        internal Panel OwnerPanel;

        /// <summary>True for elements a control builds for itself (a ScrollView's content container): the screen shows their children in their place.</summary>
        internal bool IsInternal;

        /// <summary>The USS values last computed for this element, valid while StyleResolver.Version is unchanged.</summary>
        internal Dictionary<string, string> SheetCache;
        internal int SheetCacheVersion = -1;

        private string _name;

        public string name
        {
            get => _name;
            set { _name = value; StyleResolver.Version++; }
        }

        public string tooltip { get; set; }

        public PickingMode pickingMode { get; set; } = PickingMode.Position;

        // ---- class list ----

        public void AddToClassList(string className)
        {
            if (string.IsNullOrEmpty(className) || _classes.Contains(className)) return;
            _classes.Add(className);
            StyleResolver.Version++;
        }

        public void RemoveFromClassList(string className)
        {
            if (_classes.Remove(className)) StyleResolver.Version++;
        }

        public bool ClassListContains(string cls) => _classes.Contains(cls);

        public void EnableInClassList(string className, bool enable)
        {
            if (enable) AddToClassList(className);
            else RemoveFromClassList(className);
        }

        internal IReadOnlyList<string> Classes => _classes;

        // ---- tree ----

        /// <summary>The element children are added to; for most elements the element itself.</summary>
        public virtual VisualElement contentContainer => this;

        /// <summary>The element this one sits in (its place in the real tree).</summary>
        public VisualElement parent => _parent;

        /// <summary>The children of the content container.</summary>
        public int childCount => contentContainer == this ? _children.Count : contentContainer.childCount;

        public void Add(VisualElement child)
        {
            if (contentContainer == this) HierarchyInsert(_children.Count, child);
            else contentContainer.Add(child);
        }

        public void Insert(int index, VisualElement element)
        {
            if (contentContainer == this) HierarchyInsert(index, element);
            else contentContainer.Insert(index, element);
        }

        public void Clear()
        {
            if (contentContainer != this) { contentContainer.Clear(); return; }
            foreach (var c in _children) c._parent = null;
            _children.Clear();
            StyleResolver.Version++;
        }

        public void RemoveFromHierarchy()
        {
            if (_parent == null) return;
            _parent._children.Remove(this);
            _parent = null;
            StyleResolver.Version++;
        }

        /// <summary>Moves the element to the end of its parent's children, so it is drawn over its siblings.</summary>
        public void BringToFront()
        {
            if (_parent == null) return;
            var siblings = _parent._children;
            siblings.Remove(this);
            siblings.Add(this);
        }

        /// <summary>Adds a child to this element itself, not to its content container.</summary>
        internal void HierarchyInsert(int index, VisualElement child)
        {
            if (child == null) throw new ArgumentNullException(nameof(child));
            if (child == this) throw new ArgumentException("Cannot add an element to itself");
            for (var a = this; a != null; a = a._parent)
                if (a == child) throw new ArgumentException("Cannot add an ancestor as a child");
            if (child._parent == this)
            {
                int old = _children.IndexOf(child);
                _children.RemoveAt(old);
                if (old < index) index--;
            }
            else
            {
                child.RemoveFromHierarchy();
            }
            _children.Insert(Math.Max(0, Math.Min(index, _children.Count)), child);
            child._parent = this;
            StyleResolver.Version++;
        }

        /// <summary>The real children (including a control's own inner elements).</summary>
        internal IReadOnlyList<VisualElement> HierarchyChildren => _children;

        /// <summary>The panel this element is shown in, or null when it is not attached to one.</summary>
        public IPanel panel
        {
            get
            {
                var e = this;
                while (e._parent != null) e = e._parent;
                return e.OwnerPanel;
            }
        }

        // ---- enabled state ----

        public bool enabledSelf => _enabledSelf;

        /// <summary>False when this element or one of its ancestors is disabled.</summary>
        public bool enabledInHierarchy
        {
            get
            {
                for (var e = this; e != null; e = e._parent)
                    if (!e._enabledSelf) return false;
                return true;
            }
        }

        public void SetEnabled(bool value)
        {
            if (_enabledSelf == value) return;
            _enabledSelf = value;
            StyleResolver.Version++;
        }

        // ---- style ----

        public IStyle style => _style;

        internal InlineStyle Inline => _style;

        public IResolvedStyle resolvedStyle => new ResolvedStyle(this);

        /// <summary>The element's box in panel coordinates (see Placement: there is no layout engine).</summary>
        public Rect worldBound => Placement.Box(this, out _);

        /// <summary>The type name USS type selectors match (the class name).</summary>
        internal virtual string TypeName => GetType().Name;

        // ---- scheduler ----

        public IVisualElementScheduler schedule => _scheduler ??= new VisualElementScheduler(this);

        // ---- events ----

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback) where TEventType : EventBase<TEventType>, new()
        {
            if (callback == null) return;
            if (!_callbacks.TryGetValue(typeof(TEventType), out var list))
                _callbacks[typeof(TEventType)] = list = new List<Delegate>();
            if (!list.Contains(callback)) list.Add(callback);
        }

        public void UnregisterCallback<TEventType>(EventCallback<TEventType> callback) where TEventType : EventBase<TEventType>, new()
        {
            if (callback != null && _callbacks.TryGetValue(typeof(TEventType), out var list))
                list.Remove(callback);
        }

        /// <summary>Sends an event to this element and, if it bubbles, to each ancestor in turn.</summary>
        internal void Dispatch(EventBase evt)
        {
            evt.target = this;
            for (var e = this; e != null; e = evt.Bubbles ? e._parent : null)
            {
                evt.currentTarget = e;
                if (!e._callbacks.TryGetValue(evt.EventType, out var list) || list.Count == 0) continue;
                foreach (var cb in list.ToArray())
                {
                    // As in Unity, an exception in one callback is logged and the others still run.
                    try { evt.Invoke(cb); }
                    catch (Exception ex) { Debug.LogException(ex); }
                }
            }
            evt.currentTarget = null;
        }

        public override string ToString()
        {
            var s = TypeName;
            if (!string.IsNullOrEmpty(name)) s += " #" + name;
            foreach (var c in _classes) s += " ." + c;
            return s;
        }
    }

    /// <summary>The root element a UIDocument's tree is cloned into.</summary>
    public class TemplateContainer : VisualElement
    {
        public TemplateContainer() { }
        public TemplateContainer(string templateId) { name = templateId; }
    }
}
