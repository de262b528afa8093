// Stand-in for the Unity engine: Material, MaterialPropertyBlock and Shader keep the values set on them (no GPU).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    // One stored property: kind 0 float (v.x), 1 colour/vector, 2 texture, 3 texture scale (xy) and offset (zw), 4 vector array.
    struct MatProp { public int id, kind; public Vector4 v; public Texture t; public Vector4[] a; }

    static class MatProps
    {
        internal static int Find(List<MatProp> l, int id, int kind) { for (int i = 0; i < l.Count; i++) if (l[i].id == id && l[i].kind == kind) return i; return -1; }
        internal static void Set(List<MatProp> l, MatProp p) { int i = Find(l, p.id, p.kind); if (i < 0) l.Add(p); else l[i] = p; }
        internal static MatProp? Get(List<MatProp> l, int id, int kind) { int i = Find(l, id, kind); return i < 0 ? (MatProp?)null : l[i]; }
    }

    public class Material : Object
    {
        List<MatProp> props = new List<MatProp>();
        List<string> keywords = new List<string>(), passesOff = new List<string>();
        int? queue;
        static readonly int MainTex = Shader.PropertyToID("_MainTex"), BaseMap = Shader.PropertyToID("_BaseMap"), ColorId = Shader.PropertyToID("_Color"), BaseColor = Shader.PropertyToID("_BaseColor");

        Material() { }
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader; rawName = source.rawName; props = new List<MatProp>(source.props.Select(p => { p.a = (Vector4[])p.a?.Clone(); return p; }));
            keywords = new List<string>(source.keywords); passesOff = new List<string>(source.passesOff); queue = source.queue; enableInstancing = source.enableInstancing;
        }
        public Shader shader { get; set; }
        public bool enableInstancing { get; set; }
        /// <summary>
        /// With no queue set, this reads 2000 rather than the shader's own queue as in Unity, since
        /// shaders here carry none; any negative value clears the setting.
        /// </summary>
        public int renderQueue { get => queue ?? 2000; set => queue = value < 0 ? (int?)null : value; }
        /// <summary>
        /// This is always 1; Unity gives the number of passes in the shader.
        /// </summary>
        public int passCount => 1;
        public string[] shaderKeywords => keywords.ToArray();
        public Color color { get => GetColor(props.Any(p => p.id == BaseColor) ? BaseColor : ColorId); set { SetColor(ColorId, value); SetColor(BaseColor, value); } }
        public Texture mainTexture { get => GetTexture(MainTex) ?? GetTexture(BaseMap); set { SetTexture(MainTex, value); SetTexture(BaseMap, value); } }

        // The shader's own property list isn't known here, so a material with a shader answers yes to any name.
        public bool HasProperty(string name) => shader != null;
        public bool HasProperty(int id) => shader != null;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int id, float value) => MatProps.Set(props, new MatProp { id = id, kind = 0, v = new Vector4(value, 0, 0, 0) });
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int id) => MatProps.Get(props, id, 0)?.v.x ?? 0f;
        public void SetColor(string name, Color value) => SetVector(Shader.PropertyToID(name), value);
        public void SetColor(int id, Color value) => SetVector(id, value);
        public Color GetColor(string name) => GetVector(Shader.PropertyToID(name));
        public Color GetColor(int id) => GetVector(id);
        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public void SetVector(int id, Vector4 value) => MatProps.Set(props, new MatProp { id = id, kind = 1, v = value });
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
        public Vector4 GetVector(int id) => MatProps.Get(props, id, 1)?.v ?? Vector4.zero;
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int id, Texture value) => MatProps.Set(props, new MatProp { id = id, kind = 2, t = value });
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int id) { var t = MatProps.Get(props, id, 2)?.t; return t != null ? t : null; }
        Vector4 ST(string name) => MatProps.Get(props, Shader.PropertyToID(name), 3)?.v ?? new Vector4(1, 1, 0, 0);
        public void SetTextureScale(string name, Vector2 value) { var s = ST(name); MatProps.Set(props, new MatProp { id = Shader.PropertyToID(name), kind = 3, v = new Vector4(value.x, value.y, s.z, s.w) }); }
        public void SetTextureOffset(string name, Vector2 value) { var s = ST(name); MatProps.Set(props, new MatProp { id = Shader.PropertyToID(name), kind = 3, v = new Vector4(s.x, s.y, value.x, value.y) }); }
        public Vector2 GetTextureScale(string name) => ST(name);
        public void SetVectorArray(string name, Vector4[] values) => SetVectorArray(Shader.PropertyToID(name), values);
        public void SetVectorArray(int id, Vector4[] values) => MatProps.Set(props, new MatProp { id = id, kind = 4, a = (Vector4[])values.Clone() });
        public void SetVectorArray(int id, List<Vector4> values) => SetVectorArray(id, values.ToArray());

        public void EnableKeyword(string keyword) { if (!keywords.Contains(keyword)) keywords.Add(keyword); }
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
        public void SetShaderPassEnabled(string passName, bool enabled) { passesOff.Remove(passName); if (!enabled) passesOff.Add(passName); }
        public bool GetShaderPassEnabled(string passName) => !passesOff.Contains(passName);
        /// <summary>
        /// This only checks the index against passCount and binds nothing; Unity activates the pass
        /// for immediate drawing.
        /// </summary>
        public bool SetPass(int pass) => pass >= 0 && pass < passCount;
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly List<MatProp> props = new List<MatProp>();
        public void Clear() => props.Clear();
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int id, float value) => MatProps.Set(props, new MatProp { id = id, kind = 0, v = new Vector4(value, 0, 0, 0) });
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int id, Texture value) => MatProps.Set(props, new MatProp { id = id, kind = 2, t = value });
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly List<MatProp> globals = new List<MatProp>();
        static readonly HashSet<string> globalKeywords = new HashSet<string>();

        Shader() { }
        // The game's shaders are all taken to be in the build; one Shader object per name.
        public static Shader Find(string name)
        {
            // A name that has no shader still yields a new Shader, unlike Unity, which returns
            // null.
            lock (found) { if (!found.TryGetValue(name, out var s) || s == null) found[name] = s = new Shader { name = name }; return s; }
        }
        /// <summary>
        /// This is always true; Unity reports false for a shader the platform can't run.
        /// </summary>
        public bool isSupported => true;
        public LocalKeywordSpace keywordSpace => new LocalKeywordSpace();
        /// <summary>
        /// This always returns 0, so the two lookups below throw for every index; Unity counts the
        /// shader's declared properties.
        /// </summary>
        public int GetPropertyCount() => 0;
        public string GetPropertyName(int propertyIndex) => throw new ArgumentOutOfRangeException(nameof(propertyIndex));
        public ShaderPropertyType GetPropertyType(int propertyIndex) => throw new ArgumentOutOfRangeException(nameof(propertyIndex));

        public static int PropertyToID(string name) { lock (ids) { if (!ids.TryGetValue(name, out var id)) ids[name] = id = ids.Count + 1; return id; } }
        public static void SetGlobalFloat(string name, float value) => SetGlobalFloat(PropertyToID(name), value);
        public static void SetGlobalFloat(int id, float value) => MatProps.Set(globals, new MatProp { id = id, kind = 0, v = new Vector4(value, 0, 0, 0) });
        public static float GetGlobalFloat(string name) => MatProps.Get(globals, PropertyToID(name), 0)?.v.x ?? 0f;
        public static void SetGlobalVector(string name, Vector4 value) => SetGlobalVector(PropertyToID(name), value);
        public static void SetGlobalVector(int id, Vector4 value) => MatProps.Set(globals, new MatProp { id = id, kind = 1, v = value });
        public static void SetGlobalTexture(string name, Texture value) => SetGlobalTexture(PropertyToID(name), value);
        public static void SetGlobalTexture(int id, Texture value) => MatProps.Set(globals, new MatProp { id = id, kind = 2, t = value });
        public static void EnableKeyword(string keyword) => globalKeywords.Add(keyword);
        public static void DisableKeyword(string keyword) => globalKeywords.Remove(keyword);
        public static bool IsKeywordEnabled(string keyword) => globalKeywords.Contains(keyword);
    }
}
