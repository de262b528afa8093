/*
 * Frames the whole current route with a top-down orthographic camera and keeps an arrow over the
 * rider. LateUpdate refits only when hud.path changes. Fit samples 160 points along the path for
 * XZ bounds and peak height, then places the camera above their centre looking down. Each frame,
 * the rider's viewport position is mapped into the mask to place the arrow.
 */
using UnityEngine;

namespace GarvoRia
{
    /// <summary>
    /// Widok całej trasy z góry: ortograficzna kamera dopasowana do obrysu trasy i strzałka zawodnika na nim.
    /// </summary>
    public class MinimapOverview : MonoBehaviour
    {
        public HudV3Controller hud;
        public Camera cam;
        public RiderController rider;
        public RectTransform arrow;
        public RectTransform mask;
        private RoadPath fitted;

        private void LateUpdate()
        {
            var path = hud != null ? hud.path : null;
            if (path == null || cam == null) return;
            if (path != fitted) Fit(path);
            if (rider == null || arrow == null || mask == null) return;
            Vector3 vp = cam.WorldToViewportPoint(rider.transform.position);
            // Viewport 0..1 maps to pixels around the mask centre, for example vp.x 0.75 at width
            // 200 gives +50.
            arrow.anchoredPosition = new Vector2((vp.x - 0.5f) * mask.rect.width, (vp.y - 0.5f) * mask.rect.height);
            arrow.localRotation = Quaternion.Euler(0f, 0f, -rider.transform.eulerAngles.y);
        }

        private void Fit(RoadPath path)
        {
            fitted = path;
            float total = path.TotalLength;
            if (total <= 1f) return;
            float x0 = float.MaxValue, z0 = float.MaxValue, x1 = float.MinValue, z1 = float.MinValue, top = float.MinValue;
            const int S = 160;
            for (int i = 0; i < S; i++)
            {
                // The samples run from distance 0 to total inclusive.
                path.Sample(total * i / (S - 1f), out var p, out _);
                if (p.x < x0) x0 = p.x;
                if (p.x > x1) x1 = p.x;
                if (p.z < z0) z0 = p.z;
                if (p.z > z1) z1 = p.z;
                if (p.y > top) top = p.y;
            }
            // The camera is placed 400 m above the highest sampled point, over the bounds centre.
            cam.transform.position = new Vector3((x0 + x1) * 0.5f, top + 400f, (z0 + z1) * 0.5f);
            cam.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
            cam.orthographic = true;
            // Falls back to 1.66 when the camera's aspect is unusable.
            float aspect = cam.aspect > 0.1f ? cam.aspect : 1.66f;
            // orthographicSize is the half-height, so the X half-span is divided by aspect: spans
            // z 1000 and x 2000 at aspect 1.6 give max(500, 625)·1.12 + 40 = 740.
            cam.orthographicSize = Mathf.Max((z1 - z0) * 0.5f, (x1 - x0) * 0.5f / aspect) * 1.12f + 40f;
            // A far plane of at least 2000 keeps ground 400+ m below the camera in view.
            cam.farClipPlane = Mathf.Max(cam.farClipPlane, 2000f);
        }
    }
}
