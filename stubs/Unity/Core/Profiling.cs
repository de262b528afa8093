// Stand-in for the Unity engine: Profiler memory figures from the .NET runtime, render counters absent, and the player loop.
using System;
using System.Collections.Generic;

namespace UnityEngine.Profiling
{
    /// <summary>
    /// Memory figures come from the .NET garbage collector and process working set, plus the
    /// texture total, not from an engine heap. GetRuntimeMemorySizeLong gives 0 for anything but a
    /// Texture2D, where Unity reports a size for any object. The player loop only runs delegates
    /// that the program itself installs.
    /// </summary>
    public static class Profiler
    {
        public static long GetTotalAllocatedMemoryLong() => GC.GetTotalMemory(false) + (long)Texture.currentTextureMemory;
        public static long GetTotalReservedMemoryLong() => Environment.WorkingSet;
        public static long GetMonoUsedSizeLong() => GC.GetTotalMemory(false);
        public static long GetMonoHeapSizeLong() => GC.GetGCMemoryInfo().HeapSizeBytes;
        public static long GetAllocatedMemoryForGraphicsDriver() => (long)Texture.currentTextureMemory;
        public static long GetRuntimeMemorySizeLong(Object o) => o is Texture2D t ? t.bytes : 0;
    }
}

namespace Unity.Profiling
{
    public enum ProfilerRecorderOptions { None = 0, Default = 24 }
    public struct ProfilerCategory
    {
        readonly string name;
        ProfilerCategory(string n) { name = n; }
        public static ProfilerCategory Render => new ProfilerCategory("Render");
        public string Name => name;
    }
    // No renderer runs here, so no render counter exists: recorders are not valid and read 0.
    public struct ProfilerRecorder : IDisposable
    {
        public static ProfilerRecorder StartNew(ProfilerCategory category, string statName, int capacity = 1, ProfilerRecorderOptions options = ProfilerRecorderOptions.Default) => new ProfilerRecorder();
        public bool Valid => false;
        public long LastValue => 0;
        public void Dispose() { }
    }
}

namespace UnityEngine.PlayerLoop
{
    public struct TimeUpdate { }
    public struct Initialization { }
    public struct EarlyUpdate { }
    public struct FixedUpdate { }
    public struct PreUpdate { }
    public struct Update { }
    public struct PreLateUpdate { }
    public struct PostLateUpdate { public struct FinishFrameRendering { } }
}

namespace UnityEngine.LowLevel
{
    public struct PlayerLoopSystem
    {
        public Type type;
        public PlayerLoopSystem[] subSystemList;
        public UpdateFunction updateDelegate;
        public delegate void UpdateFunction();
    }

    // The frame loop runs each phase's systems in order (PlayerHost.Frame); the engine's own steps have no delegate.
    public static class PlayerLoop
    {
        static PlayerLoopSystem current = Default();
        /// <summary>
        /// The default loop holds only the eight phase types and the one FinishFrameRendering
        /// subsystem, none with a delegate, whereas Unity's default lists many engine subsystems
        /// under each phase.
        /// </summary>
        static PlayerLoopSystem Default()
        {
            PlayerLoopSystem P(Type t, params PlayerLoopSystem[] sub) => new PlayerLoopSystem { type = t, subSystemList = sub };
            return P(null, P(typeof(global::UnityEngine.PlayerLoop.TimeUpdate)), P(typeof(global::UnityEngine.PlayerLoop.Initialization)), P(typeof(global::UnityEngine.PlayerLoop.EarlyUpdate)),
                P(typeof(global::UnityEngine.PlayerLoop.FixedUpdate)), P(typeof(global::UnityEngine.PlayerLoop.PreUpdate)), P(typeof(global::UnityEngine.PlayerLoop.Update)), P(typeof(global::UnityEngine.PlayerLoop.PreLateUpdate)),
                P(typeof(global::UnityEngine.PlayerLoop.PostLateUpdate), P(typeof(global::UnityEngine.PlayerLoop.PostLateUpdate.FinishFrameRendering))));
        }
        public static PlayerLoopSystem GetCurrentPlayerLoop() => current;
        public static PlayerLoopSystem GetDefaultPlayerLoop() => Default();
        public static void SetPlayerLoop(PlayerLoopSystem loop) => current = loop;
        internal static void Run(Type phase)
        {
            foreach (var s in current.subSystemList ?? new PlayerLoopSystem[0])
                if (s.type == phase) Run(s);
        }
        static void Run(PlayerLoopSystem s)
        {
            if (s.updateDelegate != null)
                try { s.updateDelegate(); } catch (Exception e) { Debug.LogException(e); }
            foreach (var c in s.subSystemList ?? new PlayerLoopSystem[0]) Run(c);
        }
        internal static void Reset() => current = Default();
    }
}
