/*
 * Draws a button glyph as a vector mesh with no sprite or font. OnPopulateMesh clears the
 * VertexHelper, takes the pixel-adjusted rect and, depending on the znak string, calls drawing
 * helpers with coordinates given as 0..1 fractions of that rect. Lamana and Okrag fill the shared
 * static bufor with points and pass it to Kreski, which emits one quad per segment and a round cap
 * at every point. Wielokat fans a filled polygon, Kolko and the local K fill discs, and Osoba
 * builds a head disc and a Bézier torso. Every vertex takes the component's color and a zero UV.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace GarvoRia
{
    /// <summary>
    /// Znak na przyciskach aplikacji — wektorowy, rysowany siatką (VertexHelper).
    /// Bez spritów i czcionek: kreski jako czworokąty z kółkami na wierzchołkach, koła z wachlarza trójkątów.
    /// Kolor bierze z pola color komponentu.
    /// </summary>
    [RequireComponent(typeof(CanvasRenderer))]
    public class UiZnak : MaskableGraphic
    {
        /// <summary>
        /// Scratch point list reused by Lamana, Okrag and Osoba across calls and instances. Each
        /// helper clears it before filling it, so its contents are valid only until the next helper
        /// call. The capacity of 40 exceeds the largest use here, the 22 points of Okrag.
        /// </summary>
        private static readonly List<Vector2> bufor = new List<Vector2>(40);

        /// <summary>
        /// Co rysować: prawo, lewo, dol, gora, wgore, graj, ptaszek, plus, minus, x, osoba, pobierz,
        /// ludzie, rower, kolo, klodka, lupa, zegar, ok, klin, klinPelny, elipsaKropki.
        /// </summary>
        public string znak = "prawo";
        /// <summary>
        /// Parametr gryfu: dla "klinPelny" udział wypełnienia 0..1.
        /// </summary>
        public float param = 1f;
        /// <summary>
        /// Grubość kresek w jednostkach elementu.
        /// </summary>
        public float grubosc = 2.4f;

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Rect r = GetPixelAdjustedRect();
            // A rect with zero or negative size leaves the mesh empty after Clear, since every
            // point would collapse or flip.
            if (r.width <= 0 || r.height <= 0)
                return;

            switch (znak)
            {
                case "prawo":
                    // Draws a chevron pointing right. In a 100×100 rect at the origin it runs
                    // (36,14) → (70,50) → (36,86); the next three cases mirror or rotate these
                    // same fractions.
                    Lamana(vh, r, false, 0.36f, 0.14f, 0.7f, 0.5f, 0.36f, 0.86f); break;
                case "lewo":
                    Lamana(vh, r, false, 0.64f, 0.14f, 0.3f, 0.5f, 0.64f, 0.86f); break;
                case "dol":
                    Lamana(vh, r, false, 0.14f, 0.64f, 0.5f, 0.3f, 0.86f, 0.64f); break;
                case "gora":
                    Lamana(vh, r, false, 0.14f, 0.36f, 0.5f, 0.7f, 0.86f, 0.36f); break;
                case "wgore":
                    // The vertical shaft and the chevron share the tip at (0.5, 0.92), so their
                    // caps overlap there.
                    Lamana(vh, r, false, 0.5f, 0.08f, 0.5f, 0.92f);
                    Lamana(vh, r, false, 0.2f, 0.6f, 0.5f, 0.92f, 0.8f, 0.6f);
                    break;
                case "graj":
                    // Three vertices give Wielokat a single filled triangle.
                    Wielokat(vh, r, 0.16f, 0.08f, 0.92f, 0.5f, 0.16f, 0.92f); break;
                case "ptaszek":
                    Lamana(vh, r, false, 0.12f, 0.52f, 0.4f, 0.22f, 0.9f, 0.8f); break;
                case "plus":
                    Lamana(vh, r, false, 0.12f, 0.5f, 0.88f, 0.5f);
                    Lamana(vh, r, false, 0.5f, 0.12f, 0.5f, 0.88f);
                    break;
                case "minus":
                    Lamana(vh, r, false, 0.12f, 0.5f, 0.88f, 0.5f); break;
                case "x":
                    Lamana(vh, r, false, 0.16f, 0.16f, 0.84f, 0.84f);
                    Lamana(vh, r, false, 0.16f, 0.84f, 0.84f, 0.16f);
                    break;
                case "osoba":
                    Osoba(vh, r); break;
                case "pobierz":
                    Lamana(vh, r, false, 0.50f, 0.8541667f, 0.50f, 0.3958333f);
                    Lamana(vh, r, false, 0.29166666f, 0.5833334f, 0.50f, 0.375f, 0.7083333f, 0.5833334f);
                    Lamana(vh, r, false, 0.1875f, 0.16666669f, 0.8125f, 0.16666669f);
                    break;
                case "ok":
                    Lamana(vh, r, false, 0.1875f, 0.4791667f, 0.3791667f, 0.28749996f, 0.8125f, 0.7166667f);
                    break;
                case "kolo":
                    Okrag(vh, r, 0.5f, 0.5f, 0.42f); break;
                case "klodka":
                    // Kłódka: wypełniony korpus + łuk pałąka.
                    Wielokat(vh, r, 0.18f, 0.06f, 0.82f, 0.06f, 0.82f, 0.52f, 0.18f, 0.52f);
                    // Seven points approximate the shackle arc, which starts and ends on the
                    // body's top edge at y 0.52.
                    Lamana(vh, r, false, 0.32f, 0.52f, 0.32f, 0.70f, 0.38f, 0.84f, 0.50f, 0.90f, 0.62f, 0.84f, 0.68f, 0.70f, 0.68f, 0.52f);
                    break;
                case "lupa":
                    Okrag(vh, r, 0.42f, 0.58f, 0.30f);
                    Lamana(vh, r, false, 0.64f, 0.36f, 0.90f, 0.10f);
                    break;
                case "zegar":
                    Okrag(vh, r, 0.5f, 0.5f, 0.42f);
                    Lamana(vh, r, false, 0.50f, 0.76f, 0.50f, 0.50f, 0.70f, 0.38f);
                    break;
                case "ludzie":
                    // Dwie osoby: głowa i ramiona każdej, druga mniejsza i przesunięta w prawo.
                    Okrag(vh, r, 0.36f, 0.68f, 0.16f);
                    Lamana(vh, r, false, 0.08f, 0.14f, 0.12f, 0.30f, 0.24f, 0.40f, 0.48f, 0.40f, 0.60f, 0.30f, 0.64f, 0.14f);
                    Okrag(vh, r, 0.72f, 0.72f, 0.12f);
                    Lamana(vh, r, false, 0.74f, 0.46f, 0.86f, 0.40f, 0.92f, 0.28f, 0.94f, 0.16f);
                    break;
                case "rower":
                    // Dwa koła, rama i kierownica.
                    Okrag(vh, r, 0.22f, 0.34f, 0.19f);
                    Okrag(vh, r, 0.78f, 0.34f, 0.19f);
                    Lamana(vh, r, false, 0.22f, 0.34f, 0.4f, 0.66f, 0.68f, 0.66f, 0.78f, 0.34f);
                    Lamana(vh, r, false, 0.4f, 0.66f, 0.52f, 0.34f, 0.68f, 0.66f, 0.62f, 0.82f, 0.74f, 0.82f);
                    Lamana(vh, r, false, 0.34f, 0.76f, 0.46f, 0.76f);
                    break;
                case "klin":
                    Lamana(vh, r, true, 0.08f, 0.16f, 0.92f, 0.16f, 0.92f, 0.82f); break;
                case "klinPelny":
                    {
                        // Clamping keeps h between 0.10 and 0.94; param 0.5 gives h = 0.10 + 0.42
                        // = 0.52. With param 0, h is 0.10 and the closing segment has zero length,
                        // so Kreski skips it.
                        float h = 0.10f + 0.84f * Mathf.Clamp01(param);
                        Wielokat(vh, r, 0.04f, 0.10f, 0.96f, 0.10f, 0.96f, h);
                        // The outline reuses the fill's vertices and is drawn after it, so it lies
                        // on top.
                        Lamana(vh, r, true, 0.04f, 0.10f, 0.96f, 0.10f, 0.96f, h);
                        break;
                    }
                case "elipsaKropki":
                    {
                        // Elipsa wpisana w prostokąt, złożona z 84 kropek.
                        Color32 c = color;
                        Vector2 s = r.center;
                        // Places 84 dots at equal angles. The semi-axes are half the width and
                        // height, so dot centres touch the rect edges and half of each dot extends
                        // outside. Here grubosc is used as the dot radius, floored at 0.8, whereas
                        // Kreski halves it.
                        for (int k = 0; k < 84; k++)
                        {
                            float fi = k * Mathf.PI * 2f / 84f;
                            Kolko(vh, s + new Vector2(Mathf.Cos(fi) * r.width * 0.5f, Mathf.Sin(fi) * r.height * 0.5f),
                                  Mathf.Max(0.8f, grubosc), c);
                        }
                        break;
                    }
                // Any unrecognised name, including null, draws a plain circle of radius 0.30.
                default:
                    Okrag(vh, r, 0.5f, 0.5f, 0.30f); break;
            }
        }

        private Vector2 P(Rect r, float x, float y)
        {
            // Maps fractions to the rect with (0,0) at xMin/yMin and y growing upward. For
            // example, xMin −50, width 100 and x 0.36 give −14.
            return new Vector2(r.xMin + x * r.width, r.yMin + y * r.height);
        }

        private void Lamana(VertexHelper vh, Rect r, bool zamknieta, params float[] xy)
        {
            bufor.Clear();
            // Reads coordinates as pairs; an odd trailing value is ignored.
            for (int i = 0; i + 1 < xy.Length; i += 2)
                bufor.Add(P(r, xy[i], xy[i + 1]));
            Kreski(vh, bufor, zamknieta);
        }

        private void Okrag(VertexHelper vh, Rect r, float cx, float cy, float promien)
        {
            bufor.Clear();
            // The radius scales with the shorter side so the circle stays round in a non-square
            // rect. A 200×100 rect with promien 0.42 gives 42.
            float p = promien * Mathf.Min(r.width, r.height);
            Vector2 s = P(r, cx, cy);
            // The circle is a closed 22-gon outline drawn by Kreski, not a filled disc.
            const int K = 22;
            for (int i = 0; i < K; i++)
            {
                float fi = i * Mathf.PI * 2f / K;
                bufor.Add(s + new Vector2(Mathf.Cos(fi), Mathf.Sin(fi)) * p);
            }
            Kreski(vh, bufor, true);
        }

        private void Kreski(VertexHelper vh, List<Vector2> p, bool zamknieta)
        {
            int n = p.Count;
            // Fewer than two points draw nothing, not even caps.
            if (n < 2) return;
            // d is half the stroke thickness, with thickness floored at 0.5; grubosc 2.4 gives d
            // 1.2.
            float d = Mathf.Max(0.5f, grubosc) * 0.5f;
            Color32 c = color;
            // A closed line adds the segment from the last point back to the first through the
            // modulo below.
            int odc = zamknieta ? n : n - 1;
            for (int i = 0; i < odc; i++)
            {
                Vector2 a = p[i];
                Vector2 b = p[(i + 1) % n];
                Vector2 t = b - a;
                // Coincident points have no direction, so no quad is built for them.
                if (t.sqrMagnitude < 1e-6f) continue;
                // The segment's perpendicular, scaled to d, offsets both ends to form a rectangle
                // 2d wide.
                Vector2 nor = new Vector2(-t.y, t.x).normalized * d;
                // Triangle indices are taken relative to the current vertex count, so each piece
                // appends after the earlier geometry.
                int v = vh.currentVertCount;
                vh.AddVert((Vector3)(a - nor), c, Vector2.zero);
                vh.AddVert((Vector3)(a + nor), c, Vector2.zero);
                vh.AddVert((Vector3)(b + nor), c, Vector2.zero);
                vh.AddVert((Vector3)(b - nor), c, Vector2.zero);
                vh.AddTriangle(v, v + 1, v + 2);
                vh.AddTriangle(v + 2, v + 3, v);
            }
            // A disc of radius d on every point fills the gaps at joints and rounds the line ends.
            for (int i = 0; i < n; i++)
                Kolko(vh, p[i], d, c);
        }

        /// <summary>
        /// Fills a disc with a centre vertex plus 8 rim vertices and 8 fan triangles; (i+1)%n
        /// closes the last triangle back to the first rim vertex.
        /// </summary>
        private static void Kolko(VertexHelper vh, Vector2 s, float promien, Color32 c)
        {
            int v = vh.currentVertCount;
            vh.AddVert((Vector3)s, c, Vector2.zero);
            const int n = 8;
            for (int i = 0; i < n; i++)
            {
                float fi = i * Mathf.PI * 2f / n;
                vh.AddVert(
                    (Vector3)(s + new Vector2(Mathf.Cos(fi), Mathf.Sin(fi)) * promien),
                    c, Vector2.zero);
            }
            for (int i = 0; i < n; i++)
                vh.AddTriangle(v, v + 1 + i, v + 1 + (i + 1) % n);
        }

        private void Osoba(VertexHelper vh, Rect r)
        {
            // Figurka w widoku 24×24: okrągła głowa i tułów z dwóch krzywych Béziera.
            Color32 c = color;
            float bok = Mathf.Min(r.width, r.height);
            // A square of side bok is centred in the rect; srodek is its bottom-left corner.
            Vector2 srodek = new Vector2(r.center.x - bok * 0.5f, r.center.y - bok * 0.5f);
            // Maps a 24-unit view with y pointing down into that square, flipping y with 1 − y/24.
            // With bok 48, S(12,7) is srodek + (24, 34).
            Vector2 S(float x, float y) { return srodek + new Vector2(x / 24f * bok, (1f - y / 24f) * bok); }
            // A 20-segment disc, finer than Kolko, used for the head.
            void K(Vector2 s, float p)
            {
                int v = vh.currentVertCount;
                vh.AddVert((Vector3)s, c, Vector2.zero);
                const int n = 20;
                for (int i = 0; i < n; i++)
                {
                    float fi = i * Mathf.PI * 2f / n;
                    vh.AddVert((Vector3)(s + new Vector2(Mathf.Cos(fi), Mathf.Sin(fi)) * p), c, Vector2.zero);
                }
                for (int i = 0; i < n; i++)
                    vh.AddTriangle(v, v + 1 + i, v + 1 + (i + 1) % n);
            }
            // Głowa.
            K(S(12, 7), 0.175f * bok);

            // Tułów: wachlarz trójkątów od środka dołu do łuku ramion, zakończony w y 21.5.
            bufor.Clear();
            // The first curve includes its start point. The second skips its start because it
            // equals the first curve's end, giving 17 consecutive points from the left shoulder
            // base to the right one.
            Bezier(bufor, S(3.8f, 21.5f), S(4.5f, 16.8f), S(7.8f, 14), S(12, 14), 8, true);
            Bezier(bufor, S(12, 14), S(16.2f, 14), S(19.5f, 16.8f), S(20.2f, 21.5f), 8, false);
            int v0 = vh.currentVertCount;
            // The fan centre sits mid-bottom at (12, 21.5); triangles between consecutive curve
            // points, 16 of them, fill the torso down to its flat base.
            vh.AddVert((Vector3)S(12, 21.5f), c, Vector2.zero);
            for (int i = 0; i < bufor.Count; i++)
                vh.AddVert((Vector3)bufor[i], c, Vector2.zero);
            for (int i = 0; i + 1 < bufor.Count; i++)
                vh.AddTriangle(v0, v0 + 1 + i, v0 + 2 + i);
        }

        private static void Bezier(List<Vector2> o, Vector2 p0, Vector2 p1, Vector2 p2, Vector2 p3, int kroki, bool zPierwszym)
        {
            // Produces kroki+1 samples for t from 0 to 1 inclusive, or kroki samples when t = 0 is
            // skipped.
            for (int i = zPierwszym ? 0 : 1; i <= kroki; i++)
            {
                float t = (float)i / kroki;
                float u = 1f - t;
                // This is the cubic Bézier curve in Bernstein form.
                o.Add(u * u * u * p0 + 3f * u * u * t * p1 + 3f * u * t * t * p2 + t * t * t * p3);
            }
        }

        private void Wielokat(VertexHelper vh, Rect r, params float[] xy)
        {
            Color32 c = color;
            int v = vh.currentVertCount;
            // An odd trailing value is ignored. With fewer than three points no triangle is added,
            // yet the vertices are still appended.
            int n = xy.Length / 2;
            for (int i = 0; i < n; i++)
                vh.AddVert((Vector3)P(r, xy[2 * i], xy[2 * i + 1]), c, Vector2.zero);
            // A fan from the first vertex fills convex shapes, such as the triangles and
            // rectangles passed here.
            for (int i = 1; i < n - 1; i++)
                vh.AddTriangle(v, v + i, v + i + 1);
        }
    }
}
