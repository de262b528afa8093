// Stand-in for the Unity engine: Component, Behaviour and MonoBehaviour with the lifecycle called by reflection.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject gameObject_;
        /// <summary>
        /// After destruction this still returns the old GameObject, whereas Unity throws
        /// MissingReferenceException on a destroyed component.
        /// </summary>
        public GameObject gameObject => gameObject_;
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        /// <summary>
        /// An undefined tag simply compares false here, while Unity reports an error for a tag that
        /// is not defined.
        /// </summary>
        public bool CompareTag(string t) => gameObject.tag == t;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type t) => gameObject.GetComponent(t);
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => gameObject.GetComponents(results);
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => gameObject.GetComponentsInChildren(includeInactive, results);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => gameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>() => gameObject.GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive) => gameObject.GetComponentsInParent<T>(includeInactive);
        public void SendMessage(string method) => gameObject.SendMessage(method, null);
        public void SendMessage(string method, object value) => gameObject.SendMessage(method, value);

        internal virtual void DestroyNow()
        {
            if (destroyed) return;
            if (this is Behaviour b) { if (gameObject_ != null && gameObject_.activeInHierarchy) b.Deactivate(); b.DestroyCalls(); }
            OnDestroyObject();
            gameObject_?.components.Remove(this);
            destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        bool _enabled = true;
        internal bool awoken, enabledState;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (destroyed || gameObject_ == null || !gameObject_.activeInHierarchy) return;
                if (value) Activate(); else if (enabledState) { enabledState = false; Call("OnDisable"); }
            }
        }
        internal void SetEnabledRaw(bool v) => _enabled = v;
        public bool isActiveAndEnabled => !IsNull(this) && enabledState;

        internal void Activate()
        {
            if (!awoken) { awoken = true; Call("Awake"); }
            if (_enabled && !enabledState && !destroyed && gameObject_.activeInHierarchy) { enabledState = true; Call("OnEnable"); }
        }
        internal virtual void Deactivate()
        {
            if (enabledState) { enabledState = false; Call("OnDisable"); }
        }
        internal virtual void DestroyCalls() { if (awoken) Call("OnDestroy"); }

        // Messages (Awake, OnEnable, Update, ...) are found by name, private ones and those of base classes included.
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        internal static MethodInfo Find(Type type, string name)
        {
            if (methods.TryGetValue((type, name), out var m)) return m;
            for (var t = type; m == null && t != null && t != typeof(Behaviour) && t != typeof(Object); t = t.BaseType)
                foreach (var c in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (c.Name == name && c.GetParameters().Length <= 1 && !c.IsGenericMethodDefinition && (m == null || c.GetParameters().Length == 0)) m = c;
            return methods[(type, name)] = m;
        }
        internal bool Has(string name) => Find(GetType(), name) != null;
        internal object Call(string name, object arg = null)
        {
            var m = Find(GetType(), name);
            if (m == null) return null;
            try { return m.Invoke(this, m.GetParameters().Length == 0 ? null : new[] { arg }); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, this); return null; }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
        internal int order, seq;
        public bool useGUILayout { get; set; } = true;
        public static void print(object message) => Debug.Log(message);

        public Coroutine StartCoroutine(IEnumerator routine) => PlayerHost.StartCoroutine(this, routine);
        public Coroutine StartCoroutine(string methodName) => StartCoroutine((IEnumerator)Call(methodName));
        public void StopCoroutine(Coroutine routine) => PlayerHost.StopCoroutines(this, c => c == routine);
        public void StopCoroutine(IEnumerator routine) => PlayerHost.StopCoroutines(this, c => c.root == routine);
        public void StopCoroutine(string methodName) => PlayerHost.StopCoroutines(this, c => c.method == methodName);
        public void StopAllCoroutines() => PlayerHost.StopCoroutines(this, c => true);

        public void Invoke(string methodName, float time) => PlayerHost.AddInvoke(this, methodName, time, -1f);
        public void InvokeRepeating(string methodName, float time, float repeatRate) => PlayerHost.AddInvoke(this, methodName, time, repeatRate);
        public void CancelInvoke() => PlayerHost.CancelInvoke(this, null);
        public void CancelInvoke(string methodName) => PlayerHost.CancelInvoke(this, methodName);
        public bool IsInvoking() => PlayerHost.IsInvoking(this, null);
        public bool IsInvoking(string methodName) => PlayerHost.IsInvoking(this, methodName);

        internal override void Deactivate() { base.Deactivate(); PlayerHost.StopCoroutines(this, c => true); }
        internal override void DestroyCalls() { base.DestroyCalls(); PlayerHost.StopCoroutines(this, c => true); PlayerHost.CancelInvoke(this, null); }
    }
}
