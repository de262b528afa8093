/*
 * An Image subclass replaces the sprite quad with a parallelogram whose top edge is shifted right,
 * plus a transparent feather skirt for anti-aliasing. A second component rotates its transform
 * clockwise at a fixed rate on unscaled time.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace GarvoRia
{
    // Prostokąt ze skośnymi bokami (jak logo), z miękką krawędzią.
    [UnityEngine.AddComponentMenu("GarvoRia/UI Slant Rect")]
    public class UiSlantRect : UnityEngine.UI.Image
    {
        [Tooltip("Kąt pochylenia w stopniach (góra w prawo, jak logo).")]
        public float skewDeg = 12f;

        [Tooltip("Maksymalne przesunięcie górnej krawędzi w j. canvasu — duże panele mają tylko lekki skos.")]
        public float maxSkew = 40f;

        [Tooltip("Miękka krawędź (px) — antyaliasing skosu.")]
        public float feather = 1.25f;

        [Tooltip("Skos LEWEJ krawędzi (false = prosta, pionowa).")]
        public bool slantLeft = true;

        [Tooltip("Skos PRAWEJ krawędzi (false = prosta, pionowa).")]
        public bool slantRight = true;

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            var r = GetPixelAdjustedRect();
            if (r.width <= 0f || r.height <= 0f) return;

            // The shift is tan(angle)*height, capped by maxSkew: at 12° a 100-tall rect shifts
            // 21.3, and a 400-tall one would shift 85 but is capped at 40.
            float skew = Mathf.Min(Mathf.Tan(Mathf.Clamp(skewDeg, 0f, 45f) * Mathf.Deg2Rad) * r.height,
                                   Mathf.Max(0f, maxSkew));
            // The shift is also limited to 45% of the width, so the top and bottom edges each keep
            // at least 55% of it.
            skew = Mathf.Min(skew, r.width * 0.45f);

            float x0 = r.xMin, x1 = r.xMax, y0 = r.yMin, y1 = r.yMax;
            float f = Mathf.Max(0f, feather);
            Color32 solid = color;
            Color32 clear = color;
            clear.a = 0;

            // UV: środek sprite'a (panele jednokolorowe)
            var uv = new Vector2(0.5f, 0.5f);
            if (sprite != null)
            {
                var o = UnityEngine.Sprites.DataUtility.GetOuterUV(sprite);
                // Every vertex samples the sprite's centre, so the shape is filled with one
                // sampled colour tinted by color, not a stretched image.
                uv = new Vector2((o.x + o.z) * 0.5f, (o.y + o.w) * 0.5f);
            }

            // Skos tylko na wybranych krawędziach; druga zostaje pionowa.
            float kl = slantLeft ? skew : 0f;
            float pr = slantRight ? skew : 0f;

            Vector2 bl = new Vector2(x0, y0);
            Vector2 br = new Vector2(x1 - pr, y0);

            Vector2 tr = new Vector2(x1, y1);
            // Bottom-left and top-right stay at the rect corners; top-left moves right and
            // bottom-right moves left, giving the rightward lean.
            Vector2 tl = new Vector2(x0 + kl, y1);
            // The y of the normalized edge direction (the cosine of the lean) scales the outward
            // horizontal offset of the feather vertices on slanted edges.
            float dx = new Vector2(kl / Mathf.Max(1f, r.height), 1f).normalized.y;
            float dr = new Vector2(pr / Mathf.Max(1f, r.height), 1f).normalized.y;
            Vector2 blO = bl + new Vector2(-dx * f, -f);
            Vector2 brO = br + new Vector2(dr * f, -f);
            Vector2 trO = tr + new Vector2(dr * f, f);
            Vector2 tlO = tl + new Vector2(-dx * f, f);
            vh.AddVert(bl, solid, uv);
            vh.AddVert(br, solid, uv);
            vh.AddVert(tr, solid, uv);
            vh.AddVert(tl, solid, uv);
            vh.AddVert(blO, clear, uv);
            vh.AddVert(brO, clear, uv);
            vh.AddVert(trO, clear, uv);
            vh.AddVert(tlO, clear, uv);
            // wnętrze
            vh.AddTriangle(0, 3, 2);
            vh.AddTriangle(2, 1, 0);
            // Four skirt quads join each edge to its transparent outer copy; with feather 0 the
            // outer vertices are added but not used.
            if (f > 0f)
            {
                vh.AddTriangle(0, 1, 5);
                vh.AddTriangle(5, 4, 0);
                vh.AddTriangle(1, 2, 6);
                vh.AddTriangle(6, 5, 1);
                vh.AddTriangle(2, 3, 7);
                vh.AddTriangle(7, 6, 2);
                vh.AddTriangle(3, 0, 4);
                vh.AddTriangle(4, 7, 3);
            }
        }
    }

    // Obracająca się ikona (np. wskaźnik ładowania).
    public class UiSpinner : UnityEngine.MonoBehaviour
    {
        public float degPerSec = 260f;

        void Update()
        {
            // Negative z turns clockwise; unscaled time keeps it spinning while timeScale is 0.
            transform.Rotate(0f, 0f, -degPerSec * Time.unscaledDeltaTime);
        }
    }
}
