// Czyste funkcje mapy tras (bez GPU), testowalne bez interfejsu.
//
// Wszystko co dotyczy widoku — rzut współrzędnych, klasyfikacja trasy, tytuły i podpisy,
// układ etykiet, filtr po cyklu i sortowanie — żyje tutaj.

using System;
using System.Collections.Generic;

namespace GarvoRia.Core {
    public static class TrasyMapaLogika {
        /// <summary>
        /// Map size in NaMape units; OgraniczSrodek keeps the view centre within it.
        /// </summary>
        public const float W = 1010f;
        public const float H = 968f;
        private const double Skala = 160d;      // px na stopień szerokości geograficznej
        private const double Lon0 = 14d;
        private const double Lat1 = 54.95;      // górny brzeg mapy
        /// <summary>
        /// Longitude degrees are scaled by the cosine of 52° latitude, so one degree spans about
        /// 98.5 units in x against 160 in y.
        /// </summary>
        private static readonly double Kx = Math.Cos(52.0 * Math.PI / 180.0);

        // Wyspa tras fikcyjnych — nie mają współrzędnych geograficznych.
        public const double WyspaLat = 54.86;
        public const double WyspaLon = 15.0;

        public const float ZoomMin = 1f;
        public const int SortIle = 7;
        public const int SortWyboruIle = 5;

        /// <summary>
        /// Origin at longitude Lon0 and latitude Lat1, with y growing southwards. Example: lat 52,
        /// lon 20 gives x ≈ 6 × 0.6157 × 160 ≈ 591 and y = 2.95 × 160 = 472.
        /// </summary>
        public static void NaMape(double lat, double lon, out float x, out float y) {
            x = (float)((lon - Lon0) * Kx * Skala);
            y = (float)((Lat1 - lat) * Skala);
        }

        // Trasa bez współrzędnych (świat fikcyjny) ma lat = lon = 0.
        public static bool MaMiejsce(float lat, float lon) {
            return Math.Abs(lat) > 0.001f || Math.Abs(lon) > 0.001f;  // NaN → false
        }

        // Trasy bez miejsca stoją na wyspie.
        public static void Punkt(float lat, float lon, out float x, out float y) {
            if (MaMiejsce(lat, lon)) { NaMape(lat, lon, out x, out y); return; }
            // Every unplaced route projects to the same island point, at about x 98.5, y 14.4.
            NaMape(WyspaLat, WyspaLon, out x, out y);
        }

        // ----------------------------------------------------------------
        // Rodzaj trasy.
        // ----------------------------------------------------------------
        public static RodzajTrasy Rodzaj(string cykl, string nazwa, bool tylkoBieg, float lat, float lon) {
            // The first matching check wins. A run flag or the running cycle beats everything, and
            // a missing position beats the cycle, so a route in the "polska" cycle at lat = lon =
            // 0 is Wirtualna. Names are compared after Norm, which ignores case and Polish
            // diacritics.
            string c = Norm(cykl);
            if (tylkoBieg || c == "bieganie") return RodzajTrasy.Bieg;
            if (!MaMiejsce(lat, lon) || c == "swiaty ligi") return RodzajTrasy.Wirtualna;
            if (c == "polska") return RodzajTrasy.Kolarska;
            // Cycle and name are searched together as plain substrings, so "kolarsk" matches
            // "kolarska" and "kolarskie" in either of them.
            string t = c + " " + Norm(nazwa);
            foreach (string w in SlowaKolarskie) if (t.IndexOf(w, StringComparison.Ordinal) >= 0) return RodzajTrasy.Kolarska;
            return RodzajTrasy.Triathlon;
        }

        public static string NazwaFiltra(RodzajTrasy r) {
            switch (r) {
                case RodzajTrasy.Kolarska:  return "KOLARSKIE";
                case RodzajTrasy.Bieg:      return "BIEGOWE";
                case RodzajTrasy.Wirtualna: return "WIRTUALNE";
                default:                    return "TRIATHLON";
            }
        }

        public static string NazwaRodzaju(RodzajTrasy r) {
            switch (r) {
                case RodzajTrasy.Kolarska:  return "Trasa kolarska";
                case RodzajTrasy.Bieg:      return "Trasa biegowa";
                case RodzajTrasy.Wirtualna: return "Świat fikcyjny";
                default:                    return "Trasa triathlonu";
            }
        }

        static string[] Slowa(string s) => Norm(s).Split(Spacja, StringSplitOptions.RemoveEmptyEntries);

