/*
 * Draws a workout profile as a UI graphic. Ustaw flattens a workout into timed steps, stores the
 * total time and picks a vertical scale, then marks the mesh dirty so Unity rebuilds it through
 * OnPopulateMesh. OnPopulateMesh turns each step into one coloured trapezoid placed by its start
 * and end time. Runs convert step values to km/h and colour by pace zone; rides use the values as
 * watts and colour by zone against ftp. BlokPod maps a horizontal position back to a block index
 * on the same time axis, and wybrany picks the block that gets a white outline on the next
 * rebuild.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace GarvoRia
{
    /// <summary>
    ///     Wykres treningu: bloki interwałów jako słupki w kolorach stref, od lewej do prawej
    ///     w proporcji do czasu. Biegi pokazują tempo (w km/h), jazdy watty.
    /// </summary>
    [RequireComponent(typeof(CanvasRenderer))]
    public class WykresTreningu : MaskableGraphic
    {
        // Odstęp między sąsiednimi blokami.
        public float odstep = 2f;

        // Stała skala pionowa; 0 = dopasowanie do profilu.
        public float maks;
        public bool bieg;
        public float ftp = 200f;
        // Wyróżniony blok (biały obrys); -1 = bez wyróżnienia.
        public int wybrany = -1;

        /// <summary>
        /// Flattened steps, each with start and end times t0 and t1, start and end values wA and
        /// wB, and the index of its block.
        /// </summary>
        private List<WorkoutStep> kroki = new List<WorkoutStep>();
        /// <summary>
        /// Total time, taken from the last step's t1, so the steps are expected in time order.
        /// </summary>
        private float suma;

        public float Maks { get; private set; }
        public float Suma => suma;

        public void Ustaw(WorkoutDef def, float ftpW, bool biegTreningu)
        {
            // Flooring FTP at 50 keeps the ride scale and zones from working off a zero or tiny
            // FTP.
            ftp = Mathf.Max(50f, ftpW);
            bieg = biegTreningu;
            kroki = def != null ? WorkoutMath.Flatten(def) : new List<WorkoutStep>();
            suma = kroki.Count > 0 ? kroki[kroki.Count - 1].t1 : 0f;
            float pik = 0f;
            foreach (WorkoutStep s in kroki) pik = Mathf.Max(pik, Wart(Mathf.Max(s.wA, s.wB)));
            // A positive maks wins. Otherwise runs get at least 14 km/h or 12% above the peak, and
            // rides at least 125% of FTP or 14% above the peak. For example, FTP 200 with a 300 W
            // peak gives max(250, 342) = 342.
            Maks = maks > 0f ? maks : bieg ? Mathf.Max(14f, pik * 1.12f) : Mathf.Max(ftp * 1.25f, pik * 1.14f);
            SetVerticesDirty();    // odmalowujemy od razu
        }

        // Biegi: tempo przeliczone na km/h; jazdy: watty bez zmian.
        private float Wart(float w) => bieg ? WorkoutMath.KmhFromPace(w) : w;

        private Color Kolor(float w)
        {
            // ZoneOfPace is treated as 1-based here, so one is subtracted and the result is
            // clamped to the six palette entries.
            if (bieg)
                return RideReport.ZoneCol[Mathf.Clamp(WorkoutMath.ZoneOfPace(w) - 1, 0, 5)];
            return HudNowy.StrefaKolor[Mathf.Clamp(HudNowy.Strefa(w, ftp), 0, HudNowy.StrefaKolor.Length - 1)];
        }

        // Który blok treningu leży pod pozycją u (0–1 od lewej).
        public int BlokPod(float u)
        {
            if (suma <= 0f) return -1;
            // For example, u = 0.5 on a 3600-long workout gives t = 1800. A time on a shared
            // boundary matches the earlier step first.
            float t = Mathf.Clamp01(u) * suma;       // czas od startu treningu
            foreach (WorkoutStep s in kroki) if (t >= s.t0 && t <= s.t1) return s.blockIdx;
            return -1;
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Rect r = GetPixelAdjustedRect();
            if (kroki == null || kroki.Count == 0 || suma <= 0 || Maks <= 0) return;
            // Pixels per unit of workout time, so a step's width is proportional to its duration.
            float xpc = r.width / suma;
            foreach (WorkoutStep s in kroki)
            {
                float x0 = r.xMin + s.t0 * xpc;
                // The gap is taken only from the right edge, and a minimum width of 0.6 px keeps
                // very short steps visible.
                float x1 = r.xMin + s.t1 * xpc - odstep;
                if (x1 - x0 < 0.6f) x1 = x0 + 0.6f;
                float h0 = Mathf.Clamp01(Wart(s.wA) / Maks) * r.height;
                float h1 = Mathf.Clamp01(Wart(s.wB) / Maks) * r.height;
                // Heights are clamped to the rect and given a 2 px floor. Separate start and end
                // heights make ramps draw as sloped tops.
                h0 = Mathf.Max(h0, 2f); h1 = Mathf.Max(h1, 2f);
                Color c = Kolor((s.wA + s.wB) * 0.5f);
                // The graphic's own alpha fades both the bars and the outline.
                c.a *= color.a;
                int bv = vh.currentVertCount;
                vh.AddVert(new Vector3(x0, r.yMin), c, Vector2.zero);
                vh.AddVert(new Vector3(x0, r.yMin + h0), c, Vector2.zero);
                vh.AddVert(new Vector3(x1, r.yMin + h1), c, Vector2.zero);
                vh.AddVert(new Vector3(x1, r.yMin), c, Vector2.zero);
                vh.AddTriangle(bv, bv + 1, bv + 2);
                vh.AddTriangle(bv + 2, bv + 3, bv);
                if (wybrany >= 0 && s.blockIdx == wybrany)
                {
                    // Wyróżniony blok: biały obrys (przez wierzchołki, bez tekstury).
                    Color o = Color.white;
                    o.a *= color.a;
                    Kreska(vh, new Vector2(x0, r.yMin), new Vector2(x0, r.yMin + h0), 1.5f, o);
                    Kreska(vh, new Vector2(x1, r.yMin), new Vector2(x1, r.yMin + h1), 1.5f, o);
                    // The top and bottom lines are extended by 1.5 px on each side so they cover
                    // the corners of the vertical lines.
                    Kreska(vh, new Vector2(x0 - 1.5f, r.yMin + h0), new Vector2(x1 + 1.5f, r.yMin + h1), 1.5f, o);
                    Kreska(vh, new Vector2(x0 - 1.5f, r.yMin), new Vector2(x1 + 1.5f, r.yMin), 1.5f, o);
                }
            }
        }

        private static void Kreska(VertexHelper vh, Vector2 a, Vector2 b, float g, Color c)
        {
            Vector2 d = b - a;
            // A zero-length segment has no direction to normalize, so it adds nothing.
            if (d.sqrMagnitude < 0.0001f) return;
            // The perpendicular is scaled to g on each side, so the line is 2g thick and centred
            // on the segment.
            Vector2 n = new Vector2(-d.y, d.x).normalized * g;
            int bv = vh.currentVertCount;
            vh.AddVert(a - n, c, Vector2.zero);
            vh.AddVert(a + n, c, Vector2.zero);
            vh.AddVert(b + n, c, Vector2.zero);
            vh.AddVert(b - n, c, Vector2.zero);
            vh.AddTriangle(bv, bv + 1, bv + 2);
            vh.AddTriangle(bv + 2, bv + 3, bv);
        }
    }
}
