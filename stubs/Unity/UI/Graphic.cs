// Stand-in for Unity's UI graphics: Graphic, MaskableGraphic, Image, RawImage, VertexHelper, mesh effects, scaler, masks, fitters.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    // Dirty graphics are rebuilt (OnPopulateMesh, then the BaseMeshEffects) by Canvas.ForceUpdateCanvases or when read.
    public sealed class CanvasUpdateRegistry
    {
        public static CanvasUpdateRegistry instance { get; } = new CanvasUpdateRegistry();
        internal static readonly HashSet<Graphic> dirty = new HashSet<Graphic>();
        internal static void PerformUpdate()
        {
            while (dirty.Count > 0)
            {
                var l = new List<Graphic>(dirty); dirty.Clear();
                foreach (var g in l) if (g != null && g.IsActive()) g.Rebuild();
            }
        }
    }

    [RequireComponent(typeof(RectTransform)), RequireComponent(typeof(CanvasRenderer))]
    public abstract class Graphic : UIBehaviour
    {
        static Texture2D white;
        protected static Texture2D s_WhiteTexture => white ??= Texture2D.whiteTexture;
        [SerializeField] protected Color m_Color = Color.white;
        protected Material m_Material;
        bool dirtyVerts;
        internal readonly List<UIVertex> vertices = new List<UIVertex>();
        internal readonly List<int> indices = new List<int>();

        public virtual Color color { get => m_Color; set { if (m_Color == value) return; m_Color = value; SetVerticesDirty(); } }
        public virtual bool raycastTarget { get; set; } = true;
        public Vector4 raycastPadding { get; set; }
        public RectTransform rectTransform => transform as RectTransform;
        public virtual Material material { get => m_Material; set { m_Material = value; SetMaterialDirty(); } }
        public virtual Texture mainTexture => s_WhiteTexture;
        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>() ?? gameObject.AddComponent<CanvasRenderer>();
        public Canvas canvas
        {
            get
            {
                foreach (var c in GetComponentsInParent<Canvas>(false)) if (c.isActiveAndEnabled) return c;
                return null;
            }
        }

        public virtual void SetAllDirty() { SetVerticesDirty(); SetMaterialDirty(); }
        public virtual void SetVerticesDirty() { dirtyVerts = true; if (IsActive()) CanvasUpdateRegistry.dirty.Add(this); }
        /// <summary>
        /// This does nothing in this stub, so material and texture changes queue no rebuild; Unity
        /// registers the graphic for a material update.
        /// </summary>
        public virtual void SetMaterialDirty() { }
        /// <summary>
        /// This is always the plain rect here; Unity rounds it to pixels when the canvas is pixel
        /// perfect and not in world space.
        /// </summary>
        public Rect GetPixelAdjustedRect() => rectTransform.rect;

        protected override void OnEnable() { base.OnEnable(); SetAllDirty(); }
        protected override void OnDisable() { CanvasUpdateRegistry.dirty.Remove(this); base.OnDisable(); }
        protected override void OnDestroy() { CanvasUpdateRegistry.dirty.Remove(this); base.OnDestroy(); }
        protected override void OnRectTransformDimensionsChange() { base.OnRectTransformDimensionsChange(); SetVerticesDirty(); }
        void OnTransformParentChanged() => SetVerticesDirty();

        internal void Rebuild()
        {
            dirtyVerts = false;
            try { UpdateGeometry(); } catch (Exception e) { Debug.LogException(e, this); }
        }
        // The mesh as last built; a dirty graphic is rebuilt first.
        internal List<UIVertex> Built() { if (dirtyVerts && IsActive()) { CanvasUpdateRegistry.dirty.Remove(this); Rebuild(); } return vertices; }

        protected virtual void UpdateGeometry()
        {
            var vh = new VertexHelper();
            OnPopulateMesh(vh);
            foreach (var e in GetComponents<BaseMeshEffect>()) if (e.isActiveAndEnabled) e.ModifyMesh(vh);
            vh.Take(vertices, indices);
        }

        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Quad(vh, GetPixelAdjustedRect(), color, new Rect(0f, 0f, 1f, 1f));
        }
        internal static void Quad(VertexHelper vh, Rect r, Color32 c, Rect uv)
        {
            int i = vh.currentVertCount;
            vh.AddVert(new Vector3(r.xMin, r.yMin), c, new Vector4(uv.xMin, uv.yMin));
            vh.AddVert(new Vector3(r.xMin, r.yMax), c, new Vector4(uv.xMin, uv.yMax));
            vh.AddVert(new Vector3(r.xMax, r.yMax), c, new Vector4(uv.xMax, uv.yMax));
            vh.AddVert(new Vector3(r.xMax, r.yMin), c, new Vector4(uv.xMax, uv.yMin));
            vh.AddTriangle(i, i + 1, i + 2); vh.AddTriangle(i + 2, i + 3, i);
        }
    }

    public abstract class MaskableGraphic : Graphic
    {
        [Serializable] public class CullStateChangedEvent : UnityEvent<bool> { }
        public CullStateChangedEvent onCullStateChanged { get; set; } = new CullStateChangedEvent();
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Filled }
        public enum FillMethod { Horizontal, Radial360 }
        Sprite _sprite;
        float _fill = 1f;
        public Sprite sprite { get => _sprite; set { if (_sprite == value) return; _sprite = value; SetAllDirty(); } }
        /// <summary>
        /// This is read-only and always the sprite here; Unity lets a separate override sprite be
        /// set.
        /// </summary>
        public Sprite overrideSprite => sprite;
        public Type type { get; set; }
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        public float fillAmount { get => _fill; set { value = Mathf.Clamp01(value); if (_fill == value) return; _fill = value; SetVerticesDirty(); } }
        public bool preserveAspect { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
        public override Texture mainTexture => sprite != null && sprite.texture != null ? sprite.texture : s_WhiteTexture;

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            var r = GetPixelAdjustedRect();
            var uv = new Rect(0f, 0f, 1f, 1f);
            // Only a horizontal fill trims the quad in this stub; sliced images, radial fills and
            // preserveAspect all draw the full rect with 0..1 UVs, where Unity builds their shapes
            // from the sprite.
            if (type == Type.Filled && fillMethod == FillMethod.Horizontal) { r.width *= fillAmount; uv.width *= fillAmount; }
            if (type != Type.Filled || fillAmount > 0f) Quad(vh, r, color, uv);
        }
    }

    public class RawImage : MaskableGraphic
    {
        Texture _texture;
        Rect _uv = new Rect(0f, 0f, 1f, 1f);
        public Texture texture { get => _texture; set { if (_texture == value) return; _texture = value; SetMaterialDirty(); } }
        public Rect uvRect { get => _uv; set { if (_uv == value) return; _uv = value; SetVerticesDirty(); } }
        public override Texture mainTexture => texture != null ? texture : s_WhiteTexture;
        protected override void OnPopulateMesh(VertexHelper vh) { vh.Clear(); Quad(vh, GetPixelAdjustedRect(), color, uvRect); }
    }

    public class VertexHelper
    {
        readonly List<UIVertex> verts = new List<UIVertex>();
        readonly List<int> ids = new List<int>();
        public int currentVertCount => verts.Count;
        public void Clear() { verts.Clear(); ids.Clear(); }
        public void AddVert(Vector3 position, Color32 color, Vector4 uv0) => verts.Add(new UIVertex { position = position, color = color, uv0 = uv0 });
        public void AddVert(UIVertex v) => verts.Add(v);
        public void AddTriangle(int idx0, int idx1, int idx2) { ids.Add(idx0); ids.Add(idx1); ids.Add(idx2); }
        public void AddUIVertexStream(List<UIVertex> verts, List<int> indices)
        {
            int b = this.verts.Count;
            this.verts.AddRange(verts);
            if (indices != null) foreach (var i in indices) ids.Add(b + i);
        }
        public void PopulateUIVertex(ref UIVertex vertex, int i) => vertex = verts[i];
        public void SetUIVertex(UIVertex vertex, int i) => verts[i] = vertex;
        internal void Take(List<UIVertex> v, List<int> i) { v.Clear(); v.AddRange(verts); i.Clear(); i.AddRange(ids); }
    }

    public abstract class BaseMeshEffect : UIBehaviour
    {
        public Graphic graphic => GetComponent<Graphic>();
        public abstract void ModifyMesh(VertexHelper vh);
        protected override void OnEnable() { base.OnEnable(); graphic?.SetVerticesDirty(); }
        protected override void OnDisable() { graphic?.SetVerticesDirty(); base.OnDisable(); }
    }

    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : UIBehaviour { }

    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : UIBehaviour
    {
        /// <summary>
        /// This stub has only these two modes and only width/height matching; Unity also has
        /// ConstantPhysicalSize and the Expand and Shrink match modes.
        /// </summary>
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public float matchWidthOrHeight { get; set; }
        // Width and height ratios to the reference, blended in log space by matchWidthOrHeight.
        internal float Factor(Vector2 screen)
        {
            if (uiScaleMode != ScaleMode.ScaleWithScreenSize || referenceResolution.x <= 0f || referenceResolution.y <= 0f) return 1f;
            float lw = Mathf.Log(screen.x / referenceResolution.x, 2f), lh = Mathf.Log(screen.y / referenceResolution.y, 2f);
            return Mathf.Pow(2f, Mathf.Lerp(lw, lh, matchWidthOrHeight));
        }
    }

    // Clips raycasts (and so taps) to its rect, shrunk by padding (left, bottom, right, top).
    [RequireComponent(typeof(RectTransform))]
    public class RectMask2D : UIBehaviour
    {
        public Vector4 padding { get; set; }
        public Vector2Int softness { get; set; }
    }

    [RequireComponent(typeof(RectTransform))]
    public class Mask : UIBehaviour
    {
        public bool showMaskGraphic { get; set; } = true;
    }

    public class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout { get; set; }
    }

    // Drives its own size from the parent's: fits inside it or covers it at the given aspect ratio.
    [RequireComponent(typeof(RectTransform))]
    public class AspectRatioFitter : UIBehaviour
    {
        /// <summary>
        /// This stub has only three modes, so FitInParent and EnvelopeParent have other numbers
        /// than in Unity, which also has WidthControlsHeight and HeightControlsWidth.
        /// </summary>
        public enum AspectMode { None, FitInParent, EnvelopeParent }
        AspectMode _mode;
        float _ratio = 1f;
        public AspectMode aspectMode { get => _mode; set { _mode = value; Fit(); } }
        public float aspectRatio { get => _ratio; set { _ratio = value; Fit(); } }
        protected override void OnEnable() { base.OnEnable(); Fit(); }
        void LateUpdate() => Fit();

        void Fit()
        {
            if (!IsActive() || !(transform is RectTransform rt) || _ratio <= 0f) return;
            if (_mode == AspectMode.None) return;
            var p = rt.parent is RectTransform pr ? pr.rect.size : Vector2.zero;
            if (p.x <= 0f || p.y <= 0f) return;
            bool wide = p.x / p.y > _ratio;
            var size = (_mode == AspectMode.FitInParent) == wide ? new Vector2(p.y * _ratio, p.y) : new Vector2(p.x, p.x / _ratio);
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = size - p;
        }
    }
}