        // Nazwa niesie markę, gdy zawiera pierwsze słowo cyklu.
        public static bool NazwaMaMarke(string cykl, string nazwa) {
            // Whole normalised words are compared: cycle "Tour de Pologne" and name "Etap TOUR 2"
            // share "tour", while "Tourmalet" would not match.
            string[] koszyk = Slowa(cykl);
            if (koszyk.Length == 0) return false;
            return Array.IndexOf(Slowa(nazwa), koszyk[0]) >= 0;
        }

        // Tytuł trasy: nazwa, a gdy nie niesie marki — z marką cyklu na początku.
        public static string Tytul(string cykl, string nazwa, bool zbiorczy) {
            nazwa = (nazwa ?? "").Trim();
            if (zbiorczy || nazwa.Length == 0) return nazwa;

            string[] c = Slowa(cykl), t = Slowa(nazwa);
            // Nothing is added when either side has no words, or when the name already holds the
            // cycle's first word anywhere.
            if (c.Length == 0 || t.Length == 0 || Array.IndexOf(t, c[0]) >= 0) return nazwa;

            // Numer na starcie nazwy: marka idzie przed numer.
            string marka = cykl.Trim().ToUpperInvariant();
            // Example: cycle "Bramevel Pomorze" and name "3 etap" give "BRAMEVEL POMORZE 3 etap". This
            // runs before the first-word check because a digit can never be a cycle word.
            if (char.IsDigit(nazwa[0])) return marka + " " + nazwa;
            // Otherwise the brand is added only when the name opens with another cycle word. A
            // name opening with an unrelated word is kept as it is, and Marka then supplies the
            // brand.
            if (Array.IndexOf(c, t[0]) < 0) return nazwa;

            // Słowa cyklu na początku nazwy zastępuje marka.
            string[] s = nazwa.Split(Spacja, StringSplitOptions.RemoveEmptyEntries);
            // Example: cycle "Bramevel Pomorze", name "Pomorze Wschód": k stops at 1 and the
            // result is "BRAMEVEL POMORZE Wschód". The tail keeps its raw spelling, and tokens
            // that normalise to nothing, such as a lone dash, are skipped too. If nothing remains,
            // the brand alone is returned.
            int k = 0;
            while (k < s.Length && (Norm(s[k]).Length == 0 || Array.IndexOf(c, Norm(s[k])) >= 0)) k++;
            return k < s.Length ? marka + " " + string.Join(" ", s, k, s.Length - k) : marka;
        }

        // Marka do rysowania jako odrębny tekst, TYLKO gdy nazwa tej marki nie niesie.
        public static string Marka(string cykl, string nazwa, bool zbiorczy) {
            if (zbiorczy || string.IsNullOrWhiteSpace(cykl)) return "";
            // Tytul's upper-case brand normalises back to the cycle's first word, so the brand is
            // returned only when Tytul kept the name. Example: cycle "Bramevel Pomorze" with name
            // "Wielka pętla" gives "Bramevel Pomorze".
            return NazwaMaMarke(cykl, Tytul(cykl, nazwa, false)) ? "" : cykl.Trim();
        }

        public static string Skrot(string cykl) {
            // Takes the initials of the normalised words, so the result is lower-case: "Tour de
            // Pologne" gives "tdp". A cycle of fewer than three words gives an empty string.
            string[] s = Slowa(cykl);
            if (s.Length < 3) return "";
            var b = new System.Text.StringBuilder(s.Length);
            foreach (var w in s) b.Append(w[0]);
            return b.ToString();
        }

        // ---------------------------------------------------------------------------
        // Podpis miasta przy punkcie startu / mety.
        public static string PodpisPunktu(string tytul, string nazwa, string miasto, bool maLogo) {
            tytul = (tytul ?? "").Trim();
            nazwa = (nazwa ?? "").Trim();
            miasto = (miasto ?? "").Trim();
            // With a logo, a name starting with a digit is shown, otherwise the city. Without a
            // logo, the title up to its first " · " is shown, so "Sopot · 40 km" gives "Sopot".
            if (maLogo) return nazwa.Length > 0 && char.IsDigit(nazwa[0]) ? nazwa : miasto;
            int i = tytul.IndexOf(" · ", StringComparison.Ordinal);
            return i > 0 ? tytul.Substring(0, i) : tytul;
        }

        // ---------------------------------------------------------------------------
        // Zoom i środek widoku.
        public static float ZoomMax(float skala0, float jednNaMax = 6f) {
            // The result is never below 4, and skala0 is floored at 0.0001 to avoid division by
            // zero. Example: jednNaMax 6 with skala0 0.5 gives 12, while skala0 2 gives 3, which
            // is raised to 4.
            return Math.Max(4f, jednNaMax / Math.Max(0.0001f, skala0));
        }

