// Stand-in for UnityEngine.GameObject (Unity engine): components, activation, life cycle hooks, written for this project's callers.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();
        internal Transform _transform;
        internal bool _activeSelf = true;
        internal bool _isAsset;              // a prefab: never in the scene, no life cycle
        internal bool _dontDestroyOnLoad;    // meaningful on roots
        internal bool _pendingDestroy;

        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            _name = name ?? "";
            bool rect = Array.Exists(components, t => t == typeof(RectTransform));
            _transform = rect ? new RectTransform() : new Transform();
            _transform._gameObject = this;
            _components.Add(_transform);
            Engine.Register(this);
            foreach (var t in components)
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public Transform transform { get { ThrowIfDestroyed(); return _transform; } }
        /// <summary>
        /// Any int is kept as the layer here; Unity accepts only 0 to 31 and reports an error for
        /// any other value.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is stored as the tag in this stub, while Unity throws when the tag is not
        /// defined in the project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        /// <summary>Active itself and every parent active (prefab assets count their own flags only).</summary>
        public bool activeInHierarchy
        {
            get
            {
                for (var t = _transform; t != null; t = t._parent)
                    if (!t._gameObject._activeSelf) return false;
                return !_destroyed;
            }
        }

        /// <summary>True when this object is in the scene (not part of a prefab asset) and not destroyed.</summary>
        internal bool IsLive => !_destroyed && !_transform.root.gameObject._isAsset;

        public void SetActive(bool value)
        {
            ThrowIfDestroyed();
            if (_activeSelf == value) return;
            bool wasActive = activeInHierarchy;
            _activeSelf = value;
            bool nowActive = activeInHierarchy;
            if (!IsLive || wasActive == nowActive) return;
            if (nowActive) Engine.ActivateHierarchy(this); else Engine.DeactivateHierarchy(this);
        }

        // ---- components ----
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            ThrowIfDestroyed();
            if (type == null || !typeof(Component).IsAssignableFrom(type) || type.IsAbstract)
            {
                Debug.LogError($"AddComponent: '{type}' is not a concrete component type");
                return null;
            }
            foreach (RequireComponent rc in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var req in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 })
                    if (req != null && GetComponent(req) == null && !req.IsAbstract) AddComponent(req);
            var c = CreateComponent(type);
            Engine.OnComponentAdded(c);
            return c;
        }

        /// <summary>Creates and attaches a component without running its life cycle (Instantiate does that itself).</summary>
        internal Component CreateComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, nonPublic: true);
            c._gameObject = this;
            _components.Add(c);
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type)
        {
            ThrowIfDestroyed();
            foreach (var c in _components) if (!c._destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public T[] GetComponents<T>() { var l = new List<T>(); CollectOwn(typeof(T), l); return l.ToArray(); }
        public Component[] GetComponents(Type type) { var l = new List<Component>(); CollectOwn(type, l); return l.ToArray(); }

        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)FindInChildren(typeof(T), includeInactive);
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) { var l = new List<T>(); CollectChildren(typeof(T), includeInactive, l); return l.ToArray(); }
        public T GetComponentInParent<T>(bool includeInactive)
        {
            ThrowIfDestroyed();
            for (var t = _transform; t != null; t = t._parent)
            {
                if (!includeInactive && !t._gameObject.activeInHierarchy && !ReferenceEquals(t, _transform)) continue;
                foreach (var c in t._gameObject._components) if (!c._destroyed && c is T r) return r;
            }
            return default;
        }

        void CollectOwn<T>(Type type, List<T> into)
        {
            ThrowIfDestroyed();
            foreach (var c in _components) if (!c._destroyed && type.IsInstanceOfType(c)) into.Add((T)(object)c);
        }
        Component FindInChildren(Type type, bool includeInactive)
        {
            ThrowIfDestroyed();
            if (!includeInactive && !activeInHierarchy) return null;
            foreach (var c in _components) if (!c._destroyed && type.IsInstanceOfType(c)) return c;
            foreach (var child in _transform._children)
            {
                var r = child._gameObject.FindInChildren(type, includeInactive);
                if (r != null) return r;
            }
            return null;
        }
        void CollectChildren<T>(Type type, bool includeInactive, List<T> into)
        {
            if (_destroyed || (!includeInactive && !activeInHierarchy)) return;
            CollectOwn(type, into);
            foreach (var child in _transform._children) child._gameObject.CollectChildren(type, includeInactive, into);
        }
    }
}
