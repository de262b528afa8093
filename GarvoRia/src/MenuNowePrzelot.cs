/*
 * Draws a moving "flight" over a route map, with an elevation profile and labels beneath it. Zaloz
 * adds the component, and Buduj lays out three full-size layer graphics (each handed a reference
 * to this component) plus the text labels. Ustaw(RouteEntry) loads the map sprite, resamples the
 * route into pts with cumulative lengths and a bounding box, and thins the elevation data. Each
 * Update picks a time according to Tryb, and Licz derives the camera zoom e, the route progress u,
 * the heading, the scale S, the centre c and the anchor a. Update then marks the layers dirty so
 * they rebuild through Plotno, Ekran and Siatka, and refreshes the km/grade label. The static
 * speed table tab must exist before Postep runs, which is why Buduj calls Tab.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace GarvoRia
{
    /// <summary>
    /// Ustawiona trasa na ekranie Jazdy – „przelot": wirtualna kamera płynie nad mapą trasy,
    /// a pod nią rysowany jest profil wysokości. Każda warstwa (mapa, linie, profil) rysowana
    /// jest proceduralnie w swoim Graphic; wszystko pochylone perspektywą i obracane ruchem kamery.
    /// </summary>
    public class MenuNowePrzelot : MonoBehaviour
    {
        // ------------- konfiguracja -------------

        /// <summary>Długość cyklu przybliżenia kamery (s) i czas przejazdu całej trasy
        /// (s, liczony bez zwolnień przy przybliżeniu).</summary>
        private const float Cykl = 18f;
        /// <summary>
        /// Time to traverse the whole route at unit speed. Because the camera slows while zoomed, a
        /// real pass takes longer.
        /// </summary>
        private const float Przejazd = 22f;

        /// <summary>Krok czasu tablicy scałkowanej prędkości przejazdu (s).</summary>
        private const float Krok = 0.05f;
        /// <summary>
        /// tab holds integrated speed sampled every Krok across one Cykl. It is shared by all
        /// instances and built once.
        /// </summary>
        private static float[] tab;

        /// <summary>
        /// At full zoom the map scale is multiplied by 2.5 (S uses Przybliz^e).
        /// </summary>
        private const float Przybliz = 2.5f;
        /// <summary>
        /// Screen tilt reached at full zoom (e = 1).
        /// </summary>
        private const float Pochyl = 52f;   // stopni

        /// <summary>-1 = jeszcze nie odczytany, 0 = przelot, 1 = bez ruchu, 2 = stała klatka.</summary>
        private static int tryb = -1;
        /// <summary>
        /// The time in seconds at which a fixed frame (mode 2) is drawn.
        /// </summary>
        private static float klatka = 1f;

        // ------------- bieżące dane -------------
        private RouteEntry wpis;
        internal Texture tex;          // mapa z minimapy albo z mapy trasy
        private Sprite spriteMapy;
        internal Vector2[] pts;      // punkty trasy w jednostkach mapy (x przeskalowane proporcjami)
        private float[] dl;          // skumulowany dystans wzdłuż trasy (w jednostkach mapy)
        /// <summary>
        /// cal is the route's total length; bx0..by1 form the bounding box of pts.
        /// </summary>
        private float cal, bx0, by0, bx1, by1;
        /// <summary>
        /// This is the map sprite's width/height ratio. Route x values are multiplied by it so that
        /// distances are equal on both axes.
        /// </summary>
        internal float ax = 1f;
        /// <summary>
        /// The sprite's rectangle inside its texture, in UV units.
        /// </summary>
        internal Rect uvMapy = new Rect(0, 0, 1, 1);
        internal float[] prof;       // profil przerzedzony do najwyżej 200 punktów (do rysowania)
        private float[] profPelny;   // całe elevation (do nachylenia w miejscu)
        internal float pmin, pmax;
        private float km;

        // ------------- stan klatki -------------
        internal float W, MH, PH, SW, CH, xo, persp, poY, k = 1f;
        private bool waski;
        /// <summary>
        /// e is the zoom amount (0..1), S scales map units to canvas units, cs and sn hold the
        /// current rotation, and gr2 = 1 + 0.45e.
        /// </summary>
        internal float e, S, cs = 1f, sn, gr2 = 1f;
        internal Vector2 c, a;       // środek kamery na mapie i jego miejsce na płótnie
        internal float u;
        /// <summary>
        /// hd is the smoothed route heading, and phi is the camera rotation it produces.
        /// </summary>
        private float hd, phi;
        private bool hdJest;
        /// <summary>
        /// t0 is when the current route started. tp is the time of the previous Licz; -1 means
        /// none.
        /// </summary>
        private float t0, tp = -1f;
        private bool narysowane;
        private float nastepnaProba;     // chwila kolejnej próby wczytania tekstury mapy

        private PrzelotMapa mapa;
        private PrzelotLinie linie;
        private PrzelotProfil profil;
        private TMP_Text ut, nz, lz1, lz2, kmT;
        private UiZnak lzZnak;
        private Image kmTlo;
        private string ostKm = "";
        private bool ostEn;
        /// <summary>
        /// Formats a km value with a dot as the decimal separator when English is active.
        /// </summary>
        private static string L1(float v) { string s = RouteEntry.Km(v); return Jezyk.En ? s.Replace(',', '.') : s; }

        internal bool MaMape { get { return tex != null && pts != null; } }
        internal bool MaPrzebieg { get { return pts != null && pts.Length > 1; } }

        /// <summary>Tryb przelotu z parametru „-garvoria-przelot" (off/0 albo czas stałej klatki w s).
        /// Bez niego „-garvoria-shotui" daje stałą klatkę 1 s, a plik przelot.txt z „0" wyłącza ruch.</summary>
        private static int Tryb
        {
            get
            {
                // The mode is read once and cached. Any exception is only logged, and whatever was
                // already set stays.
                if (tryb >= 0) return tryb;
                tryb = 0;
                try
                {
                    string[] argumenty = System.Environment.GetCommandLineArgs();
                    bool jest = false;
                    for (int i = 0; i < argumenty.Length - 1; i++)
                    {
                        if (argumenty[i] != "-garvoria-przelot") continue;
                        jest = true;
                        string v = argumenty[i + 1];
                        // "off" or "0" stop the motion. Any other number gives a fixed frame at
                        // that many seconds, with negatives clamped to 0. An unparsable value
                        // leaves the flight on, and the last flag wins.
                        if (v == "off" || v == "0") tryb = 1;
                        else
                        {
                            float d;
                            if (float.TryParse(v.Replace(',', '.'), System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out d))
                            { tryb = 2; klatka = Mathf.Max(0f, d); }
                        }
                    }
                    // This applies only without the flag. -garvoria-shotui gives a fixed 1 s
                    // frame, but a przelot.txt containing "0" is checked afterwards and overrides
                    // it with the static mode.
                    if (!jest)
                    {
                        if (System.Array.IndexOf(argumenty, "-garvoria-shotui") >= 0) { tryb = 2; klatka = 1f; }
                        string plik = Path.Combine(BramevelPlatforma.Dane, "przelot.txt");
                        if (File.Exists(plik) && File.ReadAllText(plik).Trim() == "0") tryb = 1;
                    }
                }
                catch (System.Exception e) { Debug.LogWarning("[menu2] przelot: " + e.Message); }
                if (tryb != 0)
                    Debug.Log("[menu2] przelot nad trasą: " + (tryb == 1 ? "bez ruchu" : "stała klatka " + klatka.ToString("0.0", CultureInfo.InvariantCulture) + " s"));
                return tryb;
            }
        }

        public static MenuNowePrzelot Zaloz(RectTransform pole, float w, float h, float skala)
        {
            var p = pole.gameObject.AddComponent<MenuNowePrzelot>();
            p.Buduj(pole, w, h, skala);
            return p;
        }

        private void Buduj(RectTransform pole, float w, float h, float skala)
        {
            k = skala;
            W = w;
            // Example: h = 300 and k = 1 give PH = 42 and MH = 258. With W = 600 that makes SW =
            // 804, CH = 464 and xo = 102.
            PH = Mathf.Round(42f * k);
            MH = Mathf.Max(40f, h - PH);
            SW = Mathf.Round(W * 1.34f);
            CH = Mathf.Round(MH * 1.8f);
            xo = (SW - W) * 0.5f;
            persp = 600f * k;
            poY = MH * 0.48f;
            // For example, 600/258 ≈ 2.33, which is not narrow. A narrow layout gives the name a
            // smaller font and box and shifts the camera anchors.
            waski = W / MH < 2.2f;

            // The three layers cover the same area and are created in the order map, lines,
            // profile. Raycasting is off so they do not catch input.
            mapa = MenuNowe.Pusty(pole, "Mapa", 0, 0, W, MH + PH).gameObject.AddComponent<PrzelotMapa>();
            mapa.p = this; mapa.raycastTarget = false;
            linie = MenuNowe.Pusty(pole, "Linie", 0, 0, W, MH + PH).gameObject.AddComponent<PrzelotLinie>();
            linie.p = this; linie.raycastTarget = false;
            profil = MenuNowe.Pusty(pole, "Profil", 0, 0, W, MH + PH).gameObject.AddComponent<PrzelotProfil>();
            profil.p = this; profil.raycastTarget = false;

            float et = 11.5f * k;
            // The value of Cykl (18) is also used here as the scaled left text margin.
            ut = MenuNowe.Napis(pole, "Ustawiona", "USTAWIONA TRASA", Cykl * k, 14f * k + et * 0.5f - 9f * k, W * 0.6f,
                Cykl * k, et, MenuNowe.Podpis, MenuNowe.Tytul, TextAlignmentOptions.MidlineLeft, false);
            ut.characterSpacing = 10f;

            float krojNazwy = (waski ? 15f : 17f) * k;
            // The name box is tall enough for three lines.
            nz = MenuNowe.Napis(pole, "Nazwa", "", Cykl * k, 34f * k, W * (waski ? 0.44f : 0.58f), 3f * krojNazwy * 1.2f, krojNazwy,
                MenuNowe.Tekst, MenuNowe.Tytul, TextAlignmentOptions.TopLeft, true);
            nz.enableAutoSizing = false; nz.fontSize = krojNazwy; nz.lineSpacing = -10f;
            nz.overflowMode = TextOverflowModes.Overflow;
            nz.gameObject.AddComponent<JezykBez>();

            float ell = 15f * k;
            // lz1 and lz2 are placed later by Napisy, once the name height is known.
            lz1 = MenuNowe.Napis(pole, "Dlugosc", "", Cykl * k, 0f, W * 0.5f, 20f * k, ell, MenuNowe.Lim,
                MenuNowe.Gruby, TextAlignmentOptions.MidlineLeft, false);
            lz1.enableAutoSizing = false; lz1.fontSize = ell;
            lz1.gameObject.AddComponent<JezykBez>();
            lzZnak = MenuNowe.Znak(pole, "wgore", 0, 0, 13f * k, MenuNowe.Lim, 2.6f);
            lz2 = MenuNowe.Napis(pole, "Wgore", "", 0, 0, 120f * k, 20f * k, ell, MenuNowe.Lim,
                MenuNowe.Gruby, TextAlignmentOptions.MidlineLeft, false);
            lz2.enableAutoSizing = false; lz2.fontSize = ell;
            lz2.gameObject.AddComponent<JezykBez>();

            // Kilometr i nachylenie w bieżącym miejscu trasy, na własnym ciemnym podłożu.
            kmTlo = MenuNowe.Prost(pole, "KmTlo", 0, MH + 8f * k, 120f * k, 26f * k,
                new Color(0.020f, 0.043f, 0.118f, 0.72f), false);
            kmT = MenuNowe.Napis(kmTlo.transform, "T", "", 9f * k, 0, 200f * k, 26f * k, 14f * k,
                MenuNowe.Tekst, MenuNowe.Gruby, TextAlignmentOptions.MidlineLeft, false);
            kmT.enableAutoSizing = false; kmT.fontSize = 14f * k; kmT.richText = true;
            kmT.gameObject.AddComponent<JezykBez>();

            // The speed table must exist before the first Update. Ustaw(null) shows the empty
            // state.
            Tab();
            Ustaw(null);
        }

        /// <summary>Trasa do prób: „-garvoria-przelottrasa ID" podmienia wyświetlaną trasę na tę o danym ID z katalogu.</summary>
        private static string idProby;
        private static RouteEntry TrasaProby(RouteEntry e)
        {
            if (idProby == null)
            {
                idProby = "";
                string[] arg = System.Environment.GetCommandLineArgs();
                // The ID is read once and lowercased. Without a match or a catalog (inactive ones
                // included), the given route is kept.
                int i = System.Array.IndexOf(arg, "-garvoria-przelottrasa");
                if (i >= 0 && i + 1 < arg.Length) idProby = arg[i + 1].ToLowerInvariant();
            }
            if (idProby.Length == 0) return e;
            var katalog = UnityEngine.Object.FindFirstObjectByType<RouteCatalog>(FindObjectsInactive.Include);
            if (katalog != null && katalog.entries != null)
                foreach (var x in katalog.entries)
                    if (x != null && x.routeId == idProby) return x;
            return e;
        }

        public void Ustaw(RouteEntry e)
        {
            e = TrasaProby(e);
            // Clearing hdJest and tp makes the next Licz snap to the new route's heading instead
            // of smoothing from the old one.
            wpis = e; t0 = Time.unscaledTime; hdJest = false; tp = -1f; narysowane = false;
            pts = null; tex = null; spriteMapy = null; prof = null; profPelny = null; ax = 1f; km = 0f;
            if (e != null)
            {
                // The minimap is preferred, then the route map. A bare shape gives route points
                // but no texture.
                Sprite s = e.HasMinimap ? e.minimapImage : (e.HasMap ? e.mapImage : null);
                Vector2[] tr = e.HasMinimap ? e.minimapShape : (e.HasMap ? e.shapeOnMap : (e.HasPreview ? e.shape : null));
                if (s != null && s.texture != null)
                {
                    spriteMapy = s;
                    tex = s.texture;
                    Rect r = s.textureRect;
                    // The UV comes from textureRect, so sprites packed into an atlas map onto the
                    // right region.
                    uvMapy = new Rect(r.x / tex.width, r.y / tex.height, r.width / tex.width, r.height / tex.height);
                    ax = r.height > 0.5f ? r.width / r.height : 1f;
                }
                if (tr != null && tr.Length > 1)
                {
                    // The route is thinned to about 600 points. Example: 1500 points give krok =
                    // 3, so indices 0, 3, …, 1497 are taken, and 1499 is appended because 1499 % 3
                    // ≠ 0.
                    int krok = Mathf.Max(1, Mathf.CeilToInt(tr.Length / 600f));
                    var lst = new List<Vector2>(tr.Length / krok + 2);
                    for (int i = 0; i < tr.Length; i += krok)
                        lst.Add(new Vector2(tr[i].x * ax, 1f - tr[i].y));
                    if ((tr.Length - 1) % krok != 0)
                    {
                        Vector2 l = tr[tr.Length - 1];
                        lst.Add(new Vector2(l.x * ax, 1f - l.y));
                    }
                    pts = lst.ToArray();
                    dl = new float[pts.Length];
                    bx0 = by0 = float.MaxValue; bx1 = by1 = float.MinValue;
                    for (int i = 0; i < pts.Length; i++)
                    {
                        if (i > 0) dl[i] = dl[i - 1] + Vector2.Distance(pts[i], pts[i - 1]);
                        bx0 = Mathf.Min(bx0, pts[i].x); bx1 = Mathf.Max(bx1, pts[i].x);
                        by0 = Mathf.Min(by0, pts[i].y); by1 = Mathf.Max(by1, pts[i].y);
                    }
                    cal = dl[dl.Length - 1];
                    // A route whose points all coincide is treated as having no route, and the
                    // texture is then dropped as well.
                    if (cal < 1e-6f) pts = null;
                }
                if (pts == null) tex = null;   // bez nitki sama mapa to tylko kolorowy kwadrat
                km = e.km;
                if (e.elevation != null && e.elevation.Length > 1)
                {
                    profPelny = e.elevation;
                    int n = Mathf.Min(200, e.elevation.Length);
                    prof = new float[n];
                    for (int i = 0; i < n; i++)
                        prof[i] = e.elevation[Mathf.RoundToInt((float)i * (e.elevation.Length - 1) / (n - 1))];
                    pmin = float.MaxValue; float pm = float.MinValue;
                    foreach (float v in prof) { pmin = Mathf.Min(pmin, v); pm = Mathf.Max(pm, v); }
                    // The range is at least 20 m, so a flat route is not stretched to fill the
                    // height.
                    pmax = Mathf.Max(pm, pmin + 20f);
                }
            }
            Napisy();
            mapa.SetVerticesDirty(); linie.SetVerticesDirty(); profil.SetVerticesDirty();
        }

        private void Napisy()
        {
            nz.text = wpis != null ? MenuJazdy.TytulTrasy(wpis) : "–";
            float nszer = W * (waski ? 0.44f : 0.58f);
            float rek = nszer;
            // wb is the name's height at the nominal width. jedna is its width on a single line.
            float wb = nz.GetPreferredValues(nz.text, nszer, 1000f).y;
            float jedna = nz.GetPreferredValues(nz.text, 100000f, 1000f).x;
            if (jedna > nszer)
            {
                // This balances line breaks. It starts from the width that splits the text evenly
                // (at least half the box) and widens by 6k until the height does not exceed wb.
                // Example: jedna = 500 and nszer = 300 give a first try of 250.
                float kand = Mathf.Max(nszer * 0.5f, jedna / Mathf.Ceil(jedna / nszer));
                while (kand < nszer)
                {
                    if (nz.GetPreferredValues(nz.text, kand, 1000f).y <= wb + 0.5f) { rek = kand; break; }
                    kand += 6f * k;
                }
            }
            nz.rectTransform.sizeDelta = new Vector2(rek + 2f, nz.rectTransform.sizeDelta.y);
            // Wiersz z długością i przewyższeniem stoi tuż pod faktyczną wysokością nazwy.
            float nyT = 34f * k + wb + 9f * k;
            float epo = 15f * k;
            float lyG = nyT + epo * 0.5f - 10f * k;
            bool sa = wpis != null;
            lz1.gameObject.SetActive(sa); lz2.gameObject.SetActive(sa);
            lzZnak.gameObject.SetActive(sa); kmTlo.gameObject.SetActive(sa);
            // Emptying ostKm forces Update to rebuild the km label.
            ostKm = "";
            if (!sa) return;
            ostEn = Jezyk.En;
            lz1.text = L1(km) + " km ·";
            float wzn = lz1.GetPreferredValues(lz1.text, 1000f, 100f).x;
            lz1.rectTransform.anchoredPosition = new Vector2(Cykl * k, -lyG);
            lz1.rectTransform.sizeDelta = new Vector2(wzn + 4f, 20f * k);
            // The climb icon sits 5k right of lz1's measured width, and lz2 follows 13k (the icon
            // size) plus 1k later.
            float zx = Cykl * k + wzn + 5f * k;
            float zr = 13f * k;
            lzZnak.rectTransform.anchoredPosition = new Vector2(zx, -(lyG + (20f * k - zr) * 0.5f));
            lz2.text = Mathf.RoundToInt(MenuJazdy.Przewyzszenie(wpis)).ToString() + " m";
            lz2.rectTransform.anchoredPosition = new Vector2(zx + zr + 1f * k, -lyG);
        }

        /// <summary>Całka prędkości przejazdu po czasie cyklu; przy przybliżeniu kamera zwalnia.</summary>
        private static void Tab()
        {
            if (tab != null) return;
            var l = new List<float>();
            l.Add(0f);
            float s = 0f;
            // There are 360 steps, so tab has 361 entries. Speed is 1 − 0.62·zoom, sampled at each
            // step's midpoint. Over one cycle zoom integrates to about 9.5, so tab ends near 18 −
            // 5.9 ≈ 12.1, which is about 55% of the route per cycle.
            for (int i = 1; i * Krok <= Cykl + 0.00001f; i++)
            {
                s += (1f - 0.62f * Przyblizenie(((float)i - 0.5f) * Krok)) * Krok;
                l.Add(s);
            }
            tab = l.ToArray();
        }

        private static float Gladko(float x)
        {
            x = Mathf.Clamp01(x);
            return x * x * (3f - 2f * x);
        }

        /// <summary>
        /// Wraps an angle into (−π, π].
        /// </summary>
        private static float Zawin(float x)
        {
            while (x > Mathf.PI) x -= 2f * Mathf.PI;
            while (x <= -Mathf.PI) x += 2f * Mathf.PI;
            return x;
        }

        /// <summary>Przybliżenie w cyklu: narasta od 3,5 s do 5,5 s, trzyma do 13 s i opada do 15 s.</summary>
        private static float Przyblizenie(float c)
        {
            return c < 3.5f ? 0f : c < 5.5f ? Gladko((c - 3.5f) / 2f) : c < 13f ? 1f : c < 15f ? 1f - Gladko((c - 13f) / 2f) : 0f;
        }
        private static float Postep(float t)
        {
            // Each full cycle adds tab's last value. The remainder is interpolated linearly within
            // tab, and the result is divided by Przejazd and wrapped to 0..1. Example: t = 20 s
            // gives (12.1 + 2.0)/22 ≈ 0.64. Capping a keeps a + 1 within the array.
            int s = Mathf.FloorToInt(t / Cykl);
            float c = t - s * Cykl;
            int a = Mathf.Min(tab.Length - 2, Mathf.FloorToInt(c / Krok));
            float f = c / Krok - a;
            return Mathf.Repeat((s * tab[tab.Length - 1] + tab[a] + (tab[a + 1] - tab[a]) * f) / Przejazd, 1f);
        }

        /// <summary>Punkt trasy przy danym ułamku jej długości.</summary>
        internal Vector2 Punkt(float uu)
        {
            uu = Mathf.Clamp01(uu);
            float cel = uu * cal;
            // A binary search finds lo and hi with dl[lo] ≤ cel < dl[hi]. The Max guards segments
            // of zero length.
            int lo = 0, hi = dl.Length - 1;
            while (hi - lo > 1)
            {
                int cur = (lo + hi) >> 1;
                if (dl[cur] <= cel) lo = cur; else hi = cur;
            }
            float f = (cel - dl[lo]) / Mathf.Max(1e-9f, dl[hi] - dl[lo]);
            return Vector2.LerpUnclamped(pts[lo], pts[hi], f);
        }

        private void Licz(float t, bool staly)
        {
            bool przelot = Tryb != 1;
            e = przelot ? Przyblizenie(Mathf.Repeat(t, Cykl)) : 0f;
            // With motion off, the camera stays unzoomed at 22% of the route.
            u = przelot ? Postep(t) : 0.22f;
            gr2 = 1f + 0.45f * e;

            if (!MaPrzebieg) return;

            // The heading is taken from points 3% of the length ahead and behind, clamped at the
            // ends.
            Vector2 q = Punkt(Mathf.Min(1f, u + 0.03f)), o = Punkt(Mathf.Max(0f, u - 0.03f));
            float kat = Mathf.Atan2(q.y - o.y, q.x - o.x);
            // dt = 99 forces the heading to snap on the first frame, on fixed frames and after
            // gaps over 1 s.
            float dt = tp < 0f || staly ? 99f : Mathf.Max(0f, t - tp);
            tp = t;
            // Kierunek trasy wygładzany wykładniczo (stała ~0,8 s), żeby kamera nie szarpała na zakrętach.
            hd = !hdJest || dt > 1f ? kat : hd + Zawin(kat - hd) * (1f - Mathf.Exp(-dt / 0.8f));
            hdJest = true;
            float docel = -Mathf.PI * 0.5f - hd;
            // docel rotates the heading to point up. While zoomed, phi moves by the wrapped
            // difference, so it stays continuous instead of jumping between +π and −π.
            if (e <= 0f) phi = Zawin(docel); else phi += Zawin(docel - phi);

            Vector2 poz = Punkt(u);

            float dx = bx1 - bx0, dy = by1 - by0;
            // A margin of 17% of the larger extent is added on every side, then the box is widened
            // to the aspect ar·W/MH. Example: dx = 1 and dy = 0.5 give wk = 1.34 and wkK = 0.84.
            // Since 1.6 ≥ arK ≈ 1.30, wkK becomes ≈ 1.03.
            float rm = Mathf.Max(dx, dy) * 0.17f;
            float perk = W / MH;
            float ar = waski ? 0.5f : 0.56f;
            float arC = waski ? 0.74f : 0.7f;
            float wk = dx + 2f * rm, wkK = dy + 2f * rm;
            float arK = ar * perk;
            if (wk / Mathf.Max(1e-6f, wkK) < arK) wk = wkK * arK; else wkK = wk / arK;
            S = MH / Mathf.Max(1e-6f, wkK) * Mathf.Pow(Przybliz, e);
            Vector2 s = new Vector2((bx0 + bx1) * 0.5f, (by0 + by1) * 0.5f);
            // As e grows, the centre moves from the box centre to the current route point, and the
            // anchor moves from ac to ag.
            c = s + (poz - s) * e;
            Vector2 ac = new Vector2(xo + arC * W, CH - MH * 0.5f);
            Vector2 ag = new Vector2(xo + (waski ? 0.68f : 0.64f) * W, CH - MH * 0.3f);
            a = ac + (ag - ac) * e;
            // The rotation is scaled by e, so the zoomed-out map never turns.
            float f = phi * e; cs = Mathf.Cos(f); sn = Mathf.Sin(f);
        }

        /// <summary>Z mapy na płótno: skala i obrót kamery wokół jej środka.</summary>
        internal Vector2 Plotno(Vector2 m)
        {
            float x = (m.x - c.x) * S, y = (m.y - c.y) * S;
            return new Vector2(a.x + x * cs - y * sn, a.y + x * sn + y * cs);
        }
        /// <summary>Z płótna na ekran: przy przybliżeniu powiększenie i pochylenie w perspektywie.</summary>
        internal Vector2 Ekran(Vector2 q)
        {
            // Coordinates are taken relative to the canvas centre and bottom. With e near 0 the
            // canvas bottom maps straight to MH. Otherwise the point is enlarged up to 1.3, tilted
            // up to 52° and divided for perspective. The divisor is floored at persp/4, which
            // limits magnification to 4×.
            float sxK = q.x - xo - W * 0.5f, syK = q.y - CH;
            if (e <= 0.0001f) return new Vector2(W * 0.5f + sxK, MH + syK);
            float gr = 1f + 0.3f * e;
            float fi = Pochyl * e * Mathf.Deg2Rad;
            float ux = gr * sxK, uy = gr * syK;
            float wz = uy * Mathf.Cos(fi), gl = uy * Mathf.Sin(fi);
            float sk = persp / Mathf.Max(persp - gl, persp * 0.25f);
            return new Vector2(W * 0.5f + ux * sk, poY + (MH + wz - poY) * sk);
        }

        /// <summary>Siatka 24×24 na obszarze mapy, z krawędziami zanikającymi w przezroczystość.</summary>
        internal void Siatka(VertexHelper vh, Vector2 o, Color32 kol, float alfa, bool zUv)
        {
            // This gives 25×25 vertices and 24² quads, each split into two triangles.
            const int podz = 24;
            int b = vh.currentVertCount;
            for (int y = 0; y <= podz; y++)
            {
                float fy = (float)y / podz;
                for (int x = 0; x <= podz; x++)
                {
                    float fx = (float)x / podz;
                    float mx = ax * fx;
                    Vector2 p = Ekran(Plotno(new Vector2(mx, fy)));
                    // boczny is the distance to the nearest map edge. Alpha ramps linearly over
                    // 0.14 units, so 0.07 gives half alpha.
                    float boczny = Mathf.Min(Mathf.Min(mx, ax - mx), Mathf.Min(fy, 1f - fy));
                    Color32 k = kol; k.a = (byte)Mathf.RoundToInt(kol.a * alfa * Mathf.Clamp01(boczny / 0.14f));
                    // 1 − fy undoes the y flip applied to the route points.
                    Vector2 uv = zUv ? new Vector2(uvMapy.x + uvMapy.width * fx, uvMapy.y + uvMapy.height * (1f - fy)) : Vector2.zero;
                    // y is negated because screen y grows downward while UI vertex y grows upward.
                    vh.AddVert(new Vector3(o.x + p.x, o.y - p.y, 0), k, uv);
                }
            }
            for (int y = 0; y < podz; y++)
                for (int x = 0; x < podz; x++)
                {
                    int ii = b + y * (podz + 1) + x;
                    vh.AddTriangle(ii, ii + 1, ii + podz + 2);
                    vh.AddTriangle(ii, ii + podz + 2, ii + podz + 1);
                }
        }

        private void Update()
        {
            // If the texture reference compares equal to null while the sprite and route remain,
            // the route is reloaded at most once a second, and only once the sprite has a texture
            // again.
            if (wpis != null && spriteMapy != null && tex == null && pts != null
                && Time.unscaledTime >= nastepnaProba)
            {
                nastepnaProba = Time.unscaledTime + 1f;
                if (spriteMapy.texture != null) Ustaw(wpis);
            }
            int tr = Tryb;
            // Modes 1 and 2 draw once and then stop until Ustaw clears narysowane.
            if (narysowane && tr != 0) return;
            float t = tr == 2 ? klatka : Time.unscaledTime - t0;
            Licz(t, tr == 2);
            narysowane = true;
            mapa.SetVerticesDirty(); linie.SetVerticesDirty();
            profil.Postep(u);
            if (wpis == null) return;
            float p = 0f;
            if (profPelny != null && profPelny.Length > 1)
            {
                int n = profPelny.Length;
                int i = Mathf.RoundToInt(u * (n - 1));
                int a = Mathf.Max(0, i - 2), b = Mathf.Min(n - 1, i + 2);
                // The grade is the elevation change over ±2 samples divided by the horizontal
                // metres, with a 1 m floor. Example: km = 50 and n = 1001 make each sample 50 m; a
                // 6 m rise over 200 m gives 3%.
                p = (profPelny[b] - profPelny[a]) / Mathf.Max(1f, km * 1000f * (b - a) / (n - 1)) * 100f;
            }
            if (Jezyk.En != ostEn) Napisy();
            // The minus sign appears only below −0.05, so a value that rounds to zero never shows
            // as "-0".
            string s = "km <color=#CAF603>" + L1(u * km) + "</color>" + " · " + (p < -0.05f ? "-" : "") + L1(Mathf.Abs(p)) + " %";
            // The label and its box are laid out again only when the text changes.
            if (s == ostKm) return;
            ostKm = s;
            kmT.text = s;
            float sz = kmT.GetPreferredValues(s, 1000f, 100f).x;
            float tw = sz + Cykl * k;
            // The box is right-aligned 14k from the right edge, and its width is the text width
            // plus 18k.
            kmTlo.rectTransform.anchoredPosition = new Vector2(W - 14f * k - tw, -(MH + 8f * k));
            kmTlo.rectTransform.sizeDelta = new Vector2(tw, 26f * k);
            kmT.rectTransform.sizeDelta = new Vector2(sz + 4f, 26f * k);
        }
    }
}
