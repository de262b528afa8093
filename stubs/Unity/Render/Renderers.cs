// Stand-in for the Unity engine: renderers, MeshFilter, billboards and LODGroup as data holders (nothing is drawn).
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MotionVectorGenerationMode { Camera, Object, ForceNoMotion }
    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }
    public enum LODFadeMode { None, CrossFade, SpeedTree }

    public class Renderer : Component
    {
        Bounds? _bounds, _localBounds;
        Material[] mats = new Material[0];
        bool instanced;
        internal MaterialPropertyBlock block;
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        /// <summary>
        /// Always false in this stub. In Unity it is true while any camera renders this renderer.
        /// </summary>
        public bool isVisible => false;
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; } = MotionVectorGenerationMode.Object;

        internal virtual Mesh meshForBounds => GetComponent<MeshFilter>()?.sharedMesh;
        public Bounds localBounds
        {
            get { var m = meshForBounds; return _localBounds ?? (m != null ? m.bounds : default); }
            set => _localBounds = value;
        }
        // World bounds: the local bounds' corners through the transform, unless set.
        public Bounds bounds
        {
            get
            {
                if (_bounds.HasValue) return _bounds.Value;
                var lb = localBounds; var m = transform.localToWorldMatrix;
                var b = new Bounds(m.MultiplyPoint3x4(lb.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(m.MultiplyPoint3x4(lb.center + Vector3.Scale(lb.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return b;
            }
            set => _bounds = value;
        }

        public Material sharedMaterial { get => mats.Length > 0 ? mats[0] : null; set { if (mats.Length == 0) mats = new Material[1]; mats[0] = value; } }
        public Material[] sharedMaterials { get => (Material[])mats.Clone(); set => mats = value != null ? (Material[])value.Clone() : new Material[0]; }
        public void GetSharedMaterials(List<Material> m) { m.Clear(); m.AddRange(mats); }
        public void SetSharedMaterials(List<Material> m) => mats = m.ToArray();
        // material / materials give this renderer its own copies, made on first use.
        public Material[] materials
        {
            get
            {
                if (!instanced) { instanced = true; for (int i = 0; i < mats.Length; i++) if (mats[i] != null) mats[i] = new Material(mats[i]); }
                return (Material[])mats.Clone();
            }
        }
        public Material material => mats.Length > 0 ? materials[0] : null;
        public void SetPropertyBlock(MaterialPropertyBlock properties) => block = properties;
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public SkinQuality quality { get; set; }
        public bool updateWhenOffscreen { get; set; }
        internal override Mesh meshForBounds => sharedMesh;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class BillboardAsset : Object
    {
        Vector4[] coords = new Vector4[0];
        public float width { get; set; } = 1f;
        public float height { get; set; } = 1f;
        public float bottom { get; set; }
        public int imageCount => coords.Length;
        public Material material { get; set; }
        public Vector4[] GetImageTexCoords() => (Vector4[])coords.Clone();
    }

    public class BillboardRenderer : Renderer
    {
        public BillboardAsset billboard { get; set; }
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;
    }

    public class LODGroup : Component
    {
        /// <summary>
        /// Nothing in this stub ever fills lods, so GetLODs always returns an empty array. Unity
        /// returns the group's configured levels.
        /// </summary>
        LOD[] lods = new LOD[0];
        public static float crossFadeAnimationDuration { get; set; } = 0.5f;
        public bool animateCrossFading { get; set; }
        public LODFadeMode fadeMode { get; set; }
        public float size { get; set; } = 1f;
        public LOD[] GetLODs() => (LOD[])lods.Clone();
    }
}
