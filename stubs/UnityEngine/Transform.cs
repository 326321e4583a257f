// Plain stand-in of the Unity engine (UnityEngine): the transform hierarchy, and RectTransform
// geometry computed from anchors, pivot and size as the engine lays it out. A RectTransform with
// no RectTransform parent lies on the screen, in pixels from its bottom-left corner.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> Children = new();
        private Transform _parent;
        private Vector3 _localPosition;
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => _parent; set => SetParent(value); }
        public Transform root => _parent == null ? this : _parent.root;
        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];
        public IEnumerator GetEnumerator() => Children.ToArray().GetEnumerator();

        public virtual Vector3 localPosition { get => _localPosition; set => _localPosition = value; }

        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }

        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 TransformVector(Vector3 v) => rotation * Vector3.Scale(lossyScale, v);

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (p - position), s = lossyScale;
            return new Vector3(s.x != 0 ? local.x / s.x : 0f, s.y != 0 ? local.y / s.y : 0f, s.z != 0 ? local.z / s.z : 0f);
        }

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, this) || ReferenceEquals(_parent, p) && p is not null) return;
            Vector3 worldPos = position;
            Quaternion worldRot = rotation;
            bool wasActive = gameObject != null && gameObject.activeInHierarchy;
            _parent?.Children.Remove(this);
            _parent = p is null || p._destroyed ? null : p;
            _parent?.Children.Add(this);
            // A RectTransform keeps its anchors, pivot, size and anchored position when reparented
            // in this stub, even with worldPositionStays true, so its world position moves with
            // the new parent's rect. Unity adjusts a RectTransform's values so that its world
            // position and rotation stay put.
            if (worldPositionStays && !(this is RectTransform))
            {
                position = worldPos;
                rotation = worldRot;
            }
            if (gameObject != null && !gameObject._destroyed && !wasActive && gameObject.activeInHierarchy) gameObject.AwakeTree();
        }

        public void SetAsLastSibling() { if (_parent != null) { _parent.Children.Remove(this); _parent.Children.Add(this); } }
        public void SetAsFirstSibling() { if (_parent != null) { _parent.Children.Remove(this); _parent.Children.Insert(0, this); } }
        public int GetSiblingIndex() => _parent?.Children.IndexOf(this) ?? 0;

        public void SetSiblingIndex(int index)
        {
            if (_parent == null) return;
            _parent.Children.Remove(this);
            _parent.Children.Insert(Math.Clamp(index, 0, _parent.Children.Count), this);
        }

        public bool IsChildOf(Transform p)
        {
            for (var t = this; t != null; t = t._parent) if (t == p) return true;
            return false;
        }

        /// <summary>Finds a child by name, or by a path of names through the children.</summary>
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (var part in path.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                foreach (var c in t.Children) if (c.name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        internal virtual void CopyLocalFrom(Transform other)
        {
            _localPosition = other._localPosition;
            localRotation = other.localRotation;
            localScale = other.localScale;
        }

        internal void CopyHierarchyFrom(Transform old)
        {
            CopyLocalFrom(old);
            _parent = old._parent;
            if (_parent != null) _parent.Children[_parent.Children.IndexOf(old)] = this;
            foreach (var c in old.Children) { c._parent = this; Children.Add(c); }
            old.Children.Clear();
            old._parent = null;
        }
    }

    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal = 0, Vertical = 1 }

        public Vector2 anchorMin { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new(100f, 100f);
        public Vector2 anchoredPosition { get; set; }
        private float _z;

        /// <summary>The parent's rect in the parent's own space; the screen for a top-level one.</summary>
        private Rect ParentRect => parent is RectTransform p ? p.rect : new Rect(0f, 0f, Screen.width, Screen.height);

        public Rect rect
        {
            get
            {
                Vector2 size = Vector2.Scale(ParentRect.size, anchorMax - anchorMin) + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        public override Vector3 localPosition
        {
            get
            {
                Rect pr = ParentRect;
                Vector2 anchor = anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot);
                Vector2 reference = pr.position + Vector2.Scale(pr.size, anchor);
                Vector2 p = reference + anchoredPosition;
                return new Vector3(p.x, p.y, _z);
            }
            set
            {
                Vector3 current = localPosition;
                anchoredPosition += new Vector2(value.x - current.x, value.y - current.y);
                _z = value.z;
            }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 offset = value - offsetMin;
                sizeDelta -= offset;
                anchoredPosition += Vector2.Scale(offset, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 offset = value - offsetMax;
                sizeDelta += offset;
                anchoredPosition += Vector2.Scale(offset, pivot);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            Vector2 sd = sizeDelta;
            sd[i] = size - ParentRect.size[i] * (anchorMax[i] - anchorMin[i]);
            sizeDelta = sd;
        }

        /// <summary>Corners in world space: bottom-left, top-left, top-right, bottom-right.</summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            GetLocalCorners(corners);
            for (int i = 0; i < 4; i++) corners[i] = TransformPoint(corners[i]);
        }

        public void GetLocalCorners(Vector3[] corners)
        {
            Rect r = rect;
            corners[0] = new Vector3(r.xMin, r.yMin);
            corners[1] = new Vector3(r.xMin, r.yMax);
            corners[2] = new Vector3(r.xMax, r.yMax);
            corners[3] = new Vector3(r.xMax, r.yMin);
        }

        internal override void CopyLocalFrom(Transform other)
        {
            base.CopyLocalFrom(other);
            if (other is RectTransform o)
            {
                anchorMin = o.anchorMin; anchorMax = o.anchorMax; pivot = o.pivot;
                sizeDelta = o.sizeDelta; anchoredPosition = o.anchoredPosition; _z = o._z;
            }
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>With no camera (a screen-space overlay) world space is screen space.</summary>
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) =>
            cam == null ? new Vector2(worldPoint.x, worldPoint.y) : (Vector2)cam.WorldToScreenPoint(worldPoint);

        /// <summary>
        /// The camera is ignored and the screen point is treated as a world point on the z = 0
        /// plane, so the result is true for every input. Unity, given a camera, casts a ray onto
        /// the rectangle's plane and returns false when that ray misses the plane.
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, 0f));
            return true;
        }
    }
}
