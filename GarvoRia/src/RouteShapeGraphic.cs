/*
 * A UI graphic that builds its own mesh: a polyline of quads through normalized points, mapped
 * either into a centered square inside the padding or stretched over the whole rect. When progress
 * is negative and there are more than two points, the line is first thinned with a
 * Ramer-Douglas-Peucker pass, cached against the point array and the mapping. Otherwise every
 * segment is drawn, coloured doneColor up to the progress index, with hexagonal joint discs.
 * LateUpdate marks vertices dirty when progress changes noticeably. Start and end discs are drawn
 * last, so they sit on top of the line.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace GarvoRia
{
    // Ksztalt trasy rysowany jako linia z punktow 0..1, z opcjonalnym
    // zaznaczeniem przejechanego odcinka oraz kropkami startu i mety.
    public class RouteShapeGraphic : MaskableGraphic
    {
        // Punkty ksztaltu 0..1. (0,0) = lewy dolny rog w przestrzeni rect
        // (y rosnie w gore). Pusta tablica = nic nie rysuje.
        [Tooltip("Punkty 0..1 z RouteEntry.shape")]
        public Vector2[] points = new Vector2[0];
        [Tooltip("Grubosc linii w pikselach")]
        public float thickness = 3f;
        [Tooltip("Margines wewnetrzny w pikselach")]
        public float padding = 12f;
        [Tooltip("Postep 0..1 — odcinek do tej wartosci rysowany kolorem `doneColor`. Ujemna wartosc wylacza podzial (ekran wyboru trasy)")]
        public float progress = -1f;
        [Tooltip("Kolor przejechanego kawalka, gdy `progress` >= 0")]
        public Color doneColor = new Color(0.792f, 0.965f, 0.012f, 1f);
        [Tooltip("Kolor kropki STARTU (rysowana, gdy markerRadius > 0)")]
        public Color startColor = Color.white;
        [Tooltip("Kolor kropki METY — tylko gdy meta ≠ start")]
        public Color endColor = new Color(0.992f, 0.184f, 0.353f, 1f);
        [Tooltip("Promień kropek start/meta w px; 0 = bez kropek (minimapa HUD)")]
        public float markerRadius;
        [Tooltip("TRUE = punkty 0..1 rozciagane na CALY prostokat kontrolki (minimapa: ksztalt jest juz w ukladzie obrazka mapy, wiec kwadratowanie i margines rozjechalyby go wzgledem tla)")]
        public bool stretch;

        /// <summary>
        /// -2 lies at least 2 away from any progress in 0..1, so the first non-negative progress
        /// always triggers a rebuild.
        /// </summary>
        float shownProgress = -2f;

        // Uproszczony ksztalt (Ramer-Douglas-Peucker) dla rysowania bez podzialu
        // na przejechane; cache'owany do zmiany punktow albo ukladu.
        private int[] uprIdx;
        /// <summary>
        /// The cache is matched by array reference, so changing elements in place keeps the old
        /// simplified indices.
        /// </summary>
        private Vector2[] uprZ;

        private static readonly Stack<Vector2Int> stosDp = new Stack<Vector2Int>(64);
        /// <summary>
        /// Scratch buffers reused by every instance to avoid allocating on each rebuild; only the
        /// first n entries of zostaw are cleared.
        /// </summary>
        private static bool[] zostaw = new bool[256];

        protected override void OnEnable()
        {
            // Adds a CanvasRenderer when missing, before the base enable runs.
            if (GetComponent<CanvasRenderer>() == null)
                gameObject.AddComponent<CanvasRenderer>();
            base.OnEnable();
        }

        // Podmiana punktow: kasuje cache uproszczonego ksztaltu.
        public void SetShape(Vector2[] pts)
        {
            // Null becomes an empty array, so nothing is drawn.
            points = pts ?? new Vector2[0];
            // Dropping uprIdx forces a recompute even when the same array is passed in again.
            uprIdx = null;
            SetVerticesDirty();
        }

        private Vector2 Pkt(int i, float ox, float oy, float sx, float sy)
        {
            // Example: ox = 12, sx = 200, x = 0.5 gives 112 px.
            return new Vector2(ox + points[i].x * sx, oy + points[i].y * sy);
        }

        private int[] Uproszczone(float ox, float oy, float sx, float sy)
        {
            // The key holds the mapping, so a resize or a padding change simplifies again; it is
            // compared exactly.
            var klucz = new Vector4(ox, oy, sx, sy);
            if (uprIdx != null && uprZ == points && uprKlucz == klucz) return uprIdx;

            int n = points.Length;
            // Grows to the next power of two, e.g. 300 points allocate 512 flags.
            if (zostaw.Length < n) zostaw = new bool[Mathf.NextPowerOfTwo(n)];
            System.Array.Clear(zostaw, 0, n);
            zostaw[0] = zostaw[n - 1] = true;
            stosDp.Clear();
            // An explicit stack replaces recursion; each entry is an index range whose interior
            // points are tested against the chord from x to y.
            stosDp.Push(new Vector2Int(0, n - 1));
            while (stosDp.Count > 0)
            {
                var r = stosDp.Pop();
                if (r.y - r.x < 2) continue;
                var a = Pkt(r.x, ox, oy, sx, sy);
                var b = Pkt(r.y, ox, oy, sx, sy);
                float max = -1f; int im = -1;
                for (int i = r.x + 1; i < r.y; i++)
                {
                    float d = OdlDoOdcinka2(Pkt(i, ox, oy, sx, sy), a, b);
                    if (d > max) { max = d; im = i; }
                }
                // Distances are squared, so points within 0.3 px of the chord are dropped.
                if (max <= 0.09f) continue;
                zostaw[im] = true;
                stosDp.Push(new Vector2Int(r.x, im));
                stosDp.Push(new Vector2Int(im, r.y));
            }
            int ile = 0;
            for (int i = 0; i < n; i++) if (zostaw[i]) ile++;
            var idx = new int[ile];
            ile = 0;
            // Indices are collected in ascending order, so the thinned line keeps the original
            // point order.
            for (int i = 0; i < n; i++) if (zostaw[i]) idx[ile++] = i;
            uprIdx = idx; uprZ = points; uprKlucz = klucz;
            return idx;
        }

        private static float OdlDoOdcinka2(Vector2 p, Vector2 a, Vector2 b)
        {
            var ab = b - a;
            float dl = ab.sqrMagnitude;
            // A zero-length chord uses t = 0, which measures the distance to a.
            float t = dl > 1e-8f ? Mathf.Clamp01(Vector2.Dot(p - a, ab) / dl) : 0f;
            return (a + ab * t - p).sqrMagnitude;
        }
        private Vector4 uprKlucz;

        // Szesciokatny krazek laczacy odcinki na zalamaniu linii.
        private static void Krazek(VertexHelper vh, ref int vi, Vector2 a, float half, Color col)
        {
            // Centre plus 7 rim vertices, the last repeating angle 0, so 6 triangles close the fan
            // and vi advances by 8.
            int S = vi;
            vh.AddVert(a, col, Vector2.zero);
            for (int k = 0; k <= 6; k++)
            {
                float ang = Mathf.PI * 2f * k / 6f;
                vh.AddVert(a + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * half, col, Vector2.zero);
            }
            for (int k = 0; k < 6; k++) vh.AddTriangle(S, S + 1 + k, S + 2 + k);
            vi += 8;
        }

        private const float Odchylka = 0.3f;
        private const float CosKrazka = 0.99f;     // ok. 8 stopni — ponizej tego zalamania krazek nie jest potrzebny

        private void Uproszczona(VertexHelper vh, ref int vi, float ox, float oy, float sx, float sy, float half)
        {
            var idx = Uproszczone(ox, oy, sx, sy);
            Vector2 prev = Vector2.zero;
            bool mamPoprz = false;
            for (int k = 0; k < idx.Length - 1; k++)
            {
                var pa = Pkt(idx[k], ox, oy, sx, sy);
                var pb = Pkt(idx[k + 1], ox, oy, sx, sy);
                var d = pb - pa;
                // Zero-length segments are skipped without updating prev, so the next joint is
                // compared with the last real direction.
                if (d.sqrMagnitude < 0.0001f) continue;
                var dh = d.normalized;
                var t = new Vector2(-dh.y, dh.x) * half;
                vh.AddVert(pa - t, color, Vector2.zero);
                vh.AddVert(pa + t, color, Vector2.zero);
                vh.AddVert(pb + t, color, Vector2.zero);
                vh.AddVert(pb - t, color, Vector2.zero);
                vh.AddTriangle(vi, vi + 1, vi + 2);
                vh.AddTriangle(vi, vi + 2, vi + 3);
                vi += 4;
                // A disc is added at pa only when the turn exceeds about 8°; a straight
                // continuation has dot 1 and gets none.
                if (mamPoprz && Vector2.Dot(prev, dh) < CosKrazka) Krazek(vh, ref vi, pa, half, color);
                prev = dh;
                mamPoprz = true;
            }
        }

        private void LateUpdate()
        {
            // Storing the negative value means a later switch back to non-negative progress
            // differs enough to rebuild.
            if (progress < 0f) { shownProgress = progress; return; }
            // Przebudowa siatki dopiero przy zauwazalnej zmianie postepu.
            if (Mathf.Abs(progress - shownProgress) < 0.0015f) return;
            shownProgress = progress;
            SetVerticesDirty();
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            // With fewer than two points the mesh stays empty and no markers are drawn.
            if (points == null || points.Length < 2) return;
            Rect r = GetPixelAdjustedRect();
            float ox, oy, sx, sy;
            if (stretch)
            {
                ox = r.x; oy = r.y; sx = r.width; sy = r.height;
            }
            else
            {
                // Example: a 300x200 rect with padding 12 gives iw 276, ih 176, side 176, ox = x +
                // 62 and oy = y + 12.
                float iw = Mathf.Max(r.width - padding * 2, 1);
                float ih = Mathf.Max(r.height - padding * 2, 1);
                float side = Mathf.Min(iw, ih);   // zachowaj proporcje (nie rozciagaj)
                ox = r.x + padding + (iw - side) * 0.5f;
                oy = r.y + padding + (ih - side) * 0.5f;
                sx = sy = side;
            }
            float half = thickness * 0.5f;
            int vi = 0;
            // Number of leading segments drawn in doneColor: 11 points at progress 0.34 gives
            // round(3.4) = 3, so segments 0 to 2 are done. It is -1 when progress is negative.
            int segDone = progress >= 0f ? Mathf.RoundToInt(Mathf.Clamp01(progress) * (points.Length - 1)) : -1;
            // A two-point line with negative progress goes through the full loop, where segDone -1
            // paints it all in color.
            if (progress < 0f && points.Length > 2) { Uproszczona(vh, ref vi, ox, oy, sx, sy, half); }
            else for (int k = 0; k < points.Length - 1; k++)
            {
                var p1 = new Vector2(ox + points[k].x * sx, oy + points[k].y * sy);
                var p2 = new Vector2(ox + points[k + 1].x * sx, oy + points[k + 1].y * sy);
                var dir = p2 - p1;
                if (dir.sqrMagnitude < 0.0001f) continue;
                var n = new Vector2(-dir.y, dir.x).normalized * half;
                var col = k < segDone ? doneColor : color;
                vh.AddVert(p1 - n, col, Vector2.zero);
                vh.AddVert(p1 + n, col, Vector2.zero);
                vh.AddVert(p2 + n, col, Vector2.zero);
                vh.AddVert(p2 - n, col, Vector2.zero);
                vh.AddTriangle(vi, vi + 1, vi + 2);
                vh.AddTriangle(vi, vi + 2, vi + 3);
                vi += 4;
                // Krazek na laczeniu z poprzednim odcinkiem.
                if (k > 0)
                {
                    int S = vi;
                    vh.AddVert(p1, col, Vector2.zero);
                    for (int q = 0; q <= 6; q++)
                    {
                        float ang = Mathf.PI * 2f * q / 6f;
                        vh.AddVert(p1 + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * half, col, Vector2.zero);
                    }
                    for (int q = 0; q < 6; q++) vh.AddTriangle(S, S + 1 + q, S + 2 + q);
                    vi += 8;
                }
            }
            if (markerRadius <= 0.01f) return;
            var pStart = new Vector2(ox + points[0].x * sx, oy + points[0].y * sy);
            var pEnd = new Vector2(ox + points[points.Length - 1].x * sx, oy + points[points.Length - 1].y * sy);
            // The end disc is skipped when the end lies within markerRadius of the start, as on a
            // loop. The start disc is drawn last, so it ends up on top.
            if ((pEnd - pStart).sqrMagnitude > markerRadius * markerRadius) Disc(vh, ref vi, pEnd, markerRadius, endColor);
            Disc(vh, ref vi, pStart, markerRadius, startColor);
        }

        // Wypelnione kolo z 20 odcinkow.
        private static void Disc(VertexHelper vh, ref int vi, Vector2 c, float r, Color col)
        {
            // Centre plus 21 rim vertices, the last repeating the first, giving 22 vertices and 20
            // triangles.
            int S = vi;
            vh.AddVert(c, col, Vector2.zero);
            for (int k = 0; k <= 20; k++)
            {
                float ang = Mathf.PI * 2f * k / 20f;
                vh.AddVert(c + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * r, col, Vector2.zero);
            }
            for (int k = 0; k < 20; k++) vh.AddTriangle(S, S + 1 + k, S + 2 + k);
            vi += 22;
        }
    }
}
