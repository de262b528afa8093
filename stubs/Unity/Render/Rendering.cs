// Stand-in for the Unity engine: UnityEngine.Rendering types as data holders; command buffers only carry out their global settings.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLES3 = 11, Metal = 16, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21 }
    public enum IndexFormat { UInt16, UInt32 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
    public enum VertexAttribute { Position, Normal, Tangent, Color, TexCoord0, TexCoord1, TexCoord2, TexCoord3, TexCoord4, TexCoord5, TexCoord6, TexCoord7, BlendWeight, BlendIndices }

    public struct LocalKeyword { public bool isValid { get; internal set; } }
    // No shader source is known here, so no keyword is found.
    public struct LocalKeywordSpace { public LocalKeyword FindKeyword(string name) => new LocalKeyword(); }

    public struct ScriptableRenderContext { }
    public class ContextContainer { }

    // Nothing renders here, so these events are never raised.
    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;
    }

    public abstract class RenderPipelineAsset : ScriptableObject { }
    public class LensFlareDataSRP : ScriptableObject { }
    public abstract class RenderPipeline
    {
        /// <summary>
        /// Always false and SubmitRenderRequest does nothing. In Unity the answer depends on the
        /// active pipeline.
        /// </summary>
        public static bool SupportsRenderRequest<RequestData>(Camera camera, RequestData data) => false;
        public static void SubmitRenderRequest<RequestData>(Camera camera, RequestData data) { }
    }

    public static class GraphicsSettings
    {
        static RenderPipelineAsset urp;
        /// <summary>
        /// Lazily creates and caches a UniversalRenderPipelineAsset, so callers never see a null
        /// pipeline. Unity gives null when the built-in pipeline is in use.
        /// </summary>
        public static RenderPipelineAsset defaultRenderPipeline => urp != null ? urp : urp = ScriptableObject.CreateInstance<Universal.UniversalRenderPipelineAsset>();
        public static RenderPipelineAsset currentRenderPipeline => defaultRenderPipeline;
        public static bool useScriptableRenderPipelineBatching { get; set; } = true;
    }

    public struct RenderTargetIdentifier
    {
        internal Texture texture;
        public static implicit operator RenderTargetIdentifier(Texture tex) => new RenderTargetIdentifier { texture = tex };
    }

    // Draw and clear commands do nothing; global values are set when the buffer is executed.
    public class CommandBuffer : IDisposable
    {
        readonly List<Action> commands = new List<Action>();
        public string name { get; set; }
        internal void Execute() { foreach (var c in commands.ToArray()) c(); }
        public void Clear() => commands.Clear();
        public void Release() => commands.Clear();
        public void Dispose() => Release();
        public void SetRenderTarget(RenderTargetIdentifier rt) { }
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor) { }
        public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 proj) { }
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex, int shaderPass) { }
        public void DrawProcedural(Matrix4x4 matrix, Material material, int shaderPass, MeshTopology topology, int vertexCount) { }
        public void GenerateMips(RenderTargetIdentifier rt) { }
        public void SetGlobalVector(string name, Vector4 value) => commands.Add(() => Shader.SetGlobalVector(name, value));
        public void SetGlobalVector(int nameID, Vector4 value) => commands.Add(() => Shader.SetGlobalVector(nameID, value));
        public void SetGlobalTexture(string name, RenderTargetIdentifier value) => commands.Add(() => Shader.SetGlobalTexture(name, value.texture));
        public void SetGlobalTexture(int nameID, RenderTargetIdentifier value) => commands.Add(() => Shader.SetGlobalTexture(nameID, value.texture));
    }

    public struct AsyncGPUReadbackRequest
    {
        public bool hasError { get; internal set; }
        public int width { get; internal set; }
        public int height { get; internal set; }
        public Unity.Collections.NativeArray<T> GetData<T>(int layer = 0) where T : struct => throw new InvalidOperationException("Cannot access the data of a failed GPU readback.");
    }
    // There is no GPU to read back from: the callback gets a request that reports an error.
    public static class AsyncGPUReadback
    {
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, TextureFormat dstFormat, Action<AsyncGPUReadbackRequest> callback)
        {
            var r = new AsyncGPUReadbackRequest { hasError = true, width = Math.Max(1, src.width >> mipIndex), height = Math.Max(1, src.height >> mipIndex) };
            callback?.Invoke(r);
            return r;
        }
    }

    public class VolumeParameter<T>
    {
        public T value { get; set; }
        public bool overrideState { get; set; }
        public void Override(T x) { overrideState = true; value = x; }
    }

    public class VolumeComponent : ScriptableObject
    {
        public bool active { get; set; } = true;
    }

    public sealed class VolumeProfile : ScriptableObject
    {
        readonly List<VolumeComponent> components = new List<VolumeComponent>();
        /// <summary>
        /// The overrides argument is ignored here. In Unity, true turns on overrideState for every
        /// parameter of the new component; the duplicate check and its exception match Unity.
        /// </summary>
        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            if (components.Any(c => c is T)) throw new InvalidOperationException("Component already exists in the volume");
            var c = CreateInstance<T>();
            components.Add(c);
            return c;
        }
        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            component = components.OfType<T>().FirstOrDefault();
            return component != null;
        }
    }

    public class Volume : MonoBehaviour
    {
        public bool isGlobal { get; set; } = true;
        public float priority { get; set; }
        public VolumeProfile sharedProfile;
    }
}

namespace UnityEngine.Rendering.RenderGraphModule
{
    public class RenderGraph { }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat { None = 0, R8G8B8A8_UNorm = 4, R8G8B8A8_SRGB = 8 }
    public static class GraphicsFormatUtility
    {
        public static bool IsSRGBFormat(GraphicsFormat format) => format.ToString().EndsWith("_SRGB");
    }
}
