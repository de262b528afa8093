// Stand-in for the Unity engine: JsonUtility handing on to Newtonsoft.Json with the engine serializer's field rules.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public static class JsonUtility
    {
        // Public and [SerializeField] fields only, no properties; nested classes must be [Serializable];
        // engine objects, dictionaries and interfaces are left out.
        class Resolver : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type t)
            {
                var r = new List<MemberInfo>();
                for (var b = t; b != null && b != typeof(object) && b != typeof(Object); b = b.BaseType)
                    foreach (var f in b.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if ((f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsDefined(typeof(NonSerializedAttribute)) && !f.IsInitOnly && Ok(f.FieldType, 0)) r.Add(f);
                if (t.IsValueType && t.Assembly == typeof(Object).Assembly)
                    r.AddRange(t.GetProperties(BindingFlags.Instance | BindingFlags.Public).Where(p => t.GetField("<" + p.Name + ">k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic) != null));
                return r;
            }
            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization ms)
            {
                var p = base.CreateProperty(member, ms);
                p.Readable = p.Writable = true;
                return p;
            }
            static bool Ok(Type t, int d)
            {
                if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal)) return true;
                if (typeof(Object).IsAssignableFrom(t) || typeof(Delegate).IsAssignableFrom(t) || d > 8) return false;
                if (t.IsArray) return t.GetArrayRank() == 1 && Ok(t.GetElementType(), d + 1);
                if (t.IsGenericType) return t.GetGenericTypeDefinition() == typeof(List<>) && Ok(t.GetGenericArguments()[0], d + 1);
                if (t.IsAbstract || t.IsInterface) return false;
                return t.IsDefined(typeof(SerializableAttribute), false) || (t.IsValueType && t.Assembly == typeof(Object).Assembly);
            }
        }

        static JsonSerializerSettings Settings(bool pretty) => new JsonSerializerSettings
        {
            ContractResolver = new Resolver(),
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            Formatting = pretty ? Formatting.Indented : Formatting.None,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor,
            FloatParseHandling = FloatParseHandling.Double,
            Error = (s, e) => { if (e.CurrentObject != null && e.ErrorContext.Member != null) e.ErrorContext.Handled = true; }
        };

        public static string ToJson(object obj) => ToJson(obj, false);
        /// <summary>
        /// Any object goes straight to Newtonsoft.Json here, so a top-level array, list or
        /// primitive is written out as JSON, while Unity's JsonUtility only handles a class or
        /// struct at the top level.
        /// </summary>
        public static string ToJson(object obj, bool prettyPrint) => obj == null ? "" : JsonConvert.SerializeObject(obj, Settings(prettyPrint));
        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrWhiteSpace(json)) return type.IsValueType ? Activator.CreateInstance(type) : null;
            try { return JsonConvert.DeserializeObject(json, type, Settings(false)); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
        }
        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (string.IsNullOrWhiteSpace(json)) return;
            try { JsonConvert.PopulateObject(json, objectToOverwrite, Settings(false)); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
        }
    }
}