        public static void OgraniczSrodek(ref float cx, ref float cy, float polSzer, float polWys, float zapas) {
            cx = OgraniczOs(cx, polSzer, W, zapas);
            cy = OgraniczOs(cy, polWys, H, zapas);
        }

        static float OgraniczOs(float c, float pol, float rozmiar, float zapas) {
            // The centre may range over [pol − zapas, rozmiar + zapas − pol]. With W 1010,
            // half-width 300 and zapas 50, that is [250, 760]. A half-width of 600 empties the
            // range, so the view is centred at 505.
            float min = pol - zapas, max = rozmiar + zapas - pol;
            if (min >= max) return rozmiar * 0.5f;
            return Math.Min(Math.Max(c, min), max);
        }

        // Punkt (ax, ay) zostaje pod kursorem przy zmianie zoomu.
        public static void SrodekPoZoomie(float cx, float cy, float zoom, float nowyZoom, float ax, float ay, out float ncx, out float ncy) {
            // The anchor's offset from the centre is scaled by old / new zoom, which keeps its
            // screen offset unchanged. Example: centre 500, anchor 600, zoom 1 to 2: the new
            // centre is 550, and offset 100 × 1 equals 50 × 2.
            float k = zoom / Math.Max(0.0001f, nowyZoom);
            ncx = ax - (ax - cx) * k;
            ncy = ay - (ay - cy) * k;
        }

        // ---------------------------------------------------------------------------
        // Etykiety punktów: w podanej kolejności, osiem stron na próbę, najpierw poprzednia.
        public static void UlozEtykiety(float[] px, float[] py, float[] w, float[] h, int[] kolejnosc, bool[] aktywne, bool[] widoczne,
                                        float r, float odst, float x0, float y0, float x1, float y1, float[] zajete,
                                        int[] strona, float[] outX, float[] outY) {
            // w, h, strona, outX and outY must each be at least n long. strona is read as each
            // label's previous side and written with the chosen side. It is set to -1 when no
            // label fits, and outX and outY then keep their old values.
            int n = Math.Min(px.Length, py.Length);
            var prostokaty = new List<float>(n * 4);
            // Reserved rectangles come in whole groups of x, y, width and height, and a partial
            // trailing group is ignored. Each placed label is appended to the list, so later
            // labels avoid earlier ones.
            if (zajete != null)
                for (int i = 0; i < zajete.Length - zajete.Length % 4; i++) prostokaty.Add(zajete[i]);
            for (int i = 0; i < n; i++)
                if (aktywne == null || i >= aktywne.Length || !aktywne[i]) strona[i] = -1;

            // Entries earlier in kolejnosc claim space first. Inactive points were already reset
            // to -1 above, so a stale side cannot survive for them.
            foreach (int i in kolejnosc) {
                if (i < 0 || i >= n || aktywne == null || !aktywne[i]) continue;
                int poprzednia = strona[i];
                strona[i] = -1;
                if (px[i] < x0 || px[i] > x1 || py[i] < y0 || py[i] > y1) continue;

                // Diagonal sides use 0.72 × odst on each axis, for example 7.2 when odst is 10.
                float ew = w[i], eh = h[i], sk = odst * 0.72f;
                // Try -1 is the previous side, tried first so labels stay put between calls. Sides
                // 0 to 7 follow, skipping the previous one.
                for (int proba = -1; proba < 8; proba++) {
                    int s = proba < 0 ? poprzednia : proba;
                    if (s < 0 || (proba >= 0 && s == poprzednia)) continue;

                    float ex, ey;
                    // With y growing downwards, the sides are right, left, above, below, then
                    // upper right, lower right, upper left and lower left. A side that would cross
                    // the view edge is dropped, not shifted.
                    switch (s) {
                        case 0:  ex = px[i] + odst;       ey = py[i] - eh / 2f;      break;
                        case 1:  ex = px[i] - odst - ew;  ey = py[i] - eh / 2f;      break;
                        case 2:  ex = px[i] - ew / 2f;    ey = py[i] - odst - eh;    break;
                        case 3:  ex = px[i] - ew / 2f;    ey = py[i] + odst;         break;
                        case 4:  ex = px[i] + sk;         ey = py[i] - sk - eh;      break;
                        case 5:  ex = px[i] + sk;         ey = py[i] + sk;           break;
                        case 6:  ex = px[i] - sk - ew;    ey = py[i] - sk - eh;      break;
                        default: ex = px[i] - sk - ew;    ey = py[i] + sk;           break;
                    }
                    if (ex < x0 || ey < y0 || ex + ew > x1 || ey + eh > y1) continue;

                    bool wolne = true;
                    // A 3-unit gap is required against every reserved rectangle.
                    for (int t = 0; t + 3 < prostokaty.Count && wolne; t += 4)
                        if (ex < prostokaty[t] + prostokaty[t + 2] + 3f && ex + ew + 3f > prostokaty[t] &&
                            ey < prostokaty[t + 1] + prostokaty[t + 3] + 3f && ey + eh + 3f > prostokaty[t + 1]) wolne = false;
                    for (int u = 0; u < n && wolne; u++) {
                        if (u == i) continue;
                        if (widoczne != null && u < widoczne.Length && !widoczne[u]) continue;
                        // Points are treated as circles of radius r and must stay at least r + 1
                        // from the label. A point counts unless widoczne marks it false.
                        if (DoProstokata(px[u], py[u], ex, ey, ew, eh) < r + 1f) wolne = false;
                    }
                    if (!wolne) continue;

                    strona[i] = s;
                    outX[i] = ex;
                    outY[i] = ey;
                    prostokaty.Add(ex);
                    prostokaty.Add(ey);
                    prostokaty.Add(ew);
                    prostokaty.Add(eh);
                    break;
                }
            }
        }

