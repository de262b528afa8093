// Stand-in for the Unity engine: scenes as the Player builds them, with their root objects and events.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    /// <summary>
    /// Scenes exist only as the host creates them, keyed by handle; handle -1 is the
    /// DontDestroyOnLoad scene and is left out of sceneCount and lookups. Loading scene files
    /// always fails, and unloading completes at once.
    /// </summary>
    public enum LoadSceneMode { Single, Additive }

    public struct Scene : IEquatable<Scene>
    {
        internal int handle;
        public string name => SceneManager.Get(handle)?.name;
        public bool isLoaded => SceneManager.Get(handle)?.loaded ?? false;
        /// <summary>
        /// The build index follows creation order, Main being 0, so scenes made by CreateScene also
        /// get one, where Unity gives them -1.
        /// </summary>
        public int buildIndex => SceneManager.Get(handle) != null ? handle - 1 : -1;
        public int rootCount => GetRootGameObjects().Length;
        public bool IsValid() => SceneManager.Get(handle) != null;
        public GameObject[] GetRootGameObjects() { var h = handle; return GameObject.all.Where(g => !g.destroyed && g.transform.parent_ == null && g.scene.handle == h).ToArray(); }
        public bool Equals(Scene o) => handle == o.handle;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => handle;
        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
    }

    public static class SceneManager
    {
        internal class Entry { public string name; public bool loaded = true; }
        static readonly Dictionary<int, Entry> scenes = new Dictionary<int, Entry>();
        static int next = 1, active;
        internal static Entry Get(int h) => scenes.TryGetValue(h, out var e) ? e : null;
        internal static Scene dontDestroyScene => new Scene { handle = -1 };
        static SceneManager() { Reset(); }

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        public static int sceneCount => scenes.Count(s => s.Key > 0);
        public static Scene GetActiveScene() => new Scene { handle = active };
        public static bool SetActiveScene(Scene s)
        {
            if (!s.IsValid()) return false;
            var old = GetActiveScene(); active = s.handle;
            if (old != s) activeSceneChanged?.Invoke(old, s);
            return true;
        }
        public static Scene GetSceneByName(string name) => new Scene { handle = scenes.FirstOrDefault(s => s.Key > 0 && s.Value.name == name).Key };
        public static Scene GetSceneAt(int index) => new Scene { handle = scenes.Keys.Where(k => k > 0).OrderBy(k => k).ElementAt(index) };
        public static Scene CreateScene(string name)
        {
            var s = new Scene { handle = next++ };
            scenes[s.handle] = new Entry { name = name };
            return s;
        }
        // The host tells that a scene it built is ready.
        public static void RaiseSceneLoaded(Scene s, LoadSceneMode mode) => sceneLoaded?.Invoke(s, mode);
        // Only scenes the host builds exist: there are no scene files to load.
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
            return null;
        }
        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (!scene.IsValid() || go.transform.parent_ != null) throw new ArgumentException("Invalid scene or not a root GameObject.");
            go.dontDestroy = false; go.sceneHandle = scene.handle;
        }
        // Unloading destroys the scene's root objects and raises sceneUnloaded.
        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            var op = new AsyncOperation();
            if (!scene.IsValid()) return null;
            foreach (var g in scene.GetRootGameObjects()) Object.DestroyImmediate(g);
            scenes.Remove(scene.handle);
            // With no scene left, the active handle falls back to 0, which is not a valid scene.
            if (active == scene.handle) active = scenes.Keys.Where(k => k > 0).DefaultIfEmpty(0).First();
            sceneUnloaded?.Invoke(scene);
            op.FinishNow();
            return op;
        }
        public static AsyncOperation UnloadSceneAsync(string name) => UnloadSceneAsync(GetSceneByName(name));

        internal static void Reset()
        {
            scenes.Clear(); scenes[-1] = new Entry { name = "DontDestroyOnLoad" };
            next = 1; active = CreateScene("Main").handle;
        }
    }
}
