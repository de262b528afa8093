/*
 * Builds one UI mesh on each rebuild, layered in draw order: an optional map grid from p.Siatka,
 * the route taken from p.pts, a start marker, a fading trail and glowing marker at position p.u,
 * and a fog gradient on top. Without a route, only the grid and the fog are drawn. Every vertex
 * goes through L, which depends on o, so OnPopulateMesh sets o before any helper runs. Each shape
 * takes its triangle indices from vh.currentVertCount, so it is appended without touching earlier
 * shapes. The static lists are scratch buffers that are cleared and refilled on each rebuild.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace GarvoRia
{
    // Jeden mesh rysujący siatkę mapy, trasę, ślad za aktualnym położeniem i mgłę.
    public class PrzelotLinie : MaskableGraphic
    {
        /// <summary>
        /// Source of all drawing data; while it is null, OnPopulateMesh leaves the mesh empty.
        /// </summary>
        internal MenuNowePrzelot p;

        /// <summary>
        /// Makes sure a CanvasRenderer exists before the base class enables the graphic.
        /// </summary>
        protected override void OnEnable()
        {
            if (GetComponent<CanvasRenderer>() == null)
                gameObject.AddComponent<CanvasRenderer>();
            base.OnEnable();
        }

        /// <summary>
        /// Top-left corner of the rect, refreshed on each rebuild.
        /// </summary>
        private UnityEngine.Vector2 o;
        /// <summary>
        /// p.Ekran gives coordinates with y growing downward, so y is subtracted from the top edge.
        /// Example: o=(-100,50) and Ekran (10,20) give (-90,30,0).
        /// </summary>
        private UnityEngine.Vector3 L(UnityEngine.Vector2 plotno)
        {
            UnityEngine.Vector2 ek = p.Ekran(plotno);
            return new UnityEngine.Vector3(o.x + ek.x, o.y - ek.y, 0f);
        }

        private static readonly List<UnityEngine.Vector2> trasa = new List<UnityEngine.Vector2>(700);
        /// <summary>
        /// slad, sladW and sladK are parallel lists: entry i of each describes the same trail
        /// sample.
        /// </summary>
        private static readonly List<UnityEngine.Vector2> slad = new List<UnityEngine.Vector2>(32);
        private static readonly List<float> sladW = new List<float>(32);
        private static readonly List<UnityEngine.Color32> sladK = new List<UnityEngine.Color32>(32);
        private static readonly Color32 Lim = new Color32(0xca, 0xf6, 0x03, 0xff);
        private static readonly Color32 CienLinii = new Color32(0x05, 0x0B, 0x1E, 0xd9);
        private static readonly Color32 Granat = new Color32(0x05, 0x0B, 0x1E, 0xff);
        private static readonly Color32 Tlo = new Color32(0x0A, 0x15, 0x35, 0xff);
        private static readonly Color32 Barwa = new Color32(0x0c, 0x22, 0x70, 0xff);

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            if (p == null) return;
            Rect r = rectTransform.rect;
            o = new UnityEngine.Vector2(r.xMin, r.yMax);
            // Drawn first so the route sits above the grid.
            if (p.MaMape) p.Siatka(vh, o, Barwa, 0.36f, false);
            if (!p.MaPrzebieg) { Mgla(vh); return; }
            float k = p.k, gr2 = p.gr2;
            trasa.Clear();
            Vector2[] pp = p.pts;
            // Skips a point lying within sqrt(0.8)≈0.89 units of the last kept point, which
            // removes near-duplicates. The final point is always kept so the line ends exactly at
            // the route's end.
            for (int i = 0; i < pp.Length; i++)
            {
                Vector2 q = p.Plotno(pp[i]);
                if (trasa.Count > 0 && (q - trasa[trasa.Count - 1]).sqrMagnitude <= 0.8f && i != pp.Length - 1)
                    continue;
                trasa.Add(q);
            }
            // The wide dark pass goes first, so the lime line drawn over it keeps a dark edge of
            // (7.5-3.4)/2=2.05·gr2·k on each side.
            Linia(vh, trasa, 7.5f * gr2 * k, CienLinii);
            Linia(vh, trasa, 3.4f * gr2 * k, Lim);
            Vector2 d = p.Plotno(pp[0]);
            float rr = 7f * gr2 * k;
            Kolo(vh, d, rr, Granat);
            // The ring straddles the disc's rim with thickness 3.5·k.
            Pierscien(vh, d, rr - 1.75f * k, rr + 1.75f * k, Lim);
            slad.Clear(); sladW.Clear(); sladK.Clear();
            // Takes 23 samples from p.u-0.05 up to p.u and skips those at or before the start.
            // Width grows from 2 to 6.2·gr2·k and alpha from 0 to 235. Example: w=11 gives
            // u2=p.u-0.025, width 4.1·gr2·k, alpha 117.
            for (int w = 0; w <= 22; w++)
            {
                float u2 = p.u - 0.05f * (1f - w / 22f);
                if (u2 <= 0f) continue;
                slad.Add(p.Plotno(p.Punkt(u2)));
                sladW.Add((2f + 4.2f * w / 22f) * gr2 * k);
                sladK.Add(new UnityEngine.Color32(0xff, 0xff, 0xff,
                    (byte)UnityEngine.Mathf.RoundToInt(0.92f * w / 22f * 255f)));
            }
            // LiniaZmienna reads c[1], so it needs at least two samples.
            if (slad.Count > 1) LiniaZmienna(vh, slad, sladW, sladK);
            Vector2 q2 = p.Plotno(p.Punkt(p.u));
            Poswiata(vh, q2, 22f * gr2 * k, new UnityEngine.Color32(0xca, 0xf6, 0x03, 191), new UnityEngine.Color32(0xca, 0xf6, 0x03, 0));
            float rm = 5.5f * gr2 * k;
            Kolo(vh, q2, rm, new UnityEngine.Color32(0xff, 0xff, 0xff, 0xff));
            Pierscien(vh, q2, rm - 1.25f * k, rm + 1.25f * k, Lim);
            Mgla(vh);
        }

        /// <summary>
        /// Strip with mitred joins. At each point the bisector of the incoming and outgoing
        /// directions sets the offset, scaled by h over the dot product with the outgoing normal.
        /// The denominator is floored at 0.35 and the result capped at 2.5h to stop spikes.
        /// Example: a 90° turn gives dot≈0.707 and offset≈1.414h.
        /// </summary>
        private void Linia(VertexHelper vh, List<Vector2> c, float w, Color32 kol)
        {
            int nn = c.Count;
            if (nn < 2) return;
            float h = w * 0.5f;
            int pod = vh.currentVertCount;
            for (int j = 0; j < nn; j++)
            {
                Vector2 poprz = j > 0 ? (c[j] - c[j - 1]).normalized : (c[1] - c[0]).normalized;
                Vector2 nast = j < nn - 1 ? (c[j + 1] - c[j]).normalized : poprz;
                Vector2 sum = poprz + nast;
                // When the path reverses, the directions cancel, so the outgoing direction is used
                // instead.
                if (sum.sqrMagnitude < 1e-6f) sum = nast;
                sum.Normalize();
                Vector2 norm = new Vector2(-sum.y, sum.x);
                float zk = Mathf.Min(h / Mathf.Max(0.35f, Vector2.Dot(norm, new Vector2(-nast.y, nast.x))), h * 2.5f);
                vh.AddVert(L(c[j] + norm * zk), kol, Vector2.zero);
                vh.AddVert(L(c[j] - norm * zk), kol, Vector2.zero);
            }
            // Two triangles per segment join the vertex pairs of consecutive points.
            for (int j = 0; j < nn - 1; j++)
            {
                int b0 = pod + 2 * j;
                vh.AddTriangle(b0, b0 + 1, b0 + 3);
                vh.AddTriangle(b0, b0 + 3, b0 + 2);
            }
            // Round caps at both ends hide the square strip ends.
            Kolo(vh, c[0], h, kol, 12);
            Kolo(vh, c[nn - 1], h, kol, 12);
        }

        /// <summary>
        /// Like Linia, but with a width and colour for each point and no miter scaling.
        /// </summary>
        private void LiniaZmienna(VertexHelper vh, List<Vector2> c, List<float> w, List<Color32> kol)
        {
            int nn = c.Count;
            int pod = vh.currentVertCount;
            for (int j = 0; j < nn; j++)
            {
                Vector2 poprz = j > 0 ? c[j] - c[j - 1] : c[1] - c[0];
                Vector2 nast = j < nn - 1 ? c[j + 1] - c[j] : poprz;
                Vector2 sum = poprz.normalized + nast.normalized;
                // Falls back to the right direction when both directions are zero, as with
                // repeated points.
                if (sum.sqrMagnitude < 1e-6f) sum = nast.sqrMagnitude > 1e-9f ? nast : Vector2.right;
                sum.Normalize();
                Vector2 norm = new Vector2(-sum.y, sum.x) * (w[j] * 0.5f);
                vh.AddVert(L(c[j] + norm), kol[j], Vector2.zero);
                vh.AddVert(L(c[j] - norm), kol[j], Vector2.zero);
            }
            for (int j = 0; j < nn - 1; j++)
            {
                int b0 = pod + 2 * j;
                vh.AddTriangle(b0, b0 + 1, b0 + 3);
                vh.AddTriangle(b0, b0 + 3, b0 + 2);
            }
        }

        /// <summary>
        /// Triangle fan. It adds seg+1 rim vertices so that the last repeats the first and closes
        /// the circle. Radii up to 0.05 draw nothing.
        /// </summary>
        private void Kolo(VertexHelper vh, Vector2 c, float rad, Color32 kol, int seg = 28)
        {
            if (rad <= 0.05f) return;
            int pod = vh.currentVertCount;
            vh.AddVert(L(c), kol, Vector2.zero);
            for (int j = 0; j <= seg; j++)
            {
                float a = j * 2f * Mathf.PI / seg;
                vh.AddVert(L(c + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * rad), kol, Vector2.zero);
            }
            for (int j = 0; j < seg; j++) vh.AddTriangle(pod, pod + 1 + j, pod + 2 + j);
        }

        /// <summary>
        /// Strip that alternates inner and outer rim vertices. A negative inner radius is clamped
        /// to 0, which fills the ring out to a disc.
        /// </summary>
        private void Pierscien(VertexHelper vh, Vector2 c, float r0, float r1, Color32 kol, int seg = 28)
        {
            r0 = Mathf.Max(0, r0);
            int pod = vh.currentVertCount;
            for (int j = 0; j <= seg; j++)
            {
                float a = j * 2f * Mathf.PI / seg;
                UnityEngine.Vector2 u = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                vh.AddVert(L(c + u * r0), kol, Vector2.zero);
                vh.AddVert(L(c + u * r1), kol, Vector2.zero);
            }
            for (int j = 0; j < seg; j++)
            {
                int b0 = pod + 2 * j;
                vh.AddTriangle(b0, b0 + 1, b0 + 3);
                vh.AddTriangle(b0, b0 + 3, b0 + 2);
            }
        }

        /// <summary>
        /// Fan whose colour blends from srodek at the centre to brzeg at the rim through vertex
        /// interpolation.
        /// </summary>
        private void Poswiata(VertexHelper vh, Vector2 c, float rad, Color32 srodek, Color32 brzeg, int seg = 28)
        {
            int pod = vh.currentVertCount;
            vh.AddVert(L(c), srodek, Vector2.zero);
            for (int j = 0; j <= seg; j++)
            {
                float a = j * 2f * Mathf.PI / seg;
                vh.AddVert(L(c + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * rad), brzeg, Vector2.zero);
            }
            for (int j = 0; j < seg; j++) vh.AddTriangle(pod, pod + 1 + j, pod + 2 + j);
        }

        /// <summary>
        /// Nine rows from y=0 down to dl, spanning width p.SW. Alpha falls from 255 to 217 at
        /// t=0.55, then to 0. Example: t=0.5 gives 0.864, which is alpha 220. Nothing is drawn when
        /// dl is 1 or less.
        /// </summary>
        private void Mgla(VertexHelper vh)
        {
            float dl = p.CH - p.MH * 0.9f;
            if (dl <= 1f) return;
            int pod = vh.currentVertCount;
            for (int i = 0; i <= 8; i++)
            {
                float t = i / 8f;
                float yy = dl * t;
                float a = t < 0.55f ? Mathf.Lerp(1f, 0.85f, t / 0.55f) : Mathf.Lerp(0.85f, 0f, (t - 0.55f) / 0.45f);
                Color32 kol = Tlo;
                kol.a = (byte)Mathf.RoundToInt(a * 255f);
                vh.AddVert(L(new Vector2(0, yy)), kol, Vector2.zero);
                vh.AddVert(L(new Vector2(p.SW, yy)), kol, Vector2.zero);
            }
            for (int i = 0; i < 8; i++)
            {
                int b0 = pod + 2 * i;
                vh.AddTriangle(b0, b0 + 1, b0 + 3);
                vh.AddTriangle(b0, b0 + 3, b0 + 2);
            }
        }
    }
}