        /// <summary>
        /// Scans from the highest index down, so where labels overlap the later one is hit. Labels
        /// with side -1 are ignored, and points on an edge count as inside.
        /// </summary>
        public static int TrafionaEtykieta(float x, float y, float[] ex, float[] ey, float[] w, float[] h, int[] strona) {
            for (int i = Math.Min(ex.Length, strona.Length) - 1; i >= 0; i--)
                if (strona[i] >= 0 && x >= ex[i] && x <= ex[i] + w[i] && y >= ey[i] && y <= ey[i] + h[i]) return i;
            return -1;
        }

        public static UkladMenuTras Uklad(float szer, float wys, bool dotyk) {
            // In landscape, a height under 700 means phone whatever the width. The desktop layout
            // needs both no touch and a width of at least 1500, so 1920 × 1080 with touch gives
            // TabletPoziom.
            if (szer < wys) return szer < 760f ? UkladMenuTras.TelefonPion : UkladMenuTras.TabletPion;
            if (wys < 700f) return UkladMenuTras.TelefonPoziom;
            if (!dotyk && szer >= 1500f) return UkladMenuTras.Komputer;
            return UkladMenuTras.TabletPoziom;
        }

        // Rozsuwa punkty na co najmniej `odstep` od siebie, w granicach [lo, hi].
        public static void Rozsun(float[] x, float[] y, float odstep, float lo, float hiX, float hiY, int przebiegi = 200) {
            // Positions are clamped before the first pass and after each one, and the loop stops
            // early after a pass with no close pair. Clamping can undo a push at an edge, so
            // points there may stay closer than odstep.
            int n = Math.Min(x.Length, y.Length);
            Docisnij(x, y, n, lo, hiX, hiY);
            for (int p = 0; p < przebiegi; p++) {
                bool ruch = false;
                for (int i = 0; i < n; i++) {
                    for (int j = i + 1; j < n; j++) {
                        float dx = x[j] - x[i], dy = y[j] - y[i];
                        float d = (float)Math.Sqrt(dx * dx + dy * dy);
                        if (d >= odstep) continue;
                        // Coincident points have no direction, so a unit vector at i × 2.4 + j
                        // radians is used, with d taken as 1. The pair then separates by about
                        // odstep − 1.
                        if (d < 0.01f) {
                            dx = (float)Math.Cos(i * 2.4 + j);
                            dy = (float)Math.Sin(i * 2.4 + j);
                            d = 1f;
                        }
                        // Each point moves half the shortfall. Example: odstep 10 and d 6 along x
                        // give k ≈ 0.333, so each point moves 2 and the pair ends 10 apart, until
                        // later pairs move them again.
                        float k = (odstep - d) / 2f / d;
                        x[i] -= dx * k;
                        y[i] -= dy * k;
                        x[j] += dx * k;
                        y[j] += dy * k;
                        ruch = true;
                    }
                }
                Docisnij(x, y, n, lo, hiX, hiY);
                if (!ruch) break;
            }
        }

        static void Docisnij(float[] x, float[] y, int n, float lo, float hiX, float hiY) {
            for (int i = 0; i < n; i++) {
                x[i] = Math.Min(Math.Max(x[i], lo), hiX);
                y[i] = Math.Min(Math.Max(y[i], lo), hiY);
            }
        }

