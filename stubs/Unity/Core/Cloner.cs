// Stand-in for the Unity engine: Instantiate as a deep copy of a GameObject tree, references inside the copy remapped.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.Events;

namespace UnityEngine
{
    static class Cloner
    {
        const BindingFlags All = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        internal static Object Clone(Object original, Transform parent, bool worldStays, Action<Transform> place)
        {
            if (Object.IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            var srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                var copy = (Object)Activator.CreateInstance(original.GetType(), true);
                CopyFields(original, copy, new Dictionary<Object, Object>(), 0);
                copy.rawName = original.rawName + "(Clone)";
                if (copy is ScriptableObject so) so.Created();
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            var pairs = new List<(Component, Component)>();
            var root = Build(srcGo, map, pairs);
            root.rawName = srcGo.rawName + "(Clone)";
            foreach (var (a, b) in pairs) CopyFields(a, b, map, 0);
            var st = srcGo.transform; var rt = root.transform;
            rt.SetParentRaw(parent);
            if (worldStays || parent == null) { rt.position = st.position; rt.rotation = st.rotation; }
            place?.Invoke(rt);
            if (parent != null) Transform.Notify(rt, "OnTransformParentChanged");
            if (root.activeInHierarchy) root.HierarchyActiveChanged(true);
            return map[original];
        }

        static GameObject Build(GameObject src, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var go = new GameObject(src.rawName, false) { layer = src.layer, tag = src.tag, hideFlags = src.hideFlags };
            map[src] = go;
            go.AttachTransform((Transform)Activator.CreateInstance(src.transform.GetType(), true));
            var t = go.transform; var s = src.transform;
            t.localPosition = s.localPosition; t.localRotation = s.localRotation; t.localScale = s.localScale;
            if (!src.activeSelf) go.SetActiveSelfRaw(false);
            foreach (var c in src.components)
            {
                if (Object.IsNull(c)) continue;
                var n = c is Transform ? t : go.AddComponentInternal(c.GetType(), false);
                map[c] = n; pairs.Add((c, n));
                if (c is Behaviour b) ((Behaviour)n).SetEnabledRaw(b.enabled);
            }
            foreach (var ch in s.children)
                if (!Object.IsNull(ch)) Build(ch.gameObject, map, pairs).transform.SetParentRaw(t);
            return go;
        }

        static bool Core(Type t) => t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour) || t == typeof(Transform) || t == typeof(ScriptableObject);

        // Game types follow the serializer's rules (public or [SerializeField], serializable type);
        // the stand-in's own components keep all their state.
        static void CopyFields(object from, object to, Dictionary<Object, Object> map, int depth)
        {
            for (var t = from.GetType(); t != null && t != typeof(object); t = t.BaseType)
            {
                if (Core(t)) continue;
                bool strict = t.Assembly != typeof(Object).Assembly;
                foreach (var f in t.GetFields(All))
                {
                    if (f.IsDefined(typeof(NonSerializedAttribute)) || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    if (strict && (f.IsInitOnly || !(f.IsPublic || f.IsDefined(typeof(SerializeField))) || !Serializable(f.FieldType, 0))) continue;
                    var v = f.GetValue(from);
                    // A UnityEvent is not copied: the clone keeps its own event, or gets a new
                    // empty one, so listeners set on the original are lost. Unity's Instantiate
                    // carries the persistent listeners over.
                    if (v is UnityEventBase) { if (f.GetValue(to) == null) f.SetValue(to, Activator.CreateInstance(v.GetType())); continue; }
                    f.SetValue(to, CopyValue(v, map, depth, strict));
                }
            }
        }

        static object CopyValue(object v, Dictionary<Object, Object> map, int depth, bool strict)
        {
            switch (v)
            {
                // A null field stays null in the copy. Unity's serializer instead gives a null
                // field of a [Serializable] class, array or List type a fresh, empty value when it
                // instantiates.
                case null: return null;
                case Object o: return map.TryGetValue(o, out var m) ? m : o;
                case string _: return v;
                case Array a:
                    var na = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) na.SetValue(CopyValue(a.GetValue(i), map, depth + 1, strict), i);
                    return na;
            }
            var t = v.GetType();
            if (t.IsValueType) return v;
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var nl = (IList)Activator.CreateInstance(t);
                foreach (var e in (IList)v) nl.Add(CopyValue(e, map, depth + 1, strict));
                return nl;
            }
            if (depth < 8 && t.IsDefined(typeof(SerializableAttribute), false) && t.Assembly != typeof(object).Assembly && !typeof(Delegate).IsAssignableFrom(t))
            {
                var n = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                    ? Activator.CreateInstance(t, true) : RuntimeHelpers.GetUninitializedObject(t);
                CopyFields(v, n, map, depth + 1);
                return n;
            }
            return v;
        }

        static bool Serializable(Type t, int depth)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t) || typeof(UnityEventBase).IsAssignableFrom(t)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && Serializable(t.GetElementType(), depth + 1);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0], depth + 1);
            if (t.IsGenericType || t.IsAbstract || t.IsInterface) return false;
            if (t.IsValueType) return t.IsDefined(typeof(SerializableAttribute), false) || t.Assembly == typeof(Object).Assembly;
            return t.IsDefined(typeof(SerializableAttribute), false) && t.Assembly != typeof(object).Assembly && depth < 8;
        }
    }
}
