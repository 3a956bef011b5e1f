// Stand-in for UnityEngine.Transform and RectTransform (Unity engine): hierarchy and local/world position, rotation, scale, written for this project's callers.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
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
        public Transform GetChild(int index) => _children[index];
        public IEnumerator GetEnumerator() => _children.ToArray().GetEnumerator();

        public Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        public Quaternion localRotation { get => _localRotation; set => _localRotation = value; }
        public Vector3 localScale { get => _localScale; set => _localScale = value; }
        public Vector3 localEulerAngles { get => EulerOf(_localRotation); set => _localRotation = Quaternion.Euler(value); }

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
        public Vector3 eulerAngles { get => EulerOf(rotation); set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => _parent == null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale);

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var s = lossyScale;
            var q = Quaternion.Inverse(rotation) * (p - position);
            return new Vector3(s.x != 0 ? q.x / s.x : 0, s.y != 0 ? q.y / s.y : 0, s.z != 0 ? q.z / s.z : 0);
        }
        public void Translate(Vector3 delta) => position += delta;

        static Vector3 EulerOf(Quaternion q)
        {
            // z-x-y order as Quaternion.Euler; enough for the 2D rotations (about z) this project makes.
            float sinX = 2f * (q.w * q.x - q.y * q.z);
            float x = MathF.Abs(sinX) >= 1f ? MathF.CopySign(90f, sinX) : MathF.Asin(sinX) * 180f / MathF.PI;
            float y = MathF.Atan2(2f * (q.w * q.y + q.x * q.z), 1f - 2f * (q.x * q.x + q.y * q.y)) * 180f / MathF.PI;
            float z = MathF.Atan2(2f * (q.w * q.z + q.x * q.y), 1f - 2f * (q.x * q.x + q.z * q.z)) * 180f / MathF.PI;
            return new Vector3((x + 360f) % 360f, (y + 360f) % 360f, (z + 360f) % 360f);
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
        public void DetachChildren() { foreach (var c in _children.ToArray()) c.SetParent(null, true); }
        public int GetSiblingIndex() => _parent == null ? 0 : _parent._children.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            if (_parent == null) return;
            _parent._children.Remove(this);
            _parent._children.Insert(Math.Clamp(index, 0, _parent._children.Count), this);
        }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public void SetAsFirstSibling() => SetSiblingIndex(0);

        /// <summary>Child by name; "a/b" walks down the path.</summary>
        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                Transform next = null;
                foreach (var c in t._children) if (c._gameObject._name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t._parent) if (ReferenceEquals(t, p)) return true; return false; }
    }

    /// <summary>A UI transform: anchors and offsets inside its parent rectangle.</summary>
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        internal override void CopyEngineState(Component source, Func<Object, Object> map)
        {
            var s = (RectTransform)source;
            anchorMin = s.anchorMin; anchorMax = s.anchorMax; offsetMin = s.offsetMin; offsetMax = s.offsetMax; pivot = s.pivot;
        }
        public Vector2 sizeDelta { get => offsetMax - offsetMin; set { var c = (offsetMin + offsetMax) / 2f; offsetMin = c - value / 2f; offsetMax = c + value / 2f; } }
    }
}