        // Najtańsze z ośmiu miejsc na podpis: kara za przesunięcie, zasłonięcie punktów i zajętych prostokątów.
        public static void MiejscePodpisu(float px, float py, float w, float h, float r, float odst, float lo, float hiX, float hiY,
                                          float[] xs, float[] ys, bool[] widoczne, int wlasny, out float x, out float y,
                                          float[] zajete = null) {
            // Candidates go right, left, the four diagonals, then above and below, an order unlike
            // the one in UlozEtykiety. Each later candidate costs 0.5 more, and only a strictly
            // lower total replaces the best so far.
            float sk = odst * 0.72f;
            float[] miejsca = {
                px + odst,      py - h / 2f,
                px - odst - w,  py - h / 2f,
                px + sk,        py - sk - h,
                px + sk,        py + sk,
                px - sk - w,    py - sk - h,
                px - sk - w,    py + sk,
                px - w / 2f,    py - odst - h,
                px - w / 2f,    py + odst
            };
            float najlepsza = float.MaxValue;
            x = px + odst;
            y = py - h / 2f;
            int n = xs != null && ys != null ? Math.Min(xs.Length, ys.Length) : 0;
            for (int k = 0; k < 8; k++) {
                float bx = miejsca[k * 2], by = miejsca[k * 2 + 1];
                // A box wider or taller than the area is pinned at lo, and each unit of clamp
                // shift costs 0.05.
                float cx = Math.Min(Math.Max(bx, lo), Math.Max(lo, hiX - w));
                float cy = Math.Min(Math.Max(by, lo), Math.Max(lo, hiY - h));
                float kara = k * 0.5f + (Math.Abs(cx - bx) + Math.Abs(cy - by)) * 0.05f;
                // A box within 1.6 × r of its own point adds 1000, each other counted point within
                // r adds 10, and each overlapped reserved rectangle adds 200, with no gap
                // required. Example: a clean candidate 2 scores 1.0 and beats candidate 0 covering
                // one point, which scores 10.
                if (DoProstokata(px, py, cx, cy, w, h) < r * 1.6f) kara += 1000f;
                for (int m = 0; m < n; m++) {
                    if (m == wlasny) continue;
                    if (widoczne != null && m < widoczne.Length && !widoczne[m]) continue;
                    if (DoProstokata(xs[m], ys[m], cx, cy, w, h) < r) kara += 10f;
                }
                if (zajete != null)
                    for (int z = 0; z + 3 < zajete.Length; z += 4)
                        if (cx < zajete[z] + zajete[z + 2] && cx + w > zajete[z] &&
                            cy < zajete[z + 1] + zajete[z + 3] && cy + h > zajete[z + 1]) kara += 200f;
                if (kara < najlepsza) {
                    najlepsza = kara;
                    x = cx;
                    y = cy;
                }
            }
        }

