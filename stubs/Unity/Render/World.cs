// Stand-in for the Unity engine: Light, QualitySettings and RenderSettings keep what is set (nothing is lit or drawn).
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum LightType { Spot = 0, Directional = 1, Point = 2 }
    public enum LightShadows { None, Hard, Soft }
    public enum FogMode { Linear = 1, Exponential = 2, ExponentialSquared = 3 }
    public enum ColorSpace { Uninitialized = -1, Gamma = 0, Linear = 1 }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
    }

    public static class QualitySettings
    {
        /// <summary>
        /// This stub always has one level; Unity lists the project's quality levels.
        /// </summary>
        public static string[] names => new[] { "Default" };
        // No level has its own pipeline asset; GraphicsSettings.currentRenderPipeline serves them all.
        public static RenderPipelineAsset GetRenderPipelineAssetAt(int index) => null;
        /// <summary>
        /// This is always Linear here; Unity reports the project's colour space.
        /// </summary>
        public static ColorSpace activeColorSpace => ColorSpace.Linear;
        public static int vSyncCount { get; set; } = 1;
        public static float lodBias { get; set; } = 1f;
        public static int maximumLODLevel { get; set; }
        public static int globalTextureMipmapLimit { get; set; }
    }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static float fogDensity { get; set; } = 0.01f;
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
        public static Material skybox { get; set; }
    }
}
