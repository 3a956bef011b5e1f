// Stand-in for UnityEngine.Transform and RectTransform (Unity engine): hierarchy and local/world position, rotation, scale, written for this project's callers.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    /// <summary>
    /// Stores each transform's pose as local position, rotation and scale, and derives world values
    /// by walking the parent chain on every read; SetParent keeps both children lists in step and
    /// activates or deactivates the hierarchy when the move changes whether the object is active
    /// and live.
    /// </summary>
    public class Transform : Component, IEnumerable
    {
        internal Transform _parent;
        internal readonly List<Transform> _children = new List<Transform>();
        Vector3 _localPosition;
        Quaternion _localRotation = Quaternion.identity;
        Vector3 _localScale = Vector3.one;

        internal Transform() { }

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t._parent != null) t = t._parent; return t; } }
        public int childCount => _children.Count;
        public IEnumerator GetEnumerator() => _children.ToArray().GetEnumerator();

        public Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        public Quaternion localRotation { get => _localRotation; set => _localRotation = value; }
        public Vector3 localScale { get => _localScale; set => _localScale = value; }

        public Vector3 position
        {
            get => _parent == null ? _localPosition : _parent.TransformPoint(_localPosition);
            set => _localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => _parent == null ? _localRotation : _parent.rotation * _localRotation;
            set => _localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }
        public Vector3 lossyScale => _parent == null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale);

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var s = lossyScale;
            var q = Quaternion.Inverse(rotation) * (p - position);
            return new Vector3(s.x != 0 ? q.x / s.x : 0, s.y != 0 ? q.y / s.y : 0, s.z != 0 ? q.z / s.z : 0);
        }

        public void SetParent(Transform newParent) => SetParent(newParent, true);
        /// <summary>Re-parents; keeps the world pose when worldPositionStays; runs OnEnable/OnDisable if activeInHierarchy changes.</summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (ReferenceEquals(newParent, _parent)) return;
            for (var t = newParent; t != null; t = t._parent)
                if (ReferenceEquals(t, this)) { Debug.LogError("SetParent: cannot parent a transform under its own child"); return; }
            var go = _gameObject;
            bool wasActive = go.activeInHierarchy, wasLive = go.IsLive;
            Vector3 wp = position; Quaternion wr = rotation; Vector3 ws = lossyScale;
            _parent?._children.Remove(this);
            _parent = newParent;
            newParent?._children.Add(this);
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                var ps = newParent == null ? Vector3.one : newParent.lossyScale;
                _localScale = new Vector3(ps.x != 0 ? ws.x / ps.x : ws.x, ps.y != 0 ? ws.y / ps.y : ws.y, ps.z != 0 ? ws.z / ps.z : ws.z);
            }
            bool nowActive = go.activeInHierarchy, nowLive = go.IsLive;
            if (nowLive && nowActive && (!wasActive || !wasLive)) Engine.ActivateHierarchy(go);
            else if (wasLive && wasActive && (!nowActive || !nowLive)) Engine.DeactivateHierarchy(go);
        }
    }

    /// <summary>A UI transform: anchors and offsets inside its parent rectangle.</summary>
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        /// <summary>
        /// In this stub, offsetMin and offsetMax are plain stored values; in Unity they are
        /// computed from anchoredPosition, sizeDelta and pivot.
        /// </summary>
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        internal override void CopyEngineState(Component source, Func<Object, Object> map)
        {
            var s = (RectTransform)source;
            anchorMin = s.anchorMin; anchorMax = s.anchorMax; offsetMin = s.offsetMin; offsetMax = s.offsetMax; pivot = s.pivot;
        }
    }
}
