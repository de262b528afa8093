/*
 * Draws each chart type of a ride report into its own rectangle, from the fields of a GrafikaDane
 * and the style switches of a Motyw. Wykres creates the box and dispatches on the chart type to
 * one private drawer. Each drawer builds its scale functions from the data, queues every vector
 * shape on one GrafikaWykres and calls Gotowe before adding any TMP labels through Napis. OsCzasu
 * and OsKm supply the shared bottom axis labels. Coordinates are local to the box, with y growing
 * downward: the chart floor is H minus the axis strip.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using static GarvoRia.Grafika.GrafikaUi;

namespace GarvoRia.Grafika
{
    /// <summary>Wykresy raportu jazdy: każdy typ rysowany we własnym prostokącie
    /// (warstwa wektorowa + napisy TMP).</summary>
    public static class GrafikaModuly
    {
        /// <summary>Kolor strefy (Z1–Z6) z palety raportu.</summary>
        static Color32 Z(int i) => RideReport.ZoneCol[Mathf.Clamp(i, 0, 5)];
        /// <summary>
        /// An empty array yields 0 rather than float.MinValue, so callers can use the result as a
        /// scale bound.
        /// </summary>
        static float Max(float[] a) { float m = float.MinValue; foreach (float v in a) if (v > m) m = v; return a.Length == 0 ? 0 : m; }
        /// <summary>
        /// An empty array yields 0 rather than float.MaxValue.
        /// </summary>
        static float Min(float[] a) { float m = float.MaxValue; foreach (float v in a) if (v < m) m = v; return a.Length == 0 ? 0 : m; }

        /// <summary>Tekst TMP w pasie wysokości 2,4·skala·fs, wyrównany do linii bazowej —
        /// jeden styl napisów we wszystkich wykresach.</summary>
        public static TextMeshProUGUI Napis(Transform r, string s, float x, float yb,
            Motyw m, Color32 c, Kotwica k = Kotwica.Lewo, float skala = 1f, bool gruby = false, bool obrys = false)
        {
            // The text box is 1600 wide and 2.4 font sizes tall, centred vertically on the
            // baseline yb. For example, fs 20 at skala 1 gives a 48-high band whose top is at yb −
            // 24.
            float f = m.fs * skala, h = f * 2.4f, w = 1600f;
            // The anchor shifts the wide box so that x becomes its left edge, centre or right
            // edge. For Srodek with w 1600, the box starts at x − 800.
            float nx = k == Kotwica.Srodek ? x - w * 0.5f : (k == Kotwica.Lewo ? x : x - w);
            var t = GrafikaUi.Tekst(r, s, gruby && m.fontGruby != null ? m.fontGruby : m.font, f, c, nx, yb - h * 0.5f, w, h,
                k == Kotwica.Srodek ? TextAlignmentOptions.Baseline : (k == Kotwica.Lewo ? TextAlignmentOptions.BaselineLeft : TextAlignmentOptions.BaselineRight));
            // The outline uses the background colour, so labels placed over bars or lines stay
            // readable.
            if (obrys) { t.outlineWidth = 0.30f; t.outlineColor = m.tlo; }
            return t;
        }

        /// <summary>
        /// The shapes go into a new child box at (x, y), and each drawer then works in its local
        /// 0..W by 0..H space. A type not listed in the switch leaves the box empty.
        /// </summary>
        public static void Wykres(GrafikaWykresTyp typ, Transform r, float x, float y, float W, float H, GrafikaDane d, Motyw m)
        {
            RectTransform b = GrafikaUi.Box(r, "wykres " + typ, x, y, W, H);
            switch (typ)
            {
                case GrafikaWykresTyp.Przebieg: Przebieg(b, W, H, d, m); break;
                case GrafikaWykresTyp.Profil: Profil(b, W, H, d, m); break;
                case GrafikaWykresTyp.Plan: Plan(b, W, H, d, m); break;
                case GrafikaWykresTyp.Krzywa: Krzywa(b, W, H, d, m); break;
                case GrafikaWykresTyp.Pozycja: Pozycja(b, W, H, d, m); break;
                case GrafikaWykresTyp.Mapa: Mapa(b, W, H, d, m); break;
                case GrafikaWykresTyp.Strefy: Strefy(b, W, H, d, m); break;
                case GrafikaWykresTyp.Tetno: Tetno(b, W, H, d, m); break;
                case GrafikaWykresTyp.Km: Km(b, W, H, d, m); break;
                case GrafikaWykresTyp.Najlepsze: Najlepsze(b, W, H, d, m); break;
                case GrafikaWykresTyp.Historia: Historia(b, W, H, d, m); break;
                case GrafikaWykresTyp.Strata: Strata(b, W, H, d, m); break;
            }
        }

        // — wspólna oś czasu: znaczniki co 5/10 min + łączny czas po prawej —
        static void OsCzasu(RectTransform b, float T, float W, float H, Motyw m)
        {
            // Rides over 50 minutes get a tick every 10 minutes; shorter ones get a tick every 5.
            // For T = 3600 s the ticks fall at 0, 10, 20… minutes.
            int krok = T > 3000f ? 10 : 5;
            // Each tick's x comes from the minute converted to seconds over T. Ticking stops 4.2
            // font sizes short of the right edge, which keeps the total-time label clear.
            for (int min = 0; W * min * 60f / T < W - m.fs * 4.2f; min += krok)
                Napis(b, min.ToString(), W * min * 60f / T, H - m.fs * 0.25f, m, m.tekst2, min == 0 ? Kotwica.Lewo : Kotwica.Srodek);
            Napis(b, GrafikaLiczenie.Czas(T), W, H - m.fs * 0.25f, m, m.tekst2, Kotwica.Prawo);
        }

        // — wspólna oś dystansu: znaczniki co 5 km + łączny dystans po prawej —
        static void OsKm(RectTransform b, float km, System.Func<float, float> X, float W, float H, Motyw m, bool zero = true)
        {
            // With zero false, the first tick is at 5 km. Ticks stop past the total distance or
            // near the right edge, where the total label sits.
            for (int km5 = zero ? 0 : 5; km5 <= km && X(km5) < W - m.fs * 4.6f; km5 += 5)
                Napis(b, km5.ToString(), X(km5), H - m.fs * 0.25f, m, m.tekst2, km5 == 0 ? Kotwica.Lewo : Kotwica.Srodek);
            // The total drops its decimal when the fractional part is under 0.05. So 42.03 prints
            // as "42", while 42.3 keeps one decimal.
            Napis(b, GrafikaLiczenie.Pl(km, km % 1f < 0.05f ? 0 : 1) + " km", W, H - m.fs * 0.25f, m, m.tekst2, Kotwica.Prawo);
        }

        // — Przebieg: moc od czasu, ftp przerywaną, tętno cienką, test cieniowany —
        static void Przebieg(RectTransform b, float W, float H, GrafikaDane d, Motyw m)
        {
            // Nothing is drawn without power samples. The bar layout divides W by their count.
            int n = d.p.Length; if (n == 0) return;
            GrafikaWykres v = GrafikaUi.Wektor(b, 0, 0, W, H);
            // The time scale is at least 1 s. The power scale is the peak plus 6% headroom but
            // never below 60 W, so a ride of zero power still has a valid axis.
            float T = Mathf.Max(1f, d.czasCaly), pmax = Mathf.Max(60f, Max(d.p) * 1.06f);
            // The bottom axis strip exists only when axes are on. Otherwise a 2-pixel margin stays
            // under the bars.
            float osY = m.osie ? m.fs * 1.7f : 2f, gora = 4f, dno = H - osY, hh = dno - gora;
            float pasmo = W / n;
            float X(float t) => W * t / T;
            // Values above pmax are capped at the top of the chart instead of leaving it.
            float Y(float r) => dno - hh * Mathf.Min(r, pmax) / pmax;
            // Horizontal grid lines are drawn every 100 W below the top of the scale.
            if (m.siatka != null) for (int g = 100; g < pmax; g += 100) v.Prostokat(0, Y(g) - 0.5f, W, 1, m.siatka.Value);
            // The test window is shaded only when it has a start and ends after it.
            if (d.testOd >= 0 && d.testDo > d.testOd)
                v.Prostokat(X(d.testOd), gora, X(d.testDo) - X(d.testOd), hh, GrafikaUi.A(m.akcent, 0.10f));
            for (int k = 0; k < n; k++)
            {
                float yv = Y(d.p[k]);
                // Each sample is a bar filling 86% of its slot, coloured by the power zone of that
                // sample relative to ftp.
                v.Prostokat(k * pasmo, yv, pasmo * 0.86f, dno - yv, GrafikaUi.A(Z(GrafikaLiczenie.Strefa(d.p[k], d.ftp)), m.slupA));
            }
            if (d.plan.Count > 0)
            {
                var st = new List<Vector2>();
                // Each plan step adds its start and end points at the step's start and end power.
                // Ramps therefore show as slopes, and consecutive steps join end to start.
                foreach (var q in d.plan) { st.Add(new Vector2(X(q.t0), Y(q.wA))); st.Add(new Vector2(X(q.t1), Y(q.wB))); }
                v.LiniaPrzerywana(st, m.gr * 0.7f, 7, 5, m.planK);
            }
            if (m.ftp) v.Przerywana(0, W, Y(d.ftp), m.gr * 0.5f, 12, 8, m.ftpK);
            if (m.hr && d.maTetno)
            {
                var hr = new List<Vector2>();
                // Heart rate is mapped onto its own 80–200 bpm scale over the same height. For
                // example, 140 bpm gives (140 − 80)/120 = 0.5, which is mid height. Zero readings
                // are skipped, and each point sits 5 s after its sample time.
                for (int k = 0; k < n; k++) if (d.hr[k] > 0) hr.Add(new Vector2(X(d.t[k] + 5), dno - hh * Mathf.Clamp(d.hr[k] - 80, 0, 120) / 120f));
                v.Linia(hr, m.gr * 0.75f, m.tetno);
            }
            // All vector shapes must be queued before Gotowe. The text labels that follow are
            // separate TMP objects.
            v.Gotowe();
            if (d.testOd >= 0 && d.testDo > d.testOd && m.znaczniki)
                Napis(b, string.Format("20 MIN · {0} W", d.avg20), (X(d.testOd) + X(d.testDo)) * 0.5f, gora + m.fs * 1.2f, m, m.akcent, Kotwica.Srodek, gruby: true, obrys: true);
            if (m.osie) OsCzasu(b, T, W, H, m);
        }

        // — Profil: linia wysokości, wypełnienie tonalne, pionowa siatka przerywana,
        // podjazdy w mocniejszym tonie; najwyższy punkt ze znacznikiem —
        static void Profil(RectTransform b, float W, float H, GrafikaDane d, Motyw m)
        {
            // The profile needs at least two points. Distances come from profilKm, and the last
            // one is taken as the route length.
            float[] ph = d.profilH, km = d.profilKm; int n = ph.Length; if (n < 2) return;
            GrafikaWykres v = GrafikaUi.Wektor(b, 0, 0, W, H);
            float KM = Mathf.Max(0.1f, km[n - 1]), mn = Min(ph), mx = Max(ph);
            // Padding is 10% below and 5% above the height range. For example, 100–300 m gives lo
            // 80 and hi 310. A flat profile still gets a 1 m span, so Y never divides by zero.
            float lo = mn - (mx - mn) * 0.10f, hi = mx + (mx - mn) * 0.05f; if (hi - lo < 1f) hi = lo + 1f;
            // The top margin reserves room for the peak label only when markers are shown.
            float gora = m.znaczniki ? m.fs * 1.9f : 4f, osY = m.osie ? m.fs * 1.7f : 2f, dno = H - osY;
            float X(float k) => W * k / KM;
            float Y(float h) => gora + (dno - gora) * (1f - (h - lo) / (hi - lo));
            var pts = new List<Vector2>(n);
            for (int k = 0; k < n; k++) pts.Add(new Vector2(X(km[k]), Y(ph[k])));
            // Dashed vertical grid lines mark every 5 km inside the route.
            if (m.siatka != null) for (int g = 5; g < KM; g += 5) v.PrzerywanaPion(X(g), gora, dno, 1f, 3f, 6f, m.siatka.Value);
            v.PodLinia(pts, dno, m.fill);
            // Each climb is an x–y range in km. Profile points inside it are refilled in the
            // stronger tone over the base fill, and a climb needs at least two such points.
            foreach (Vector2 ja in d.podjazdy)
            {
                var seg = new List<Vector2>();
                for (int k = 0; k < n; k++) if (km[k] >= ja.x && km[k] <= ja.y) seg.Add(pts[k]);
                if (seg.Count > 1) v.PodLinia(seg, dno, m.fillMocny);
            }
            v.Linia(pts, m.gr, m.linia);
            // This finds the highest sample. A strict comparison keeps the first one when several
            // share the maximum.
            int ix = 0; for (int k = 1; k < n; k++) if (ph[k] > ph[ix]) ix = k;
            if (m.znaczniki) v.Znacznik(pts[ix].x, pts[ix].y, m.gr * 1.8f, m.akcent, m.tlo, m.gr * 0.8f);
            v.Gotowe();
            if (m.znaczniki)
            {
                Napis(b, string.Format("{0} m", Mathf.RoundToInt(mx)), pts[ix].x, pts[ix].y - m.fs * 0.7f, m, m.akcent, Kotwica.Prawo, gruby: true, obrys: true);
                if (d.maxGkm >= 0 && d.maxG.Length > 0)
                {
                    // The gradient label goes on the sample whose distance is nearest maxGkm. It
                    // is shown only when maxGkm is non-negative and the maxG text is not empty.
                    int im = 0; for (int k = 1; k < n; k++) if (Mathf.Abs(km[k] - d.maxGkm) < Mathf.Abs(km[im] - d.maxGkm)) im = k;
                    Napis(b, d.maxG + " %", pts[im].x - m.fs * 0.5f, pts[im].y + m.fs * 0.4f, m, m.czerw, Kotwica.Prawo, gruby: true, obrys: true);
                }
            }
            if (m.osie) OsKm(b, KM, X, W, H, m);
        }

        // — Plan: bloki kroków w kolorze strefy, czas w minutach tylko przy stałych
        // krokach ≥ 85 % ftp i nie przy jeździe swobodnej —
        static void Plan(RectTransform b, float W, float H, GrafikaDane d, Motyw m)
        {
            // The plan's timeline ends at the t1 of its last step, so steps are expected in time
            // order.
            List<GrafikaKrok> pl = d.plan; if (pl.Count == 0) return;
            GrafikaWykres v = GrafikaUi.Wektor(b, 0, 0, W, H);
            float T = Mathf.Max(1f, pl[pl.Count - 1].t1), pmax = 1f;
            // The power scale is the highest step endpoint plus 20% headroom, starting from at
            // least 1 W.
            foreach (var q in pl) pmax = Mathf.Max(pmax, Mathf.Max(q.wA, q.wB)); pmax *= 1.20f;
            float gora = m.fs * 1.9f, osY = m.osie ? m.fs * 1.7f : 2f, dno = H - osY;
            float X(float t) => W * t / T;
            float Y(float p) => dno - (dno - gora) * p / pmax;
            foreach (var q in pl)
            {
                // A step's zone comes from the mean of its start and end power, so a ramp gets one
                // colour.
                var k = GrafikaUi.A(Z(GrafikaLiczenie.Strefa((q.wA + q.wB) * 0.5f, d.ftp)), m.blokA);
                // Each block is a trapezoid from the floor up to the start and end power. It is
                // inset 1 pixel on each side so that neighbouring blocks stay apart.
                v.Wielokat(new[] { new Vector2(X(q.t0) + 1, dno), new Vector2(X(q.t0) + 1, Y(q.wA)), new Vector2(X(q.t1) - 1, Y(q.wB)), new Vector2(X(q.t1) - 1, dno) }, k);
            }
            v.Gotowe();
            // The threshold is 85% of ftp, rounded. For example, ftp 260 gives 221 W.
            int twarda = Mathf.RoundToInt(d.ftp * 0.85f);
            foreach (var q in pl)
                if (q.wA == q.wB && q.wA >= twarda && !q.wolny)
                    Napis(b, Mathf.RoundToInt((q.t1 - q.t0) / 60f) + "'", (X(q.t0) + X(q.t1)) * 0.5f, Y(q.wA) + m.fs * 1.3f, m, GrafikaUi.K("0b0f18", 1), Kotwica.Srodek, gruby: true);
            if (d.planOpis.Length > 0) Napis(b, d.planOpis, W * 0.5f, m.fs * 1.1f, m, m.akcent, Kotwica.Srodek, gruby: true);
            if (m.osie) OsCzasu(b, T, W, H, m);
        }

        // — Krzywa: log-oś czasu, linia bez pkt, znaczniki 5s/1min/5min/20min; etykiety
        // od 20 min, nachodzące na wcześniejsze są usuwane —
        static void Krzywa(RectTransform b, float W, float H, GrafikaDane d, Motyw m)
        {
            // The first and last keys of best set the ends of the log axis. At least two durations
            // are needed.
            List<int> ks = new List<int>(d.best.Keys); if (ks.Count < 2) return;
            GrafikaWykres v = GrafikaUi.Wektor(b, 0, 0, W, H);
            float pmax = 1f; foreach (int p in d.best.Values) pmax = Mathf.Max(pmax, p); pmax *= 1.14f;
            float gora = m.fs * 1.4f, osY = m.osie ? m.fs * 1.7f : 2f, dno = H - osY;
            float l0 = Mathf.Log(ks[0]), l1 = Mathf.Log(ks[ks.Count - 1]);
            // Time is spread logarithmically between those keys. With keys spanning 1 s to 3600 s,
            // 60 s falls at W·ln60/ln3600 = W/2.
            float X(float s) => W * (Mathf.Log(s) - l0) / (l1 - l0);
            float Y(float pt) => dno - (dno - gora) * pt / pmax;
            if (m.siatka != null) for (int g = 100; g < pmax; g += 100) v.Prostokat(0, Y(g) - 0.5f, W, 1, m.siatka.Value);
            var pts = new List<Vector2>();
            foreach (int s in ks) pts.Add(new Vector2(X(s), Y(d.best[s])));
            v.PodLinia(pts, dno, m.fill);
            v.Linia(pts, m.gr, m.linia);
            if (m.ftp) v.Przerywana(0, W, Y(d.ftp), 1.5f, 10, 8, m.tekst2);
            int[] znS = { 5, 60, 300, 1200 }; string[] znE = { "5 s", "1 min", "5 min", "20 min" };
            // A marker dot is placed only for each of the four reference durations that exist in
            // best.
            if (m.znaczniki)
                for (int k = 0; k < znS.Length; k++)
                    if (d.best.TryGetValue(znS[k], out int pw)) v.Znacznik(X(znS[k]), Y(pw), m.gr * 1.6f, m.akcent, m.tlo, m.gr * 0.8f);
            v.Gotowe();
            if (m.znaczniki)
            {
                List<Rect> zajete = new List<Rect>();
                // The 20-min label is placed first, so it wins any overlap with the 5 s, 1 min and
                // 5 min labels that follow.
                foreach (int idx in new[] { 3, 0, 1, 2 })
                    if (d.best.TryGetValue(znS[idx], out int pw))
                    {
                        // The 20-min label hangs left of its point and is right-anchored; the
                        // others extend to the right.
                        float lx = X(znS[idx]) + (idx == 3 ? -m.fs * 0.4f : m.fs * 0.4f);
                        float ly = Y(pw) - m.fs * 0.7f;
                        var t = Napis(b, string.Format("{0} {1} W", znE[idx], pw), lx, ly, m, m.tekst, idx == 3 ? Kotwica.Prawo : Kotwica.Lewo, gruby: true, obrys: true);
                        float z = GrafikaUi.Szer(t);
                        // This rectangle approximates the label's area from its measured width and
                        // about 1.3 font sizes of height. It is checked against labels already
                        // kept.
                        Rect rq = new Rect(idx == 3 ? lx - z : lx, ly - m.fs, z, m.fs * 1.3f);
                        bool kol = false;
                        foreach (Rect f in zajete) if (f.Overlaps(rq)) kol = true;
                        // A label that collides is destroyed at once, and only kept labels claim
                        // space.
                        if (kol) Object.DestroyImmediate(t.gameObject); else zajete.Add(rq);
                    }
            }
            if (m.osie)
            {
                int[] osS = { 5, 30, 60, 300, 1200 }; string[] osE = { "5 s", "30 s", "1 min", "5 min", "20 min" };
                for (int k = 0; k < osS.Length; k++)
                    if (osS[k] <= ks[ks.Count - 1])
                        Napis(b, osE[k], X(osS[k]), H - m.fs * 0.25f, m, m.tekst2, k == 0 ? Kotwica.Lewo : Kotwica.Srodek);
            }
        }

        // — Pozycja: miejsce w stawce schodkowo, 1. miejsce na górze —
        static void Pozycja(RectTransform b, float W, float H, GrafikaDane d, Motyw m)
        {
            int[] pz = d.pozycja; int n = pz.Length; if (n < 2) return;
            GrafikaWykres v = GrafikaUi.Wektor(b, 0, 0, W, H);
            // The scale reaches at least 10th place, so a ride held near the front still has a
            // readable range.
            int pMax = 10; foreach (int p in pz) pMax = Mathf.Max(pMax, p);
            float lw = m.fs * 2.4f;
            // The left strip of 2.4 font sizes holds the place labels, and samples are spread
            // evenly across the rest. For n = 11 there are 10 equal steps.
            float X(float i) => lw + (W - lw - m.fs) * i / (n - 1);
            float pt = m.fs * 1.1f;
            float osY = m.osie ? m.fs * 1.7f : 2f, dno = H - osY;
            // Place 1 maps to the top offset pt and pMax to the floor, so better places sit
            // higher.
            float Y(float p) => pt + (dno - pt) * ((p - 1f) / (pMax - 1f));
            // Without a grid colour, a faint white is used for the dashed reference lines.
            Color32 g = m.siatka ?? new Color32(255, 255, 255, 36);
            // Reference lines are drawn at 1st, 5th and the lowest place. With pMax 10, these are
            // 1, 5 and 10.
            foreach (int p in new[] { 1, 5, pMax })
                v.Przerywana(lw, W, Y(p), 1f, 3, 6, g);
            var st = new List<Vector2>();
            st.Add(new Vector2(X(0), Y(pz[0])));
            // Each change of place adds a point at the old place and then one at the new place at
            // the same x. This draws horizontal then vertical steps rather than diagonals.
            for (int i = 1; i < n; i++) { st.Add(new Vector2(X(i), Y(pz[i - 1]))); st.Add(new Vector2(X(i), Y(pz[i]))); }
            v.Linia(st, m.gr, m.linia);
            // The start marker uses the text colour and the finish marker uses the accent.
            v.Znacznik(X(0), Y(pz[0]), m.gr * 1.8f, m.tekst, m.tlo, m.gr * 0.8f);
            v.Znacznik(X(n - 1), Y(pz[n - 1]), m.gr * 1.8f, m.akcent, m.tlo, m.gr * 0.8f);
            v.Gotowe();
            foreach (int p in new[] { 1, 5, pMax })
                Napis(b, p + ".", 0f, Y(p) + m.fs * 0.35f, m, m.tekst2, Kotwica.Lewo);
            if (m.znaczniki)
            {
                Napis(b, string.Format("START {0}.", pz[0]), X(0) + m.fs * 0.3f, Y(pz[0]) + m.fs * 1.5f, m, m.tekst, Kotwica.Lewo, gruby: true, obrys: true);
                Napis(b, string.Format("META {0}.", pz[n - 1]), X(n - 1), Y(pz[n - 1]) - m.fs * 0.8f, m, m.akcent, Kotwica.Prawo, gruby: true, obrys: true);
            }
            // The sample index is used as the distance. Ticks start at 5 for n − 1 units.
            if (m.osie) OsKm(b, n - 1, k => X(k), W, H, m, zero: false);
        }

        static void Mapa(RectTransform b, float W, float H, GrafikaDane d, Motyw m)
        {
            Vector2[] xy = d.mapa; int n = xy.Length; if (n < 2) return;
            GrafikaWykres v = GrafikaUi.Wektor(b, 0, 0, W, H);
            // One uniform scale fits the mapaW × mapaH extent inside the padded box, taking the
            // tighter axis. For example, W 400, H 300, pad 20 and a 100 × 50 extent give min(3.6,
            // 5.2) = 3.6.
            float skala = Mathf.Min((W - 2 * m.pad) / Mathf.Max(0.01f, d.mapaW), (H - 2 * m.pad) / Mathf.Max(0.01f, d.mapaH));
            // The scaled route is centred. In that example x0 = (400 − 360)/2 = 20 and y0 = (300 −
            // 180)/2 = 60.
            float x0 = (W - d.mapaW * skala) / 2f, y0 = (H - d.mapaH * skala) / 2f;
            var pts = new List<Vector2>(n);
            foreach (Vector2 p in xy) pts.Add(new Vector2(x0 + p.x * skala, y0 + p.y * skala));
            // A dark underlay three line-widths thick is drawn first, so the coloured route sits
            // on a contrasting edge.
            v.Linia(pts, m.gr * 3f, m.mapaPod ?? new Color32(0, 0, 0, 140));
            // The route is split into runs of consecutive points in the same zone, and each run is
            // drawn as its own line. The next run begins where this one ended.
            for (int i = 0, j; i < n - 1; i = j)
            {
                int s = d.mapaStrefy[i];
                var ogon = new List<Vector2> { pts[i] };
                // Each run also takes the first point of the following run, so coloured segments
                // join without gaps.
                j = i + 1; for (; j < n && d.mapaStrefy[j] == s; j++) ogon.Add(pts[j]); if (j < n) ogon.Add(pts[j]);
                // A single map colour, when set, replaces the zone colours.
                v.Linia(ogon, m.gr * 1.5f, m.mapaJedna ?? Z(s));
            }
            v.Znacznik(pts[0].x, pts[0].y, m.gr * 2.2f, m.tekst, m.tlo, m.gr * 1f);
            v.Gotowe();
            if (m.znaczniki)
                Napis(b, "START", pts[0].x + m.fs * 0.8f, pts[0].y + m.fs * 0.35f, m, m.tekst, gruby: true, obrys: true);
        }

        // — Strefy: pasek udziału czasu w strefach, pod nim legenda w kolumnach
        // z czasem i procentem albo podpisy w poziomie —
        static void Strefy(RectTransform b, float W, float H, GrafikaDane d, Motyw m)
        {
            GrafikaWykres v = GrafikaUi.Wektor(b, 0, 0, W, H);
            // The bar height is barH when positive, otherwise 14% of H with a floor of 10 pixels.
            float suma = 0, wsk = m.barH > 0 ? m.barH : Mathf.Max(10f, H * 0.14f), x = 0;
            // A total of at least 1 prevents division by zero when no time was recorded.
            foreach (float s in d.strefyS) suma += s;  suma = Mathf.Max(1, suma);
            for (int z = 0; z < 6; z++)
            {
                float wd = W * d.strefyS[z] / suma;
                // Slices under 0.4 pixels are skipped, but x still advances by their width. Drawn
                // slices lose 2 pixels to leave a gap.
                if (wd > 0.4f) v.Prostokat(x, 0, Mathf.Max(wd - 2, 0.4f), wsk, Z(z));
                x += wd;
            }
            if (m.poziomo)
            {
                v.Gotowe(); x = 0;
                for (int z = 0; z < 6; z++)
                {
                    float wd = W * d.strefyS[z] / suma;
                    // In the horizontal layout, only zones with at least 8% of the time get a
                    // label, starting at their slice's left edge.
                    if (d.strefyProc[z] >= 8) Napis(b, string.Format("Z{0} · {1} %", z + 1, d.strefyProc[z]), x + 2, wsk + m.fs * 1.35f, m, m.tekst2, gruby: true);
                    x += wd;
                }
                return;
            }
            int kol = Mathf.Max(1, m.kolumny);
            // Rows are the six zones divided by columns, rounded up. With 2 columns this gives 3
            // rows.
            int wier = (6 + kol - 1) / kol;
            float wys = (H - wsk - m.fs * 0.5f) / wier;
            float szk = W / kol;
            // The zone name is added only when a column is wider than 15 font sizes.
            bool dluga = szk > m.fs * 15f;
            for (int z = 0; z < 6; z++)
            {
                // Zones fill columns top to bottom first. With 3 rows, Z5 (z = 4) lands in column
                // 1, row 1.
                int col = z / wier, row = z % wier;
                float y = wsk + m.fs * 0.5f + wys * row + wys * 0.66f, xs = col * szk;
                v.Prostokat(xs, y - m.fs * 0.72f, m.fs * 0.62f, m.fs * 0.62f, Z(z));
            }
            v.Gotowe();
            for (int z = 0; z < 6; z++)
            {
                int col = z / wier, row = z % wier;
                float y = wsk + m.fs * 0.5f + wys * row + wys * 0.66f, xs = col * szk;
                Napis(b, dluga ? string.Format("Z{0} {1}", z + 1, RideReport.ZoneName[z]) : string.Format("Z{0}", z + 1), xs + m.fs, y, m, m.tekst, Kotwica.Lewo, 0.88f, true);
                // The time and percentage are right-aligned to the column's edge, opposite the
                // zone label.
                Napis(b, string.Format("{0} · {1} %", GrafikaLiczenie.Czas(d.strefyS[z]), d.strefyProc[z]), xs + szk - m.fs * 0.7f, y, m, m.tekst2, Kotwica.Prawo, 0.88f, true);
            }
        }

        // — Tętno: histogram czasu w pasmach tętna, co drugie pasmo podpisane,
        // pierwszy podpis przy lewej krawędzi —
        static void Tetno(RectTransform b, float W, float H, GrafikaDane d, Motyw m)
        {
            // The first four bins are left out, and bin k + 4 is drawn as bar k. The largest count
            // is at least 1, so scaling never divides by zero.
            int n = d.hrHist.Length - 4; int mx = 1;
            for (int k = 4; k < d.hrHist.Length; k++) mx = Mathf.Max(mx, d.hrHist[k]);
            GrafikaWykres v = GrafikaUi.Wektor(b, 0, 0, W, H);
            float osY = m.fs * 1.7f, dno = H - osY, gora = 4f, gap = W * 0.012f;
            float bw = (W - gap * (n - 1)) / n;
            for (int k = 0; k < n; k++)
            {
                int c = d.hrHist[k + 4]; if (c <= 0) continue;
                float hh = (dno - gora) * c / mx;
                // Bars are at least 2 pixels tall. Opacity rises from 0.35 to 1 with the count
                // relative to the largest bin.
                v.Prostokat(k * (bw + gap), dno - Mathf.Max(hh, 2), bw, Mathf.Max(hh, 2), GrafikaUi.A(m.tetno, 0.35f + 0.65f * c / mx));
            }
            v.Gotowe();
            for (int k = 0; k < n; k += 2)
                Napis(b, (90 + k * 10).ToString(), k * (bw + gap) + (k > 0 ? bw * 0.5f : 0f), H - m.fs * 0.25f, m, m.tekst2, k == 0 ? Kotwica.Lewo : Kotwica.Srodek);
        }

        // — Km: prędkość na każdym kilometrze, kolor strefy mocy tego kilometra —
        static void Km(RectTransform b, float W, float H, GrafikaDane d, Motyw m)
        {
            List<GrafikaKm> ls = d.kmy; int n = ls.Count; if (n == 0) return;
            float mx = 1f; int ix = 0;
            // This finds the highest speed for scaling and the first fastest kilometre for its
            // label. The scale starts at 1 so an all-zero list still works.
            for (int k = 0; k < n; k++) { if (ls[k].v > mx) mx = ls[k].v; if (ls[k].v > ls[ix].v) ix = k; }
            mx *= 1.08f;
            GrafikaWykres v = GrafikaUi.Wektor(b, 0, 0, W, H);
            // Bars rise from 1.7 font sizes above the bottom, leaving room for the km labels. The
            // top 1.4 font sizes stay free for the peak label.
            float gora = m.fs * 1.7f, osY = m.fs * 1.4f, dno = H - gora, gap = W * 0.008f;
            float bw = (W - gap * (n - 1)) / n;
            for (int k = 0; k < n; k++)
            {
                float hh = (dno - osY) * ls[k].v / mx;
                // Each kilometre's colour comes from the zone of its power p relative to ftp.
                v.Prostokat(k * (bw + gap), dno - hh, bw, hh, GrafikaUi.A(Z(GrafikaLiczenie.Strefa(ls[k].p, d.ftp)), 0.92f));
            }
            v.Gotowe();
            Napis(b, GrafikaLiczenie.Pl(ls[ix].v, 1) + " km/h", ix * (bw + gap) + bw * 0.5f, dno - (dno - osY) * ls[ix].v / mx - m.fs * 0.4f, m, m.tekst, Kotwica.Srodek, gruby: true, obrys: true);
            for (int k = 0; k < n; k++)
                if ((k + 1) % 5 == 0 || k == 0)
                    Napis(b, ls[k].km.ToString(), k * (bw + gap) + bw * 0.5f, H - m.fs * 0.25f, m, m.tekst2, Kotwica.Srodek);
        }

        // — Najlepsze: poziome słupki najlepszej mocy 5 s / 1 / 5 / 20 min, z W/kg —
        static void Najlepsze(RectTransform b, float W, float H, GrafikaDane d, Motyw m)
        {
            var ls = new List<KeyValuePair<string, int>>();
            // Rows keep the fixed order 5 s, 1 min, 5 min, 20 min and include only durations
            // present in best.
            foreach (var q in new[] { new KeyValuePair<string, int>("5 S", 5), new KeyValuePair<string, int>("1 MIN", 60), new KeyValuePair<string, int>("5 MIN", 300), new KeyValuePair<string, int>("20 MIN", 1200) })
                if (d.best.ContainsKey(q.Value)) ls.Add(q);
            if (ls.Count == 0) return;
            float mx = 1f; foreach (var q in ls) mx = Mathf.Max(mx, d.best[q.Value]);
            GrafikaWykres v = GrafikaUi.Wektor(b, 0, 0, W, H);
            // Each row gets an equal share of H. The left strip holds the duration label and the
            // right strip holds the watts text.
            float wiersz = H / ls.Count, lewy = m.fs * 4.2f, prawy = m.fs * 7.4f;
            for (int k = 0; k < ls.Count; k++)
            {
                int p = d.best[ls[k].Value];
                // Bar length is proportional to the best shown power. The strongest bar spans the
                // full width between the two strips.
                v.Prostokat(lewy, k * wiersz + wiersz * 0.22f, (W - lewy - prawy) * p / mx, wiersz * 0.52f, Z(GrafikaLiczenie.Strefa(p, d.ftp)));
            }
            v.Gotowe();
            for (int k = 0; k < ls.Count; k++)
            {
                int p = d.best[ls[k].Value];
                Napis(b, ls[k].Key, 0f, k * wiersz + wiersz * 0.62f, m, m.tekst2, Kotwica.Lewo, gruby: true);
                // W/kg divides by a weight of at least 30 kg, so a missing weight does not divide
                // by zero. For example, 300 W at 75 kg prints 4.00.
                Napis(b, string.Format("{0} W · {1}", p, GrafikaLiczenie.Pl(p / Mathf.Max(30f, d.kg), 2)), W, k * wiersz + wiersz * 0.62f, m, m.tekst, Kotwica.Prawo, gruby: true);
            }
        }

        // — Historia: wartości z poprzednich jazd, ostatnia w kolorze akcentu,
        // wartość nad słupkiem i opis pod nim —
        static void Historia(RectTransform b, float W, float H, GrafikaDane d, Motyw m)
        {
            List<KeyValuePair<string, int>> ls = d.historia; int n = ls.Count; if (n == 0) return;
            float mx = 1f, mn = float.MaxValue;
            foreach (var s in ls) { mx = Mathf.Max(mx, s.Value); mn = Mathf.Min(mn, s.Value); }
            // Bars start from 90% of the smallest value, so differences between rides stand out.
            // For values 200 and 250, mx = 270 and mn = 180, so 200 fills 20/90 of the height.
            mx *= 1.08f; mn *= 0.9f;
            GrafikaWykres v = GrafikaUi.Wektor(b, 0, 0, W, H);
            float gora = m.fs * 1.7f, osY = m.fs * 1.5f, dno = H - gora, gap = W * 0.06f;
            float bw = (W - gap * (n - 1)) / n;
            for (int k = 0; k < n; k++)
            {
                // The range is at least 1, so equal values never divide by zero.
                float hh = (dno - osY) * (ls[k].Value - mn) / Mathf.Max(1f, mx - mn);
                // The last entry is drawn in the accent colour, and earlier entries in a faded
                // secondary tone.
                v.Prostokat(k * (bw + gap), dno - hh, bw, hh, k == n - 1 ? m.akcent : GrafikaUi.A(m.tekst2, 0.45f));
            }
            v.Gotowe();
            for (int k = 0; k < n; k++)
            {
                float hh = (dno - osY) * (ls[k].Value - mn) / Mathf.Max(1f, mx - mn);
                float x = k * (bw + gap) + bw * 0.5f;
                Napis(b, ls[k].Value.ToString(), x, dno - hh - m.fs * 0.4f, m, m.tekst, Kotwica.Srodek, gruby: true);
                Napis(b, ls[k].Key, x, H - m.fs * 0.25f, m, m.tekst2, Kotwica.Srodek);
            }
        }

        // — Strata: strata do lidera wzdłuż trasy, lider jako linia u góry,
        // największa i końcowa strata podpisane —
        static void Strata(RectTransform b, float W, float H, GrafikaDane d, Motyw m)
        {
            float[] st = d.strata; int n = st.Length; if (n < 2) return;
            float mx = 1f; int ix = 0;
            // This finds the largest gap for scaling and the first sample where it occurs. The
            // scale starts at 1.
            for (int k = 0; k < n; k++) { if (st[k] > mx) mx = st[k]; if (st[k] > st[ix]) ix = k; }
            mx *= 1.15f;
            GrafikaWykres v = GrafikaUi.Wektor(b, 0, 0, W, H);
            float gora = m.fs * 1.2f, osY = m.osie ? m.fs * 1.7f : 2f, dno = H - osY;
            float X(float k) => W * k / (n - 1);
            // The axis is inverted: zero gap sits on the leader line at gora, and larger gaps go
            // down toward the floor.
            float Y(float s) => gora + (dno - gora) * s / mx;
            var pts = new List<Vector2>();
            for (int k = 0; k < n; k++) pts.Add(new Vector2(X(k), Y(st[k])));
            // The fill runs from the gap line up to the leader line.
            v.NadLinia(pts, gora, m.fill);
            v.Linia(pts, m.gr, m.liniaDruga ?? m.linia);
            v.Prostokat(0, gora - 0.75f, W, 1.5f, m.tekst);
            v.Gotowe();
            Napis(b, "LIDER", 0, gora - m.fs * 0.35f, m, m.tekst, gruby: true);
            Napis(b, GrafikaLiczenie.Strata(st[ix]), X(ix), Y(st[ix]) + m.fs * 1.4f, m, m.tekst, Kotwica.Srodek, gruby: true, obrys: true);
            // The final gap is right-aligned at the chart's end in the accent colour.
            Napis(b, GrafikaLiczenie.Strata(st[n - 1]), W, Y(st[n - 1]) + m.fs * 1.4f, m, m.akcent, Kotwica.Prawo, gruby: true, obrys: true);
            // The sample index is used as the distance on the axis.
            if (m.osie) OsKm(b, n - 1, k => X(k), W, H, m);
        }
    }
}
