/*
 * Draws a climb's height profile as a filled UI shape. Each pair of neighbouring samples becomes a
 * trapezoid rising from the rect's bottom edge and tinted by its gradient, and an optional marker
 * shows the rider's position. Set stores the profile and fraction and marks the vertices dirty,
 * after which uGUI calls OnPopulateMesh to rebuild the whole mesh.
 */
using UnityEngine;
using UnityEngine.UI;

namespace GarvoRia
{
    /// <summary>
    /// Wypełniony profil podjazdu (kolor pasa wg nachylenia, ClimbColors) ze znacznikiem
    /// zawodnika w miejscu fraction.
    /// </summary>
    public class ClimbProfileGraphic : MaskableGraphic
    {
        [Tooltip("Znacznik zawodnika na profilu")]
        public bool showMarker = true;

        [Tooltip("Kolor znacznika zawodnika")]
        public Color markerColor = Color.white;

        [Tooltip("Minimalny zakres pionowy w metrach — łagodny podjazd nie wygląda jak ściana")]
        public float minRangeM = 40f;

        ClimbProfile profil;
        /// <summary>
        /// Rider position as a fraction of the profile: 0 at the first sample, 1 at the last.
        /// </summary>
        float ulamek;

        protected override void OnEnable()
        {
            // Added before base.OnEnable so that a graphic created from code has a CanvasRenderer
            // to draw into.
            if (GetComponent<CanvasRenderer>() == null) gameObject.AddComponent<CanvasRenderer>();
            base.OnEnable();
        }

        /// <summary>Nowy profil albo nowe miejsce zawodnika (0..1); przerysowanie tylko przy zmianie.</summary>
        public void Set(ClimbProfile p, float fraction)
        {
            fraction = Mathf.Clamp01(fraction);
            // The same profile object with a change under 0.0005 skips the rebuild, so calling
            // this every frame costs nothing while the rider barely moves.
            if (p == profil && Mathf.Abs(fraction - ulamek) < 0.0005f) return;
            profil = p;
            ulamek = fraction;
            SetVerticesDirty();
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            // At least two samples are needed to form one segment.
            if (profil == null || profil.h == null || profil.h.Length < 2) return;
            float[] h = profil.h;
            Rect r = GetPixelAdjustedRect();
            float min = float.MaxValue, max = float.MinValue;
            foreach (float v in h) { if (v < min) min = v; if (v > max) max = v; }
            // Heights map to 0..range above the bottom edge. Samples from 100 to 120 m give a
            // range of 40, so the top sample reaches only half the rect height.
            float range = Mathf.Max(max - min, minRangeM);
            int n = h.Length;
            float dx = r.width / (n - 1);
            int vi = 0;
            for (int i = 0; i < n - 1; i++)
            {
                float x0 = r.x + i * dx, x1 = x0 + dx;
                float y0 = r.y + (h[i] - min) / range * r.height;
                float y1 = r.y + (h[i + 1] - min) / range * r.height;
                // Gradient in percent is the rise divided by profil.krok, times 100: a rise of 3
                // over a krok of 50 gives 6. The resulting colour is multiplied by the graphic's
                // own color.
                Color c = ClimbColors.For((h[i + 1] - h[i]) / profil.krok * 100f) * color;
                vh.AddVert(new Vector3(x0, r.y), c, Vector2.zero);
                vh.AddVert(new Vector3(x0, y0), c, Vector2.zero);
                vh.AddVert(new Vector3(x1, y1), c, Vector2.zero);
                vh.AddVert(new Vector3(x1, r.y), c, Vector2.zero);
                vh.AddTriangle(vi, vi + 1, vi + 2);
                vh.AddTriangle(vi, vi + 2, vi + 3);
                vi += 4;
            }
            if (!showMarker) return;
            // znacznik: pionowa kreska do profilu i kwadrat na jego grzbiecie
            float f = ulamek * (n - 1);
            // k is capped at n-2 so that fraction 1 still has a next sample. With n = 5, f = 4
            // gives k = 3 and a Lerp weight of 1, which is the last height.
            int k = Mathf.Min(Mathf.FloorToInt(f), n - 2);
            float xm = r.x + f * dx;
            float ym = r.y + (Mathf.Lerp(h[k], h[k + 1], f - k) - min) / range * r.height;
            Quad(vh, ref vi, xm - 1f, r.y, xm + 1f, ym);
            Quad(vh, ref vi, xm - 4f, ym - 4f, xm + 4f, ym + 4f);
        }

        /// <summary>
        /// Appends a rectangle in markerColor. vi is shared with the caller, so the indices
        /// continue after the profile's vertices.
        /// </summary>
        void Quad(VertexHelper vh, ref int vi, float x0, float y0, float x1, float y1)
        {
            vh.AddVert(new Vector3(x0, y0), markerColor, Vector2.zero);
            vh.AddVert(new Vector3(x0, y1), markerColor, Vector2.zero);
            vh.AddVert(new Vector3(x1, y1), markerColor, Vector2.zero);
            vh.AddVert(new Vector3(x1, y0), markerColor, Vector2.zero);
            vh.AddTriangle(vi, vi + 1, vi + 2);
            vh.AddTriangle(vi, vi + 2, vi + 3);
            vi += 4;
        }
    }
}
