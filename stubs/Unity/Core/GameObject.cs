// Stand-in for the Unity engine: GameObject with its components, activation and lifecycle calls.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool dontDestroy;
        internal int sceneHandle = SceneManager.GetActiveScene().handle;
        bool _activeSelf = true;
        Transform _transform;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, true) { }
        public GameObject(string name, params Type[] types) : this(name, true)
        {
            foreach (var t in types) if (GetComponent(t) == null) AddComponent(t);
        }
        internal GameObject(string name, bool withTransform)
        {
            rawName = name; all.Add(this);
            if (withTransform) AttachTransform(new Transform());
        }
        internal void AttachTransform(Transform t) { t.gameObject_ = this; if (components.Count > 0 && components[0] is Transform) components[0] = t; else components.Insert(0, t); _transform = t; }

        public Transform transform => _transform;
        public GameObject gameObject => this;
        /// <summary>
        /// Any int is kept as the layer in this stub, while Unity accepts only layers 0 to 31 and
        /// reports an error for any other value.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string can be set and compared as a tag here, while Unity rejects a tag that is not
        /// defined in its tag list, both in this setter and in CompareTag.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string t) => tag == t;
        public Scene scene { get { var r = transform.root.gameObject; return r.dontDestroy ? SceneManager.dontDestroyScene : new Scene { handle = r.sceneHandle }; } }
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        internal void SetActiveSelfRaw(bool v) => _activeSelf = v;
        public void SetActive(bool value)
        {
            if (_activeSelf == value || destroyed) return;
            bool was = activeInHierarchy;
            _activeSelf = value;
            if (activeInHierarchy != was) HierarchyActiveChanged(!was);
        }
        // Activation walks the subtree: Awake + OnEnable on activation, OnDisable and coroutines stopped on deactivation.
        internal void HierarchyActiveChanged(bool nowActive)
        {
            foreach (var c in components.ToArray())
            {
                if (!(c is Behaviour b) || IsNull(b)) continue;
                if (nowActive) b.Activate(); else b.Deactivate();
            }
            foreach (var ch in transform.children.ToArray())
                if (ch.gameObject._activeSelf && !IsNull(ch)) ch.gameObject.HierarchyActiveChanged(nowActive);
        }

        public static GameObject Find(string name)
        {
            if (name.Contains('/')) {
                foreach (var go in all) if (go.transform.parent == null && go.activeInHierarchy) { var t = go.transform.Find(name.Substring(name.IndexOf('/') + 1)); if (t != null && name.StartsWith(go.rawName + "/") && t.gameObject.activeInHierarchy) return t.gameObject; }
                return null;
            }
            return all.FirstOrDefault(g => !IsNull(g) && g.rawName == name && g.activeInHierarchy);
        }
        // The mesh parts come from the rendering stand-in when it has them.
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            foreach (var n in new[] { "UnityEngine.MeshFilter", "UnityEngine.MeshRenderer" })
                if (typeof(GameObject).Assembly.GetType(n) is Type t) go.AddComponent(t);
            return go;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type) => AddComponentInternal(type, true);
        internal Component AddComponentInternal(Type type, bool lifecycle)
        {
            if (lifecycle)
                foreach (RequireComponent rc in type.GetCustomAttributes(typeof(RequireComponent), true))
                    foreach (var rt in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 })
                        if (rt != null && GetComponent(rt) == null) AddComponent(rt);
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type.IsInstanceOfType(transform)) return transform;
                var nt = (Transform)Activator.CreateInstance(type, true);
                nt.TakeOver(transform);
                AttachTransform(nt);
                return nt;
            }
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject_ = this;
            components.Add(c);
            if (c is MonoBehaviour mb) PlayerHost.Register(mb);
            if (lifecycle && c is Behaviour b && activeInHierarchy) b.Activate();
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type t) => components.FirstOrDefault(c => !IsNull(c) && t.IsInstanceOfType(c));
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => components.Where(c => !IsNull(c) && c is T).Cast<T>().ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var r = new List<T>();
            Collect(this, includeInactive, r);
            return r.ToArray();
        }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); Collect(this, includeInactive, results); }
        static void Collect<T>(GameObject go, bool inactive, List<T> r)
        {
            if (!inactive && !go.activeInHierarchy) return;
            foreach (var c in go.components) if (!IsNull(c) && c is T t) r.Add(t);
            foreach (var ch in go.transform.children) if (!IsNull(ch)) Collect(ch.gameObject, inactive, r);
        }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            var r = new List<T>();
            for (var t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) r.AddRange(t.gameObject.GetComponents<T>());
            return r.ToArray();
        }

        public void SendMessage(string method) => SendMessage(method, null);
        public void SendMessage(string method, object value)
        {
            foreach (var c in components.ToArray()) if (c is MonoBehaviour mb && !IsNull(mb)) mb.Call(method, value);
        }

        // Immediate destruction of the whole subtree: OnDisable, OnDestroy, then detach.
        internal void DestroyNow()
        {
            if (destroyed) return;
            foreach (var ch in transform.children.ToArray()) ch.gameObject.DestroyNow();
            bool act = activeInHierarchy;
            foreach (var c in components.ToArray()) if (c is Behaviour b && act) b.Deactivate();
            foreach (var c in components.ToArray()) if (!(c is Transform)) c.DestroyNow();
            transform.SetParentRaw(null);
            transform.destroyed = true;
            destroyed = true;
            all.Remove(this);
        }
    }
}
