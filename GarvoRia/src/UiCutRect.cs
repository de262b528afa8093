/*
 * An Image subclass whose mesh is a pentagon with the top-right corner cut at 45°. A ring of
 * transparent outer vertices gives the edges a soft fade. The five inner vertices are fanned from
 * the bottom-left corner. Each outer vertex is pushed out along its averaged edge normals by the
 * feather distance. Every vertex uses UV (0.5, 0.5), so the texture is sampled at one point and
 * the shape takes the component colour.
 */
using UnityEngine;
using UnityEngine.UI;

namespace GarvoRia
{
    // Prostokat ze scieciem prawego gornego rogu na skos. Jeden piecokat
    // plus antyaliasing krawedzi przez zewnetrzne wierzcholki (alfa 0, odsuniete na zewnatrz).
    [AddComponentMenu("GarvoRia/UI Cut Rect")]
    public class UiCutRect : Image
    {
        [Tooltip("Ścięcie prawego górnego rogu w j. canvasu.")]
        public float cut = 16f;
        [Tooltip("Miękka krawędź (px) — antyaliasing.")]
        public float feather = 1.25f;

        /// <summary>
        /// Shared scratch buffer, overwritten by every instance on each rebuild.
        /// </summary>
        static readonly Vector2[] pts = new Vector2[5];

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Rect r = GetPixelAdjustedRect();
            if (r.width <= 0 || r.height <= 0) return;
            // The cut is clamped to half the shorter side. A 100×30 rect with cut 16 gets 15.
            float cu = Mathf.Clamp(cut, 0f, Mathf.Min(r.width, r.height) * 0.5f);
            float fe = Mathf.Max(0f, feather);
            Color32 opaq = color;
            Color32 clear = color; clear.a = 0;
            Vector2 uv = new Vector2(0.5f, 0.5f);     // tint = kolor komponentu
            // 5-kat kolejno: lewy dolny, prawy dolny, prawy gorny (pod scieciem), sciecie, lewy gorny.
            pts[0] = new Vector2(r.xMin, r.yMin);
            pts[1] = new Vector2(r.xMax, r.yMin);
            pts[2] = new Vector2(r.xMax, r.yMax - cu);
            pts[3] = new Vector2(r.xMax - cu, r.yMax);
            pts[4] = new Vector2(r.xMin, r.yMax);

            for (int i = 0; i < 5; i++)
                vh.AddVert(pts[i], opaq, uv);
            for (int i = 0; i < 5; i++)
            {
                Vector2 pre = pts[(i + 5 - 1) % 5], cur = pts[i], nxt = pts[(i + 1) % 5];
                // The points run counterclockwise, so (d.y, -d.x) points outward. The sum of the
                // two adjacent edge normals gives the corner's outward direction, scaled to the
                // feather length.
                Vector2 n = (Normalna(pre, cur) + Normalna(cur, nxt)).normalized * fe;
                vh.AddVert(cur + n, clear, uv);
            }

            // Fan triangles (0,1,2), (0,2,3) and (0,3,4) cover the pentagon.
            for (int i = 1; i <= 3; i++)
                vh.AddTriangle(0, i, i + 1);
            // With no feather, the outer vertices stay in the buffer but no triangle uses them.
            if (fe <= 0f) return;
            for (int i = 0; i < 5; i++)
            {
                int j = (i + 1) % 5;
                // Edge i→j becomes a quad with its offset copies 5+i and 5+j. Alpha fades from
                // opaque to 0 across it.
                vh.AddTriangle(i, j, 5 + j);
                vh.AddTriangle(5 + j, 5 + i, i);
            }
        }

        static Vector2 Normalna(Vector2 a, Vector2 b)
        {
            Vector2 d = b - a;
            return new Vector2(d.y, -d.x).normalized;
        }
    }
}
