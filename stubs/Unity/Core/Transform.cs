// Stand-in for the Unity engine: the Transform hierarchy with local and world placement.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum Space { World, Self }

    public class Transform : Component, IEnumerable
    {
        internal Transform parent_;
        internal List<Transform> children = new List<Transform>();
        Vector3 _localPosition;
        Quaternion _localRotation = Quaternion.identity;
        Vector3 _localScale = Vector3.one;

        public virtual Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        public Quaternion localRotation { get => _localRotation; set => _localRotation = value; }
        public Vector3 localScale { get => _localScale; set => _localScale = value; }
        public Vector3 localEulerAngles { get => _localRotation.eulerAngles; set => _localRotation = Quaternion.Euler(value); }

        // A RectTransform added to a GameObject takes the place of its Transform.
        internal void TakeOver(Transform old)
        {
            _localPosition = old.localPosition; _localRotation = old._localRotation; _localScale = old._localScale;
            parent_ = old.parent_; children = old.children;
            foreach (var c in children) c.parent_ = this;
            if (parent_ != null) parent_.children[parent_.children.IndexOf(old)] = this;
            old.children = new List<Transform>(); old.parent_ = null; old.destroyed = true;
        }

        public Transform parent { get => parent_; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.parent_ != null) t = t.parent_; return t; } }
        public int childCount => children.Count;
        public int hierarchyCount { get { int n = 0; Count(root, ref n); return n; } }
        static void Count(Transform t, ref int n) { n++; foreach (var c in t.children) Count(c, ref n); }

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == parent_) return;
            Vector3 pos = position, scale = lossyScale; Quaternion rot = rotation;
            bool wasActive = gameObject.activeInHierarchy;
            SetParentRaw(p);
            if (worldPositionStays)
            {
                localPosition = p == null ? pos : p.InverseTransformPoint(pos);
                _localRotation = p == null ? rot : Quaternion.Inverse(p.rotation) * rot;
                var ps = p == null ? Vector3.one : p.lossyScale;
                _localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            Notify(this, "OnTransformParentChanged");
            bool nowActive = gameObject.activeInHierarchy;
            if (nowActive != wasActive) gameObject.HierarchyActiveChanged(nowActive);
        }
        static float Div(float a, float b) => b == 0f ? a : a / b;
        internal void SetParentRaw(Transform p)
        {
            var old = parent_;
            old?.children.Remove(this);
            parent_ = p;
            p?.children.Add(this);
            if (old != null && !old.destroyed) NotifyOne(old, "OnTransformChildrenChanged");
            if (p != null) NotifyOne(p, "OnTransformChildrenChanged");
        }
        static void NotifyOne(Transform t, string msg)
        {
            foreach (var c in t.gameObject.components.ToArray()) if (c is Behaviour b && !IsNull(b) && b.awoken) b.Call(msg);
        }
        internal static void Notify(Transform t, string msg)
        {
            NotifyOne(t, msg);
            foreach (var ch in t.children.ToArray()) Notify(ch, msg);
        }

        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.gameObject.rawName == part);
                if (t == null) return null;
            }
            return t;
        }
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.parent_) if (t == p) return true; return false; }
        public int GetSiblingIndex() => parent_ == null ? GameObject.all.Where(g => g.transform.parent_ == null).ToList().IndexOf(gameObject) : parent_.children.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            // A root transform keeps its place here, since the method returns at once, unlike
            // Unity, which reorders the root objects of the scene.
            if (parent_ == null) return;
            var l = parent_.children; l.Remove(this);
            l.Insert(Mathf.Clamp(index, 0, l.Count), this);
            NotifyOne(parent_, "OnTransformChildrenChanged");
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public Vector3 position
        {
            get => parent_ == null ? localPosition : parent_.TransformPoint(localPosition);
            set => localPosition = parent_ == null ? value : parent_.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parent_ == null ? _localRotation : parent_.rotation * _localRotation;
            set => _localRotation = parent_ == null ? value : Quaternion.Inverse(parent_.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => parent_ == null ? _localScale : Vector3.Scale(parent_.lossyScale, _localScale);
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Matrix4x4 localToWorldMatrix => parent_ == null ? Matrix4x4.TRS(localPosition, _localRotation, _localScale) : parent_.localToWorldMatrix * Matrix4x4.TRS(localPosition, _localRotation, _localScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public void SetPositionAndRotation(Vector3 pos, Quaternion rot) { position = pos; rotation = rot; }
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformVector(Vector3 v) => localToWorldMatrix.MultiplyVector(v);
        public Vector3 InverseTransformVector(Vector3 v) => worldToLocalMatrix.MultiplyVector(v);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z), Space.Self);
        public void Rotate(float x, float y, float z, Space space) => Rotate(new Vector3(x, y, z), space);
        public void Rotate(Vector3 euler, Space space = Space.Self)
        {
            var q = Quaternion.Euler(euler);
            if (space == Space.Self) _localRotation = _localRotation * q; else rotation = q * rotation;
        }
        public void Rotate(Vector3 axis, float angle, Space space)
        {
            if (space == Space.Self) _localRotation = _localRotation * Quaternion.AngleAxis(angle, axis);
            else rotation = Quaternion.AngleAxis(angle, axis) * rotation;
        }
        public void LookAt(Vector3 target) { var d = target - position; if (d.sqrMagnitude > 0f) rotation = Quaternion.LookRotation(d); }
        public void LookAt(Transform target) => LookAt(target.position);
        public void Translate(Vector3 v) => position += rotation * v;
    }
}
