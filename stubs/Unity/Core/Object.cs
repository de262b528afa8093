// Stand-in for the Unity engine: the base object with destroyed-equals-null, Instantiate, Destroy and Find.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    [Flags] public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        static int nextId;
        internal readonly int id = --nextId;
        internal bool destroyed;
        string _name;
        public virtual string name { get => IsNull(this) ? throw new MissingReferenceException() : _name ?? ""; set => _name = value; }
        internal string rawName { get => _name; set => _name = value; }
        /// <summary>
        /// hideFlags is only stored and has no effect in this stub, unlike Unity, where it hides
        /// objects from the Hierarchy and Inspector and decides whether they are saved.
        /// </summary>
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => id;
        public EntityId GetEntityId() => new EntityId(id);
        public override int GetHashCode() => id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);
        public override string ToString() => IsNull(this) ? "null" : $"{_name} ({GetType().FullName})";

        internal static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);

        // Destroy happens at the end of the frame (PlayerHost.Frame); DestroyImmediate now.
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            if (t > 0f) PlayerHost.Later(t, () => Destroy(obj));
            else PlayerHost.pendingDestroy.Add(obj);
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        /// <summary>
        /// allowDestroyingAssets is ignored here, so any object is destroyed at once, whereas Unity
        /// refuses to destroy an asset unless this flag is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (IsNull(obj)) return;
            if (obj is GameObject go) go.DestroyNow();
            else if (obj is Component c) c.DestroyNow();
            else { obj.OnDestroyObject(); obj.destroyed = true; }
        }
        internal virtual void OnDestroyObject() { }

        /// <summary>
        /// A component or a child object marks the root of its hierarchy as kept in this stub,
        /// whereas Unity accepts only root GameObjects (or their components) and warns otherwise.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.dontDestroy = true;
        }

        public static T FindFirstObjectByType<T>() where T : Object => FindFirstObjectByType<T>(FindObjectsInactive.Exclude);
        public static T FindFirstObjectByType<T>(FindObjectsInactive inactive) where T : Object => FindAll(typeof(T), inactive).OfType<T>().FirstOrDefault();
        public static T FindAnyObjectByType<T>() where T : Object => FindFirstObjectByType<T>();
        public static T FindAnyObjectByType<T>(FindObjectsInactive inactive) where T : Object => FindFirstObjectByType<T>(inactive);
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sort) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sort);
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive) where T : Object => FindObjectsByType<T>(inactive, FindObjectsSortMode.None);
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sort) where T : Object
        {
            var r = FindAll(typeof(T), inactive).OfType<T>();
            return (sort == FindObjectsSortMode.InstanceID ? r.OrderBy(o => o.id) : r).ToArray();
        }
        internal static IEnumerable<Object> FindAll(Type t, FindObjectsInactive inactive)
        {
            foreach (var go in GameObject.all.ToArray())
            {
                if (IsNull(go) || (inactive == FindObjectsInactive.Exclude && !go.activeInHierarchy)) continue;
                if (t.IsAssignableFrom(typeof(GameObject))) { yield return go; continue; }
                foreach (var c in go.components.ToArray()) if (!IsNull(c) && t.IsInstanceOfType(c)) yield return c;
            }
            if (typeof(ScriptableObject).IsAssignableFrom(t) || t.IsAssignableFrom(typeof(ScriptableObject)))
                foreach (var so in ScriptableObject.all.ToArray()) if (!IsNull(so) && t.IsInstanceOfType(so)) yield return so;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, false, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Cloner.Clone(original, parent, worldPositionStays, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Instantiate(original, position, rotation, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => (T)Cloner.Clone(original, parent, false, t => { t.position = position; t.rotation = rotation; });
        public static Object Instantiate(Object original) => Cloner.Clone(original, null, false, null);
    }

    public readonly struct EntityId : IEquatable<EntityId>
    {
        readonly int value;
        internal EntityId(int value) { this.value = value; }
        public bool Equals(EntityId o) => value == o.value;
        public override bool Equals(object o) => o is EntityId e && Equals(e);
        public override int GetHashCode() => value;
        public static bool operator ==(EntityId a, EntityId b) => a.value == b.value;
        public static bool operator !=(EntityId a, EntityId b) => a.value != b.value;
        public override string ToString() => value.ToString();
    }

    public class MissingReferenceException : Exception
    {
        public MissingReferenceException() : base("The object has been destroyed but you are still trying to access it.") { }
    }
}
