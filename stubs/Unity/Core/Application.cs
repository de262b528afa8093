// Stand-in for the Unity engine: Application with paths set by the host and Quit recording the exit code.
using System;
using System.IO;

namespace UnityEngine
{
    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11, LinuxPlayer = 13, LinuxEditor = 16, tvOS = 31 }

    public static class Application
    {
        static string persistent = Path.Combine(Path.GetTempPath(), "GarvoRia"), data = AppContext.BaseDirectory;
        // The host (Player, tests) sets where the game keeps its files.
        public static void SetPaths(string persistentPath, string dataPath)
        {
            persistent = persistentPath; data = dataPath;
            Directory.CreateDirectory(persistent);
            PlayerPrefs.ResetCache();
        }
        public static string persistentDataPath => persistent;
        public static string dataPath => data;
        public static string streamingAssetsPath => Path.Combine(data, "StreamingAssets");
        public static string temporaryCachePath => Path.Combine(persistent, "cache");
        public static RuntimePlatform platform => OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;
        // The game's own assembly (Assembly-CSharp) carries the version and name of the build.
        static System.Reflection.Assembly Game => Array.Find(AppDomain.CurrentDomain.GetAssemblies(), a => a.GetName().Name == "Assembly-CSharp") ?? System.Reflection.Assembly.GetEntryAssembly() ?? typeof(Application).Assembly;
        public static string version => Game.GetName().Version?.ToString(3) ?? "0.0.0";
        public static string identifier => Game.GetName().Name;
        public static bool isEditor => false;
        public static bool isPlaying => true;
        public static bool isBatchMode => Array.IndexOf(Environment.GetCommandLineArgs(), "-batchmode") >= 0;
        public static bool isFocused { get; set; } = true;
        public static bool isMobilePlatform => platform == RuntimePlatform.Android || platform == RuntimePlatform.IPhonePlayer;
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; }
        public static event Action lowMemory;
        public static event Action<string, string, LogType> logMessageReceived;
        internal static void RaiseLog(string msg, string stack, LogType t) => logMessageReceived?.Invoke(msg, stack, t);
        public static void RaiseLowMemory() => lowMemory?.Invoke();
        public static bool CanStreamedLevelBeLoaded(string levelName) => false;
        // URLs are not opened headless; the request is logged so runs can see it.
        public static void OpenURL(string url) => Debug.Log("[Application.OpenURL] " + url);
        public static void Quit() => Quit(0);
        public static void Quit(int exitCode) => PlayerHost.RequestQuit(exitCode);
    }
}