        /// <summary>
        /// Example: point (0, 0) and a 1 × 1 rectangle at (3, 4) give dx 3, dy 4 and distance 5. A
        /// point inside the rectangle gives 0.
        /// </summary>
        public static float DoProstokata(float qx, float qy, float x, float y, float w, float h) {
            float dx = Math.Max(Math.Max(x - qx, 0f), qx - x - w);
            float dy = Math.Max(Math.Max(y - qy, 0f), qy - y - h);
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Only points strictly closer than maxOdl count, and equal distances keep the lower index.
        /// Returns -1 when no point qualifies.
        /// </summary>
        public static int Najblizszy(float px, float py, float[] xs, float[] ys, bool[] widoczne, float maxOdl) {
            int wynik = -1;
            float min = maxOdl;
            int n = Math.Min(xs.Length, ys.Length);
            for (int i = 0; i < n; i++) {
                if (widoczne != null && i < widoczne.Length && !widoczne[i]) continue;
                float dx = xs[i] - px, dy = ys[i] - py;
                float d = (float)Math.Sqrt(dx * dx + dy * dy);
                if (d < min) {
                    min = d;
                    wynik = i;
                }
            }
            return wynik;
        }

        // ---------------------------------------------------------------------------
        // Szukajka: małe litery, bez polskich znaków, jedna spacja między słowami.
        public static string Norm(string s) {
            // Polish diacritics are folded after invariant lower-casing, so 'Ł' folds too, and
            // each run of characters that are neither letters nor digits becomes one space.
            // Example: "  Przełęcz—Salmopolska!" gives "przelecz salmopolska".
            if (string.IsNullOrEmpty(s)) return "";
            var b = new System.Text.StringBuilder(s.Length);
            bool poSpacji = true;
            foreach (char z in s.ToLowerInvariant()) {
                char ch = z;
                switch (ch) {
                    case 'ą': ch = 'a'; break;
                    case 'ć': ch = 'c'; break;
                    case 'ę': ch = 'e'; break;
                    case 'ł': ch = 'l'; break;
                    case 'ń': ch = 'n'; break;
                    case 'ó': ch = 'o'; break;
                    case 'ś': ch = 's'; break;
                    case 'ź': ch = 'z'; break;
                    case 'ż': ch = 'z'; break;
                }
                if (char.IsLetterOrDigit(ch)) {
                    b.Append(ch);
                    poSpacji = false;
                } else if (!poSpacji) {
                    b.Append(' ');
                    poSpacji = true;
                }
            }
            return b.ToString().Trim();
        }

        public static bool Pasuje(string kluczNorm, string zapytanie) {
            // kluczNorm must already be normalised, and every query word must occur in it as a
            // substring. For example, "Pol TOUR" matches "tour de pologne". An empty query matches
            // everything.
            string q = Norm(zapytanie);
            if (q.Length == 0) return true;
            foreach (string s in q.Split(' '))
                if (s.Length > 0 && (kluczNorm ?? "").IndexOf(s, StringComparison.Ordinal) < 0) return false;
            return true;
        }

        // Przewinięcie listy do najbliższego początku sekcji nad wierszem.
        public static float Przewin(float wierszY, IList<float> poczatki, float okno, float tresc) {
            // The search starts from 0 as the first candidate. Example: row 1000, window 500 and
            // target 850, with starts 0, 600, 900 and 1100, give 900, which is then clamped to [0,
            // tresc − okno].
            float cel = wierszY - okno * 0.3f;
            float najblizszy = 0f;
            if (poczatki != null)
                foreach (float p in poczatki)
                    if (p <= wierszY && Math.Abs(p - cel) < Math.Abs(najblizszy - cel)) najblizszy = p;
            return Math.Max(0f, Math.Min(najblizszy, Math.Max(0f, tresc - okno)));
        }

        // ---------------------------------------------------------------------------
        // Sortowanie listy tras.
        public static bool SortPopularnosci(SortTras s) {
            return s == SortTras.PopularnoscMalejaco || s == SortTras.PopularnoscRosnaco;
        }

        public static string NazwaSortu(SortTras s) {
            switch (s) {
                case SortTras.PrzewyzszenieMalejaco: return "Najwięcej przewyższeń";
                case SortTras.PrzewyzszenieRosnaco:  return "Najmniej przewyższeń";
                case SortTras.PopularnoscMalejaco:   return "Najpopularniejsze";
                case SortTras.PopularnoscRosnaco:    return "Najmniej popularne";
                case SortTras.DlugoscMalejaco:       return "Najdłuższe";
                case SortTras.DlugoscRosnaco:        return "Najkrótsze";
                default:                             return "Domyślnie";
            }
        }

        public static SortTras SortZLiczby(int n) {
            if (n < 0 || n >= SortIle) return SortTras.Domyslnie;
            return (SortTras)n;
        }

        // Brak popularności (ujemna) idzie na koniec.
        static int Miejsce(int popularnosc) => popularnosc >= 0 ? popularnosc : int.MaxValue;

        /// <summary>
        /// Elevation is rounded to whole units and length to 0.1, so 12.34 and 12.31 km tie. Ties
        /// and Domyslnie fall back to kolejnosc, then to the title ignoring case.
        /// PopularnoscMalejaco puts smaller values first and missing ones last.
        /// </summary>
        public static int Porownaj(SortTras s, KluczSortu a, KluczSortu b) {
            int c = 0;
            switch (s) {
                case SortTras.PrzewyzszenieMalejaco:
                    c = Math.Round((double)b.przewyzszenie).CompareTo(Math.Round((double)a.przewyzszenie));
                    break;
                case SortTras.PrzewyzszenieRosnaco:
                    c = Math.Round((double)a.przewyzszenie).CompareTo(Math.Round((double)b.przewyzszenie));
                    break;
                case SortTras.DlugoscMalejaco:
                    c = Math.Round((double)(b.km * 10f)).CompareTo(Math.Round((double)(a.km * 10f)));
                    break;
                case SortTras.DlugoscRosnaco:
                    c = Math.Round((double)(a.km * 10f)).CompareTo(Math.Round((double)(b.km * 10f)));
                    break;
                case SortTras.PopularnoscMalejaco:
                    c = Miejsce(a.popularnosc).CompareTo(Miejsce(b.popularnosc));
                    break;
                case SortTras.PopularnoscRosnaco:
                    c = Miejsce(b.popularnosc).CompareTo(Miejsce(a.popularnosc));
                    break;
            }
            if (c != 0) return c;
            if (a.kolejnosc != b.kolejnosc) return a.kolejnosc.CompareTo(b.kolejnosc);
            return string.Compare(a.tytul, b.tytul, StringComparison.CurrentCultureIgnoreCase);
        }

        // ---------------------------------------------------------------------------
        // Filtr po cyklu.
        public static List<KeyValuePair<string, int>> Cykle(IEnumerable<string> cykle) {
            // Counts non-empty names by exact spelling, then sorts them by normalised name with an
            // ordinal tie-break. So "Polska" and "polska" stay two entries, with "Polska" first.
            var licznik = new Dictionary<string, int>();
            if (cykle != null) {
                foreach (string c in cykle) {
                    if (string.IsNullOrEmpty(c)) continue;
                    int ile;
                    licznik.TryGetValue(c, out ile);
                    licznik[c] = ile + 1;
                }
            }
            var lista = new List<KeyValuePair<string, int>>(licznik);
            lista.Sort((a, b) => {
                int r = string.CompareOrdinal(Norm(a.Key), Norm(b.Key));
                return r != 0 ? r : string.CompareOrdinal(a.Key, b.Key);
            });
            return lista;
        }

        public static bool PasujeCykl(string wybrany, string cykl) {
            return string.IsNullOrEmpty(wybrany) || wybrany == cykl;
        }

        public static string NapisListy(string nazwa, int maxZnakow) {
            // The ellipsis counts toward maxZnakow, and spaces before it are trimmed: "Tour de
            // Pologne" with 9 gives "TOUR DE…". A limit of 3 or less disables shortening.
            string s = (nazwa ?? "").Trim().ToUpper(System.Globalization.CultureInfo.GetCultureInfo("pl-PL"));
            if (maxZnakow <= 3 || s.Length <= maxZnakow) return s;
            return s.Substring(0, maxZnakow - 1).TrimEnd() + "…";
        }

        // ---------------------------------------------------------------------------
        // Kolejność w wyborze trasy.
        public static int KluczKolejnosci(int pozycjaPrzypiecia, RodzajTrasy r, bool bieganie) {
            // In running mode, Bieg becomes 0, other values up to 2 rise by one and larger ones
            // stay, so runs come first within each pin. The pin dominates while the digit stays
            // below 10. Example: pin 3, value 2, running mode gives 33; unpinned entries use 500.
            int rodzaj = (int)r;
            if (bieganie) rodzaj = r == RodzajTrasy.Bieg ? 0 : rodzaj + 1 - (rodzaj > 2 ? 1 : 0);
            return (pozycjaPrzypiecia >= 0 ? pozycjaPrzypiecia : 500) * 10 + rodzaj;
        }

        public static int MiejsceWydania(string routeId, IList<string> zSerwera) {
            if (string.IsNullOrEmpty(routeId)) return -1;
            // A non-empty server list replaces Wydanie, and ids match ignoring case.
            IList<string> lista = zSerwera != null && zSerwera.Count > 0 ? zSerwera : Wydanie;
            for (int i = 0; i < lista.Count; i++)
                if (string.Equals(lista[i], routeId, StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }

        public static long KluczNowosci(int pozycjaPrzypiecia, bool nowa, int miejsceWydania, RodzajTrasy r, bool bieganie) {
            // Sorted ascending, this key orders by group (non-runs after runs in running mode),
            // then pin capped at 98 with 99 for unpinned, then new before old. Next come release
            // capped at 998 with 999 for missing, then the kind digit, each field in its own
            // decimal slot. Example: group 0, unpinned, new, release 5, digit 2 give 198 × 10000 +
            // 52 = 1980052.
            long grupa = bieganie && r != RodzajTrasy.Bieg ? 1 : 0;
            long przypiecie = pozycjaPrzypiecia >= 0 ? Math.Min(pozycjaPrzypiecia, 98) : 99;
            long wydanie = miejsceWydania >= 0 ? Math.Min(miejsceWydania, 998) : 999;
            long rodzaj = KluczKolejnosci(-1, r, bieganie) % 10;
            return ((grupa * 100L + przypiecie) * 2L + (nowa ? 0 : 1)) * 10000L + wydanie * 10L + rodzaj;
        }

        public static string NazwaSortuWyboru(SortWyboru s) {
            switch (s) {
                case SortWyboru.NajwiecejOsob:      return "NAJWIĘCEJ OSÓB";
                case SortWyboru.Najdluzsze:         return "NAJDŁUŻSZE";
                case SortWyboru.NajwiecejPodjazdow: return "NAJWIĘCEJ PODJAZDÓW";
                case SortWyboru.OdAdoZ:             return "OD A DO Z";
                default:                            return "NAJNOWSZE";
            }
        }

        public static SortWyboru SortWyboruZLiczby(int n) {
            if (n < 0 || n >= SortWyboruIle) return SortWyboru.Najnowsze;
            return (SortWyboru)n;
        }

        // Przewyższenie na kilometr, z dokładnością do 0,1.
        public static float NaKilometr(float przewyzszenie, float km) {
            // The negated test also sends NaN to 0. Example: 850 over 42 km is 20.238, which times
            // 10 rounds to 202, giving 20.2.
            if (!(km > 0.1f)) return 0f;
            return (float)Math.Round((double)(przewyzszenie / km * 10f)) / 10f;
        }

        /// <summary>
        /// Negative counts compare as 0, climbing uses NaKilometr, and A to Z ignores case and
        /// diacritics. Najnowsze sets no primary order. Ties go to nowosc ascending, then the
        /// normalised title, then pelna true first.
        /// </summary>
        public static int PorownajWybor(SortWyboru s, KluczWyboru a, KluczWyboru b) {
            int c = 0;
            switch (s) {
                case SortWyboru.NajwiecejOsob:
                    c = Math.Max(0, b.osoby).CompareTo(Math.Max(0, a.osoby));
                    break;
                case SortWyboru.Najdluzsze:
                    c = Math.Round((double)(b.km * 10f)).CompareTo(Math.Round((double)(a.km * 10f)));
                    break;
                case SortWyboru.NajwiecejPodjazdow:
                    c = NaKilometr(b.przewyzszenie, b.km).CompareTo(NaKilometr(a.przewyzszenie, a.km));
                    break;
                case SortWyboru.OdAdoZ:
                    c = string.CompareOrdinal(Norm(a.tytul), Norm(b.tytul));
                    break;
            }
            if (c != 0) return c;
            if (a.nowosc != b.nowosc) return a.nowosc.CompareTo(b.nowosc);
            int t = string.CompareOrdinal(Norm(a.tytul), Norm(b.tytul));
            if (t != 0) return t;
            return b.pelna.CompareTo(a.pelna);
        }

        // ---------------------------------------------------------------------------
        // Odmiana: 1 osoba, 2–4 osoby (bez 12–14), reszta osób.
        static bool Kilka(int n) {
            // 104 and 22 give "osoby", while 12, 112 and 25 give "osób". Negatives also give
            // "osób", because their remainders are negative.
            int j = n % 10, d = n % 100;
            return j >= 2 && j <= 4 && (d < 12 || d > 14);
        }

        public static string Osoby(int n) {
            if (n == 1) return "1 osoba";
            return n.ToString() + (Kilka(n) ? " osoby" : " osób");
        }

        /// <summary>
        /// The verb follows the same rule: "teraz jadą 3 osoby", but "teraz jedzie 5 osób".
        /// </summary>
        public static string TerazJedzie(int n) {
            if (n == 1) return "teraz jedzie 1 osoba";
            return (Kilka(n) ? "teraz jadą " : "teraz jedzie ") + Osoby(n);
        }

        /// <summary>
        /// These are matched against Norm output, so the fragments must be lower-case and without
        /// diacritics.
        /// </summary>
        static readonly string[] SlowaKolarskie = { "tour de pologne", "kolarsk", "gran fondo", "przelecz", "szosow" };
        static readonly char[] Spacja = { ' ' };

        /// <summary>
        /// Fallback release order used without a server list; an id's index here is what
        /// MiejsceWydania returns.
        /// </summary>
        public static readonly string[] Wydanie = {
            "pmsopot", "charzykowy", "kalwaria", "pszczyna", "wulkan", "kaluszyn", "kalisz", "popielow", "znin", "zyrardow",
            "kornik", "bukowina", "miedzychod", "plock", "lukow", "puck", "sierakow", "malbork", "warszawa", "bydgoszcz"
        };

        public struct KluczSortu {
            public int kolejnosc;
            public string tytul;
            public float km;
            public float przewyzszenie;
            public int popularnosc;
        }

        public struct KluczWyboru {
            public long nowosc;
            public string tytul;
            public float km;
            public float przewyzszenie;
            public int osoby;
            public bool pelna;
        }
    }
}
