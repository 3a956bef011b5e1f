// Stand-in for UnityEngine.Component, Behaviour and MonoBehaviour (Unity engine): messages, coroutines, Invoke, written for this project's callers.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject _gameObject;

        public GameObject gameObject { get { ThrowIfDestroyed(); return _gameObject; } }
        public Transform transform { get { ThrowIfDestroyed(); return _gameObject._transform; } }
        internal override string GetName() => _gameObject != null ? _gameObject._name : _name;
        internal override void SetName(string value) { if (_gameObject != null) _gameObject._name = value ?? ""; else _name = value ?? ""; }
        /// <summary>Instantiate hook: engine components copy state that is not in serialized fields.</summary>
        internal virtual void CopyEngineState(Component source, Func<Object, Object> map) { }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => gameObject.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool _enabled = true;
        /// <summary>Setting it calls OnEnable/OnDisable on a live, awoken MonoBehaviour.</summary>
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (this is MonoBehaviour mb) Engine.OnEnabledChanged(mb);
            }
        }
        public bool isActiveAndEnabled => !_destroyed && _enabled && _gameObject != null && _gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool _awoken, _started, _onEnableCalled;
        internal int _order;      // DefaultExecutionOrder
        internal long _seq;       // registration order

        // ---- coroutines ----
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (_gameObject == null || !_gameObject.activeInHierarchy || _destroyed)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
                return null;
            }
            return Engine.StartCoroutine(this, routine);
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null && routine._owner == this) Engine.StopCoroutine(routine); }

        // ---- delayed calls ----
        /// <summary>Calls the named method (any visibility, no parameters) after time seconds of game time.</summary>
        public void Invoke(string methodName, float time) => Engine.ScheduleInvoke(this, methodName, time, -1f);
    }
}
