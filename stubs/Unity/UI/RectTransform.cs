// Stand-in for Unity's UI layout: RectTransform, RectTransformUtility, Canvas, CanvasGroup, CanvasRenderer and UIVertex.
using System;
using UnityEngine.UI;

namespace UnityEngine
{
    // Screen-space canvases are laid out in screen pixels: the root canvas sits at the screen centre, scaled by its
    // scale factor, so world positions under it are screen positions.
    public class RectTransform : Transform
    {
        Vector2 _anchorMin = new Vector2(0.5f, 0.5f), _anchorMax = new Vector2(0.5f, 0.5f), _anchoredPosition, _sizeDelta = new Vector2(100f, 100f), _pivot = new Vector2(0.5f, 0.5f);
        float _z;

        Canvas ScreenCanvas()
        {
            var c = gameObject_ != null ? gameObject_.GetComponent<Canvas>() : null;
            return c != null && c.isRootCanvas ? c : null;
        }
        Vector2 Size()
        {
            var c = ScreenCanvas();
            if (c != null) return c.ScreenSize() / Mathf.Max(1e-4f, c.scaleFactor);
            var p = parent_ as RectTransform;
            return (p != null ? Vector2.Scale(p.Size(), _anchorMax - _anchorMin) : Vector2.zero) + _sizeDelta;
        }
        Vector2 AnchorReference()
        {
            if (!(parent_ is RectTransform p)) return Vector2.zero;
            var r = p.rect;
            return r.min + Vector2.Scale(r.size, new Vector2(Mathf.Lerp(_anchorMin.x, _anchorMax.x, _pivot.x), Mathf.Lerp(_anchorMin.y, _anchorMax.y, _pivot.y)));
        }

        public override Vector3 localPosition
        {
            get
            {
                var c = ScreenCanvas();
                if (c == null) { var a = AnchorReference() + _anchoredPosition; return new Vector3(a.x, a.y, _z); }
                float s = c.scaleFactor;
                var ps = parent_ != null ? parent_.lossyScale : Vector3.one;
                localScale = new Vector3(s / ps.x, s / ps.y, s / ps.z);
                localRotation = Quaternion.identity;
                var centre = (Vector3)(c.ScreenSize() * 0.5f);
                return parent_ != null ? parent_.InverseTransformPoint(centre) : centre;
            }
            // Setting the position of a root canvas is ignored, since it always sits at the screen
            // centre; Unity likewise drives a root canvas's RectTransform itself.
            set { if (ScreenCanvas() != null) return; _anchoredPosition = (Vector2)value - AnchorReference(); _z = value.z; }
        }

        public Rect rect { get { var s = Size(); return new Rect(-_pivot.x * s.x, -_pivot.y * s.y, s.x, s.y); } }
        public Vector2 anchorMin { get => ScreenCanvas() != null ? Vector2.zero : _anchorMin; set => Set(ref _anchorMin, value); }
        public Vector2 anchorMax { get => ScreenCanvas() != null ? Vector2.zero : _anchorMax; set => Set(ref _anchorMax, value); }
        public Vector2 sizeDelta { get => ScreenCanvas() != null ? Size() : _sizeDelta; set => Set(ref _sizeDelta, value); }
        public Vector2 pivot { get => _pivot; set => Set(ref _pivot, value); }
        public Vector2 anchoredPosition { get => _anchoredPosition; set => _anchoredPosition = value; }
        public Vector2 offsetMin
        {
            get => _anchoredPosition - Vector2.Scale(_sizeDelta, _pivot);
            set { var d = value - offsetMin; sizeDelta = _sizeDelta - d; _anchoredPosition += Vector2.Scale(d, Vector2.one - _pivot); }
        }
        public Vector2 offsetMax
        {
            get => _anchoredPosition + Vector2.Scale(_sizeDelta, Vector2.one - _pivot);
            set { var d = value - offsetMax; sizeDelta = _sizeDelta + d; _anchoredPosition += Vector2.Scale(d, _pivot); }
        }

        void Set(ref Vector2 field, Vector2 value)
        {
            if (field == value) return;
            var before = Size();
            field = value;
            if (Size() != before) DimensionsChanged(this);
        }
        internal static void DimensionsChanged(Transform t) => Notify(t, "OnRectTransformDimensionsChange");

        // Bottom-left, top-left, top-right, bottom-right.
        public void GetWorldCorners(Vector3[] fourCorners)
        {
            var r = rect;
            var m = localToWorldMatrix;
            fourCorners[0] = m.MultiplyPoint3x4(new Vector3(r.xMin, r.yMin)); fourCorners[1] = m.MultiplyPoint3x4(new Vector3(r.xMin, r.yMax));
            fourCorners[2] = m.MultiplyPoint3x4(new Vector3(r.xMax, r.yMax)); fourCorners[3] = m.MultiplyPoint3x4(new Vector3(r.xMax, r.yMin));
        }
    }

