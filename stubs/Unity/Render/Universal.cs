// Stand-in for the Unity engine: the Universal Render Pipeline's asset, camera data, volume effects and render pass bases as data holders.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering.RenderGraphModule;

namespace UnityEngine.Rendering.Universal
{
    public enum AntialiasingMode { None, FastApproximateAntialiasing, SubpixelMorphologicalAntiAliasing, TemporalAntiAliasing }
    public enum CameraOverrideOption { Off, On, UsePipelineSettings }
    public enum CameraRenderType { Base, Overlay }
    public enum DepthOfFieldMode { Off, Gaussian, Bokeh }
    public enum UpscalingFilterSelection { Auto, Linear, Point, FSR, STP }
    public enum TemporalAAQuality { VeryLow, Low, Medium, High, VeryHigh }
    public enum RenderPassEvent { BeforeRendering = 0, BeforeRenderingOpaques = 250, AfterRenderingOpaques = 300, BeforeRenderingTransparents = 450, AfterRenderingTransparents = 500, AfterRendering = 1000 }
    [Flags] public enum ScriptableRenderPassInput { None = 0, Depth = 1, Normal = 2, Color = 4, Motion = 8 }

    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        public float renderScale { get; set; } = 1f;
        public int msaaSampleCount { get; set; } = 1;
        public float shadowDistance { get; set; } = 50f;
        public float cascadeBorder { get; set; } = 0.2f;
        public bool supportsCameraDepthTexture { get; set; }
        public UpscalingFilterSelection upscalingFilter { get; set; }
        public bool useSRPBatcher { get; set; } = true;
    }

    public static class UniversalRenderPipeline
    {
        public static UniversalRenderPipelineAsset asset => GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
        public class SingleCameraRequest { public RenderTexture destination; }
    }

    public static class TemporalAA
    {
        public struct Settings
        {
            public TemporalAAQuality quality { get; set; }
            public float contrastAdaptiveSharpening { get; set; }
            public float baseBlendFactor { get; set; }
            public float jitterScale { get; set; }
        }
    }

    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        TemporalAA.Settings taa = new TemporalAA.Settings { quality = TemporalAAQuality.High, baseBlendFactor = 0.9f, jitterScale = 1f };
        ScriptableRenderer renderer;
        public CameraRenderType renderType { get; set; }
        public AntialiasingMode antialiasing { get; set; }
        public bool dithering { get; set; }
        public bool renderPostProcessing { get; set; }
        public bool renderShadows { get; set; } = true;
        public bool stopNaN { get; set; }
        public CameraOverrideOption requiresColorOption { get; set; } = CameraOverrideOption.UsePipelineSettings;
        public CameraOverrideOption requiresDepthOption { get; set; } = CameraOverrideOption.UsePipelineSettings;
        public bool requiresDepthTexture => requiresDepthOption == CameraOverrideOption.On
            || requiresDepthOption == CameraOverrideOption.UsePipelineSettings && UniversalRenderPipeline.asset != null && UniversalRenderPipeline.asset.supportsCameraDepthTexture;
        /// <summary>
        /// In this stub, each camera creates its own ScriptableRenderer the first time this is
        /// read, and passes queued on it never run; in URP this returns the renderer taken from the
        /// pipeline asset.
        /// </summary>
        public ScriptableRenderer scriptableRenderer => renderer ??= new ScriptableRenderer();
        public ref TemporalAA.Settings taaSettings => ref taa;
    }

    public static class CameraExtensions
    {
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera)
            => camera.TryGetComponent<UniversalAdditionalCameraData>(out var d) ? d : camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
    }

    public class DepthOfField : VolumeComponent
    {
        public VolumeParameter<DepthOfFieldMode> mode = new VolumeParameter<DepthOfFieldMode>();
        public VolumeParameter<float> gaussianStart = new VolumeParameter<float> { value = 10f };
        public VolumeParameter<float> gaussianEnd = new VolumeParameter<float> { value = 30f };
        public VolumeParameter<float> gaussianMaxRadius = new VolumeParameter<float> { value = 1f };
        public VolumeParameter<bool> highQualitySampling = new VolumeParameter<bool>();
    }

    public class Vignette : VolumeComponent
    {
        public VolumeParameter<float> intensity = new VolumeParameter<float>();
        public VolumeParameter<float> smoothness = new VolumeParameter<float> { value = 0.2f };
    }

    // Passes enqueued here are not run: nothing renders.
    public class ScriptableRenderer
    {
        public void EnqueuePass(ScriptableRenderPass pass) { }
    }

    public abstract class ScriptableRenderPass
    {
        public RenderPassEvent renderPassEvent { get; set; }
        internal ScriptableRenderPassInput input;
        public void ConfigureInput(ScriptableRenderPassInput passInput) => input = passInput;
        public virtual void RecordRenderGraph(RenderGraph renderGraph, ContextContainer frameData) { }
    }

    public abstract class ScriptableRendererFeature : ScriptableObject
    {
        public bool isActive { get; private set; } = true;
        public void SetActive(bool active) => isActive = active;
    }

    public abstract class ScriptableRendererData : ScriptableObject
    {
        public List<ScriptableRendererFeature> rendererFeatures { get; } = new List<ScriptableRendererFeature>();
    }
}
