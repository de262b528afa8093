// Stand-in for the Unity engine: Screen (size set by the Player), Display, SystemInfo, Cursor, keyboard and screenshots.
using System;
using System.IO;

namespace UnityEngine
{
    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }
    public struct RefreshRate { public uint numerator, denominator; public double value => denominator == 0 ? 0 : (double)numerator / denominator; }
    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public RefreshRate refreshRateRatio { get; set; }
        public override string ToString() => $"{width} x {height} @ {refreshRateRatio.value}Hz";
    }

    public static class Screen
    {
        /// <summary>
        /// In this stub the size starts at 1920 by 1080 and changes only through SetResolution,
        /// which applies it at once, unlike Unity, where a resolution change takes effect after the
        /// current frame.
        /// </summary>
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static float dpi { get; set; } = 96f;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.Windowed;
        public static bool fullScreen { get => fullScreenMode != FullScreenMode.Windowed; set => fullScreenMode = value ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed; }
        public static Rect safeArea => new Rect(0, 0, width, height);
        // The display's own mode: a resolution change sizes the window, the display keeps its native size.
        public static Resolution currentResolution => new Resolution { width = 1920, height = 1080, refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 } };
        public static void SetResolution(int w, int h, FullScreenMode mode) { width = Math.Max(1, w); height = Math.Max(1, h); fullScreenMode = mode; }
        public static void SetResolution(int w, int h, bool full) => SetResolution(w, h, full ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed);
    }

    public class Display
    {
        public static Display main { get; } = new Display();
        public int systemWidth => Screen.currentResolution.width;
        public int systemHeight => Screen.currentResolution.height;
    }

    public enum BatteryStatus { Unknown, Charging, Discharging, NotCharging, Full }
    public static class SystemInfo
    {
        public static BatteryStatus batteryStatus => BatteryStatus.Unknown;
        public static string deviceModel => Environment.MachineName;
        public static string operatingSystem => Environment.OSVersion.ToString();
        public static string processorType => System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture + " x" + Environment.ProcessorCount;
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
        public static string graphicsDeviceName => "Null Device";
        public static string graphicsDeviceVendor => "None";
        public static string graphicsDeviceVersion => "NULL 1.0 [1.0]";
        public static int graphicsMemorySize => 0;
        public static int graphicsShaderLevel => 50;
        public static bool graphicsUVStartsAtTop => false;
        public static bool supportsComputeShaders => false;
        public static Rendering.GraphicsDeviceType graphicsDeviceType => Rendering.GraphicsDeviceType.Null;
        public static bool supportsAsyncGPUReadback => false;
    }

    public enum CursorMode { Auto, ForceSoftware }
    public static class Cursor
    {
        public static Texture2D current { get; private set; }
        /// <summary>
        /// Only the texture is kept here, so hotspot and cursorMode are ignored and nothing is
        /// shown, unlike Unity, which replaces the visible cursor.
        /// </summary>
        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode) => current = texture;
    }

    public enum TouchScreenKeyboardType { Default, ASCIICapable, NumbersAndPunctuation, URL, NumberPad, PhonePad, NamePhonePad, EmailAddress, Social, Search, DecimalPad }
    public class TouchScreenKeyboard
    {
        // No on-screen keyboard covers the headless screen.
        public static Rect area => new Rect(0, 0, 0, 0);
    }

    public static class ScreenCapture
    {
        // Nothing is drawn here, so a capture is a cleared frame of the screen's size.
        public static Texture2D CaptureScreenshotAsTexture()
        {
            var t = new Texture2D(Screen.width, Screen.height, TextureFormat.RGBA32, false);
            var px = new Color32[Screen.width * Screen.height];
            for (int i = 0; i < px.Length; i++) px[i] = new Color32(0, 0, 0, 255);
            t.SetPixels32(px); t.Apply();
            return t;
        }
        /// <summary>
        /// The body is empty, so the render texture keeps its contents, unlike Unity, which copies
        /// the screen into it.
        /// </summary>
        public static void CaptureScreenshotIntoRenderTexture(RenderTexture renderTexture) { }
        public static void CaptureScreenshot(string filename)
        {
            var t = CaptureScreenshotAsTexture();
            var path = Path.IsPathRooted(filename) ? filename : Path.Combine(Application.persistentDataPath, filename);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, t.EncodeToPNG());
            Object.DestroyImmediate(t);
        }
    }

    public struct FrameTiming
    {
        public ulong frameStartTimestamp;
        public double cpuFrameTime, cpuMainThreadFrameTime, cpuMainThreadPresentWaitTime, cpuRenderThreadFrameTime, gpuFrameTime;
    }
    public static class FrameTimingManager
    {
        static FrameTiming last;
        public static void CaptureFrameTimings() => last = PlayerHost.lastTiming;
        /// <summary>
        /// This returns at most one timing, whatever numFrames asks for: the last one
        /// CaptureFrameTimings took from PlayerHost. It returns nothing while that timing's
        /// timestamp is still zero, unlike Unity, which can fill up to numFrames entries.
        /// </summary>
        public static uint GetLatestTimings(uint numFrames, FrameTiming[] timings)
        {
            if (numFrames == 0 || timings == null || timings.Length == 0 || last.frameStartTimestamp == 0) return 0;
            timings[0] = last;
            return 1;
        }
    }

    public struct Hash128 : IEquatable<Hash128>
    {
        readonly ulong a, b;
        Hash128(ulong a, ulong b) { this.a = a; this.b = b; }
        public static Hash128 Compute(string data)
        {
            var h = System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(data ?? ""));
            return new Hash128(BitConverter.ToUInt64(h, 0), BitConverter.ToUInt64(h, 8));
        }
        public bool Equals(Hash128 o) => a == o.a && b == o.b;
        public override bool Equals(object o) => o is Hash128 h && Equals(h);
        public override int GetHashCode() => HashCode.Combine(a, b);
        public override string ToString() => a.ToString("x16") + b.ToString("x16");
    }

    [Serializable] public struct Keyframe { public float time, value, inTangent, outTangent; public Keyframe(float time, float value) { this.time = time; this.value = value; inTangent = outTangent = 0f; } }
    [Serializable] public class AnimationCurve { public Keyframe[] keys; public AnimationCurve(params Keyframe[] keys) { this.keys = keys ?? new Keyframe[0]; } }
    [Serializable] public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color col, float time) { color = col; this.time = time; } }
    [Serializable] public struct GradientAlphaKey { public float alpha, time; public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; } }
    [Serializable]
    public class Gradient
    {
        public GradientColorKey[] colorKeys { get; set; } = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        public GradientAlphaKey[] alphaKeys { get; set; } = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
    }
}
