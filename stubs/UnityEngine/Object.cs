// Stand-in for UnityEngine.Object (Unity engine): identity, "destroyed == null" semantics, Instantiate, Destroy, Find*, written for this project's callers.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.StandIn;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }
    public enum FindObjectsInactive { Exclude = 0, Include = 1 }

    /// <summary>Thrown when a destroyed object is used.</summary>
    public class MissingReferenceException : Exception { public MissingReferenceException(string message) : base(message) { } }

    public class Object
    {
        static int s_nextId;
        internal readonly int _instanceId = ++s_nextId;
        internal bool _destroyed;
        internal string _name = "";

        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => _name;
        internal virtual void SetName(string value) => _name = value ?? "";
        public HideFlags hideFlags { get; set; }

        internal void ThrowIfDestroyed()
        {
            if (_destroyed) throw new MissingReferenceException($"The object of type '{GetType().Name}' has been destroyed but you are still trying to access it.");
        }

        static bool IsNullish(Object o) => o is null || o._destroyed;

        public static bool operator ==(Object a, Object b)
        {
            if (a is null && b is null) return true;
            if (b is null) return a._destroyed;
            if (a is null) return b._destroyed;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNullish(o);
        public override bool Equals(object other) => other is Object o ? this == o : (other is null && _destroyed);
        public override int GetHashCode() => _instanceId;
        public override string ToString() => _destroyed ? "null" : $"{name} ({GetType().FullName})";

        // ---- destruction ----
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        /// <summary>Destroys at the end of the frame (after t seconds of game time when t &gt; 0).</summary>
        public static void Destroy(Object obj, float t)
        {
            if (IsNullish(obj)) return;
            Engine.ScheduleDestroy(obj, t);
        }
        /// <summary>Keeps the root of the object's hierarchy alive across scene loads.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?._gameObject;
            if (go == null) return;
            go.transform.root.gameObject._dontDestroyOnLoad = true;
        }

        // ---- instantiation ----
        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Cloner.Clone(original, null, false, position, rotation);

        // ---- finding ----
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sortMode) where T : Object
        {
            var found = Engine.FindAll(typeof(T), inactive == FindObjectsInactive.Include).Cast<T>();
            if (sortMode == FindObjectsSortMode.InstanceID) found = found.OrderBy(o => o._instanceId);
            return found.ToArray();
        }
        /// <summary>
        /// The result is whatever Engine.FindAll yields first, with no sort. Unity's
        /// FindFirstObjectByType instead returns the match with the lowest instance ID.
        /// FindAnyObjectByType below reuses this same lookup.
        /// </summary>
        public static T FindFirstObjectByType<T>() where T : Object => (T)Engine.FindAll(typeof(T), false).FirstOrDefault();
        public static T FindAnyObjectByType<T>() where T : Object => FindFirstObjectByType<T>();
    }
}