    public interface ICanvasRaycastFilter { bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera); }

    public static class RectTransformUtility
    {
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) => RectangleContainsScreenPoint(rect, screenPoint, null, Vector4.zero);
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam) => RectangleContainsScreenPoint(rect, screenPoint, cam, Vector4.zero);
        // offset: left, bottom, right, top insets of the rectangle (negative ones widen it).
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam, Vector4 offset)
        {
            if (rect == null || !ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out var p)) return false;
            var r = rect.rect;
            return p.x >= r.xMin + offset.x && p.x <= r.xMax - offset.z && p.y >= r.yMin + offset.y && p.y <= r.yMax - offset.w;
        }
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            // Ignores cam and always returns true. Unity casts a ray from the camera onto the
            // rectangle's plane and returns false when the ray misses it, and it treats the screen
            // point as a world point only when cam is null.
            localPoint = rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, rect.position.z));
            return true;
        }
        /// <summary>
        /// Ignores cam. Unity returns the world point's x and y only when cam is null, and
        /// otherwise projects the point through the camera.
        /// </summary>
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => new Vector2(worldPoint.x, worldPoint.y);
    }

    /// <summary>
    /// Lacks WorldSpace, which is 2 in Unity. The RectTransform here never checks the render mode,
    /// so every root canvas is laid out as a screen-space one.
    /// </summary>
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1 }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        static Canvas() { PlayerHost.LateFrame += ForceUpdateCanvases; } // canvases are brought up to date at the end of each frame
        public static event Action preWillRenderCanvases;
        public static event Action willRenderCanvases;
        float _scaleFactor = 1f;

        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public float planeDistance { get; set; } = 100f;
        public bool pixelPerfect { get; set; }
        public bool overrideSorting { get; set; }
        public int sortingOrder { get; set; }
        public bool vertexColorAlwaysGammaSpace { get; set; }
        public bool isRootCanvas { get { for (var t = transform.parent; t != null; t = t.parent) if (t.GetComponent<Canvas>() != null) return false; return true; } }
        public Canvas rootCanvas { get { var r = this; for (var t = transform.parent; t != null; t = t.parent) { var c = t.GetComponent<Canvas>(); if (c != null) r = c; } return r; } }

        // A CanvasScaler in ScaleWithScreenSize mode decides the factor of a root canvas; otherwise the value set here.
        public float scaleFactor
        {
            get
            {
                if (!isRootCanvas) return rootCanvas.scaleFactor;
                var s = GetComponent<CanvasScaler>();
                return s != null && s.enabled ? s.Factor(ScreenSize()) : _scaleFactor;
            }
            set => _scaleFactor = value;
        }

        internal Vector2 ScreenSize()
        {
            var tt = renderMode == RenderMode.ScreenSpaceCamera && worldCamera != null ? worldCamera.targetTexture : null;
            return tt != null ? new Vector2(tt.width, tt.height) : new Vector2(Screen.width, Screen.height);
        }
        internal Vector2 lastSize;

        // Rebuilds the dirty graphics (OnPopulateMesh, then the mesh effects) and tells the UI when a root canvas
        // changed size; the Player calls it at the end of each frame, the game calls it to read fresh layout.
        public static void ForceUpdateCanvases()
        {
            preWillRenderCanvases?.Invoke();
            foreach (var c in Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None))
            {
                if (!c.isRootCanvas) continue;
                var sz = c.ScreenSize() / Mathf.Max(1e-4f, c.scaleFactor);
                if (sz != c.lastSize) { c.lastSize = sz; RectTransform.DimensionsChanged(c.transform); }
            }
            willRenderCanvases?.Invoke();
            CanvasUpdateRegistry.PerformUpdate();
        }
    }

    public sealed class CanvasGroup : Behaviour, ICanvasRaycastFilter
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
        public bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera) => blocksRaycasts;

        internal static bool Interactable(Transform from)
        {
            for (var t = from; t != null; t = t.parent)
            {
                var g = t.GetComponent<CanvasGroup>();
                if (g == null || !g.isActiveAndEnabled) continue;
                if (!g.interactable) return false;
                if (g.ignoreParentGroups) break;
            }
            return true;
        }
    }

    public sealed class CanvasRenderer : Component
    {
        Color color = Color.white;
        internal Mesh mesh;
        public bool cull { get; set; }
        public int absoluteDepth { get; internal set; } = -1;
        public int materialCount { get; set; }
        public void SetAlpha(float alpha) => color.a = alpha;
        public float GetAlpha() => color.a;
        public Color GetColor() => color;
        public void SetMesh(Mesh m) => mesh = m;
    }

    public struct UIVertex
    {
        public Vector3 position;
        public Color32 color;
        public Vector4 uv0;
        public static UIVertex simpleVert = new UIVertex { color = new Color32(255, 255, 255, 255) };
    }
}
