// Stand-in for the Unity engine: Resources from the "Resources" folder beside the game, TextAsset, and AssetBundle (no bundles here).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    /// <summary>
    /// Resources reads loose files from a Resources folder beside the program, not from built
    /// assets. Results are cached by requested type and path, so the same path can give a TextAsset
    /// and a Texture2D as separate objects. AssetBundle never yields a bundle.
    /// </summary>
    public class TextAsset : Object
    {
        readonly byte[] data;
        public TextAsset() : this("") { }
        public TextAsset(string text) { data = Encoding.UTF8.GetBytes(text ?? ""); }
        internal TextAsset(byte[] bytes) { data = bytes; }
        public string text => Encoding.UTF8.GetString(data);
        public byte[] bytes => data;
        public long dataSize => data.Length;
        public override string ToString() => text;
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> cache = new Dictionary<string, Object>();
        static readonly string[] images = { ".png", ".jpg", ".jpeg", ".tga", ".bmp", ".psd", ".gif" };
        internal static readonly List<WeakReference<Object>> assets = new List<WeakReference<Object>>();
        internal static void Track(Object o) { lock (assets) { if (assets.Count > 4096) assets.RemoveAll(w => !w.TryGetTarget(out var x) || x.destroyed); assets.Add(new WeakReference<Object>(o)); } }

        static string Root => Path.Combine(AppContext.BaseDirectory, "Resources");
        static string FindFile(string path)
        {
            var full = Path.Combine(Root, path.Replace('\\', '/'));
            var dir = Path.GetDirectoryName(full);
            if (!Directory.Exists(dir)) return null;
            var stem = Path.GetFileName(full);
            // When several files share the name, the alphabetically first one is taken.
            return Directory.EnumerateFiles(dir).Where(f => Path.GetFileNameWithoutExtension(f) == stem && !f.EndsWith(".meta")).OrderBy(f => f).FirstOrDefault();
        }

        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;
        public static Object Load(string path) => Load(path, typeof(Object));
        public static Object Load(string path, Type type)
        {
            var key = type.FullName + "|" + path;
            if (cache.TryGetValue(key, out var hit) && hit != null) return hit;
            var file = FindFile(path);
            var o = file == null ? null : FromFile(file, type);
            if (o != null) { o.name = Path.GetFileNameWithoutExtension(file); cache[key] = o; }
            return o;
        }
        public static T[] LoadAll<T>(string path) where T : Object
        {
            var dir = Path.Combine(Root, path);
            if (!Directory.Exists(dir)) return new T[0];
            return Directory.EnumerateFiles(dir).Where(f => !f.EndsWith(".meta")).OrderBy(f => f)
                .Select(f => Load<T>(Path.Combine(path, Path.GetFileNameWithoutExtension(f)))).Where(o => o != null).Distinct().ToArray();
        }

        // Text files become TextAsset; images Texture2D (or a Sprite made from one, by the rendering stand-in).
        static Object FromFile(string file, Type type)
        {
            bool image = images.Contains(Path.GetExtension(file).ToLowerInvariant());
            if (!image && type.IsAssignableFrom(typeof(TextAsset))) return new TextAsset(File.ReadAllBytes(file));
            if (!image) return null;
            if (type.IsAssignableFrom(typeof(Texture2D)))
            {
                var t = new Texture2D(2, 2);
                return t.LoadImage(File.ReadAllBytes(file)) ? t : null;
            }
            var sprite = typeof(Object).Assembly.GetType("UnityEngine.Sprite");
            if (sprite != null && type.IsAssignableFrom(sprite))
            {
                var t = new Texture2D(2, 2);
                if (!t.LoadImage(File.ReadAllBytes(file))) return null;
                var create = sprite.GetMethod("Create", new[] { typeof(Texture2D), typeof(Rect), typeof(Vector2) });
                return create?.Invoke(null, new object[] { t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f) }) as Object;
            }
            return null;
        }

        public static void UnloadAsset(Object assetToUnload)
        {
            foreach (var k in cache.Where(p => ReferenceEquals(p.Value, assetToUnload)).Select(p => p.Key).ToList()) cache.Remove(k);
        }
        public static AsyncOperation UnloadUnusedAssets()
        {
            foreach (var k in cache.Where(p => Object.IsNull(p.Value)).Select(p => p.Key).ToList()) cache.Remove(k);
            GC.Collect();
            // The operation is already finished when it is returned; Unity's runs over later
            // frames.
            var op = new AsyncOperation(); op.FinishNow(); return op;
        }

        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var r = Object.FindAll(typeof(T), FindObjectsInactive.Include).OfType<T>().ToList();
            lock (assets) foreach (var w in assets) if (w.TryGetTarget(out var o) && !o.destroyed && o is T t && !r.Contains(t)) r.Add(t);
            return r.ToArray();
        }
    }

    public class AssetBundle : Object
    {
        // No Unity asset bundle can be read here: every load answers null, as for a missing bundle.
        public static AssetBundle LoadFromFile(string path) { if (File.Exists(path)) Debug.LogError("Unable to read header from archive file: " + path); return null; }
        public static AssetBundle LoadFromMemory(byte[] binary) { if (binary != null && binary.Length > 0) Debug.LogError("Failed to decompress data for the AssetBundle 'Memory'."); return null; }
        public static AssetBundleCreateRequest LoadFromFileAsync(string path) { var r = new AssetBundleCreateRequest { assetBundle = LoadFromFile(path) }; r.FinishNow(); return r; }
        public Object[] LoadAllAssets() => new Object[0];
        public T[] LoadAllAssets<T>() where T : Object => new T[0];
        public T LoadAsset<T>(string name) where T : Object => null;
        public void Unload(bool unloadAllLoadedObjects) => DestroyImmediate(this);
    }
    public class AssetBundleCreateRequest : AsyncOperation { public AssetBundle assetBundle { get; internal set; } }
}
