/*
 * Turns ride data into numbers for a graphic: power zones against FTP, normalized power, best
 * windowed averages, time per zone, a heart-rate histogram, per-kilometre splits and downsampled
 * chart series. It also formats those values as Polish-style text. Raw float arrays or lists of
 * GrafikaProbka come in, and arrays, dictionaries or filled GrafikaDane fields go out. Only static
 * read-only tables are shared, so the methods can be called in any order. Motyw holds a theme's
 * colours and layout flags, and Kopia derives variants from it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace GarvoRia.Grafika
{
    /// <summary>Obliczenia serii: strefy mocy, histogramy, najlepsze średnie, splity.</summary>
    public static class GrafikaLiczenie
    {
        /// <summary>
        /// Zone i starts at ProgiStref[i] times FTP; for example, 180 W with FTP 200 gives 0.9,
        /// which is zone 3.
        /// </summary>
        static readonly float[] ProgiStref = { 0f, 0.55f, 0.75f, 0.9f, 1.05f, 1.2f };
        public static readonly int[] OknaNajlepszych = { 5, 10, 30, 60, 120, 300, 600, 1200, 2400, 3600 };
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        static readonly string[] Miesiace =
        {
            "STYCZNIA", "LUTEGO", "MARCA", "KWIETNIA", "MAJA", "CZERWCA",
            "LIPCA", "SIERPNIA", "WRZEŚNIA", "PAŹDZIERNIKA", "LISTOPADA", "GRUDNIA",
        };

        /// <summary>Strefa mocy 0–5 względem FTP (domyślnie 200 W).</summary>
        public static int Strefa(float w, float ftp)
        {
            // A zero or negative FTP is replaced so the division below never uses it.
            if (ftp <= 0) ftp = 200f;
            float frac = w / ftp;
            // Thresholds are scanned from the top, so the first match is the highest zone reached;
            // anything below 0.55, including negative power, falls through to zone 0.
            for (int i = ProgiStref.Length - 1; i >= 1; i--)
                if (frac >= ProgiStref[i]) return i;
            return 0;
        }

        /// <summary>Moc 30-s wygładzona, uśredniona 4. potęgą (normalized power).</summary>
        public static float MocWazona(float[] p)
        {
            int n = p.Length;
            if (n == 0) return 0f;
            // Prefix sums make each trailing 30-sample mean cost constant time.
            var pref = new double[n + 1];
            for (int i = 0; i < n; i++) pref[i + 1] = pref[i] + p[i];
            double sum = 0;
            for (int i = 0; i < n; i++)
            {
                // The first 29 samples average only what has been seen so far; at i=4, for
                // example, the mean covers p[0..4].
                int lo = Math.Max(0, i - 29);
                double m = (pref[i + 1] - pref[lo]) / (i + 1 - lo);
                sum += m * m * m * m;
            }
            // Takes the fourth root of the mean fourth power, so a constant 200 W series returns
            // 200.
            return (float)Math.Pow(sum / n, 0.25);
        }

        /// <summary>Średnia najlepszego okna s sekund.</summary>
        public static float Najlepsza(float[] p, int s)
        {
            int n = p.Length;
            // Returns -1 when the window is empty or longer than the series.
            if (s <= 0 || n < s) return -1f;
            double win = 0;
            for (int i = 0; i < s; i++) win += p[i];
            double best = win;
            for (int i = s; i < n; i++)
            {
                // Slides the window by adding the new sample and dropping the oldest; with
                // p={1,3,5} and s=2 the sums are 4 then 8, giving 8/2=4.
                win += p[i] - p[i - s];
                if (win > best) best = win;
            }
            return (float)(best / s);
        }

        /// <summary>Najlepsze średnie dla okien OknaNajlepszych (s → W).</summary>
        public static SortedDictionary<int, int> Najlepsze(float[] p)
        {
            var out_ = new SortedDictionary<int, int>();
            foreach (int s in OknaNajlepszych)
            {
                float av = Najlepsza(p, s);
                // Skips windows that returned -1 or a non-positive average, and stores the rest in
                // rounded watts.
                if (av > 0) out_[s] = (int)Math.Round(av);
            }
            return out_;
        }

        /// <summary>Rozkład sekund z mocą po strefach (6x).</summary>
        public static float[] StrefySek(float[] p, float ftp)
        {
            var z = new float[6];
            // Each sample adds one to its zone, so the result counts samples per zone.
            foreach (float v in p) z[Strefa(v, ftp)]++;
            return z;
        }

        /// <summary>Histogram tętna 15x10 bpm od 50 (skrajne wartości w pierwszym i ostatnim).</summary>
        public static int[] HistTetna(float[] hr)
        {
            var h = new int[15];
            foreach (float v in hr)
            {
                if (v <= 0) continue;
                // The bin is (v-50)/10, truncated toward zero and clamped to 0–14: 49 bpm lands in
                // 0, 187 in 13, and 200 or more in 14. Non-positive readings are skipped above.
                h[Math.Min(14, Math.Max(0, (int)((v - 50f) / 10f)))]++;
            }
            return h;
        }

        /// <summary>Splity per km: prędkość i średnia moc.</summary>
        public static List<GrafikaKm> Kilometry(List<GrafikaProbka> pr)
        {
            var out_ = new List<GrafikaKm>();
            int km = 1, t0 = 0;
            double sumP = 0;
            int cnt = 0;
            for (int i = 0; i < pr.Count; i++)
            {
                sumP += pr[i].p;
                cnt++;
                // A split closes at the first sample whose cumulative distance reaches km*1000,
                // and that sample's power counts toward the closing split. Only one split closes
                // per sample.
                if (pr[i].d >= km * 1000f)
                {
                    // Duration is at least 1 s. Speed is converted from m/s to km/h, so 1000 m in
                    // 200 s gives 18 km/h. The start time t0 is truncated to whole seconds.
                    float dt = Math.Max(1f, pr[i].t - t0);
                    out_.Add(new GrafikaKm { km = km, v = 1000f / dt * 3.6f, p = (float)(sumP / Math.Max(1, cnt)) });
                    t0 = (int)pr[i].t;
                    km++;
                    sumP = 0;
                    cnt = 0;
                }
            }
            return out_;
        }

        /// <summary>Serie czasowe (co krok próbek) z serii wejściowej.</summary>
        public static void Serie(List<GrafikaProbka> pr, int krok, GrafikaDane d)
        {
            int n = pr.Count;
            // Ceiling division means n=10 and krok=3 give 4 buckets, the last holding one sample.
            // An empty input gives empty arrays.
            int m = (n + krok - 1) / krok;
            d.t = new float[m];
            d.p = new float[m];
            d.hr = new float[m];
            d.cad = new float[m];
            d.v = new float[m];
            d.h = new float[m];
            d.d = new float[m];
            for (int k = 0; k < m; k++)
            {
                int lo = k * krok, hi = Math.Min(n, lo + krok);
                double sp = 0, sh = 0, sc = 0, sv = 0;
                int ch = 0;
                for (int i = lo; i < hi; i++)
                {
                    sp += pr[i].p;
                    sc += Math.Max(0f, pr[i].cad);
                    sv += pr[i].v;
                    if (pr[i].hr > 0)
                    {
                        sh += pr[i].hr;
                        ch++;
                    }
                }
                int len = Math.Max(1, hi - lo);
                // Time, altitude and distance come from the bucket's first sample rather than
                // being averaged.
                d.t[k] = pr[lo].t;
                d.p[k] = (float)(sp / len);
                d.cad[k] = (float)(sc / len);
                d.v[k] = (float)(sv / len * 3.6);
                // A bucket with no positive heart rate gets -1.
                d.hr[k] = ch > 0 ? (float)(sh / ch) : -1f;
                d.h[k] = pr[lo].h;
                d.d[k] = pr[lo].d;
            }
        }

        /// <summary>Czas pierwszej próbki, która osiągnęła dystans m.</summary>
        public static float CzasNa(List<GrafikaProbka> pr, float m)
        {
            // Relies on distance growing along the list, and returns -1 if m is never reached.
            foreach (var s in pr)
                if (s.d >= m) return s.t;
            return -1f;
        }

        /// <summary>Średnie watty/tętno/kadencja w oknie czasu [t0, t1).</summary>
        public static void SredniaOkna(List<GrafikaProbka> pr, float t0, float t1,
            out float p, out float hr, out float maxHr, out float cad)
        {
            double sp = 0, sh = 0, sc = 0;
            int cp = 0, ch = 0;
            maxHr = 0;
            foreach (var s in pr)
            {
                // The window is half-open, so a sample at exactly t1 belongs to the next window.
                if (s.t < t0 || s.t >= t1) continue;
                sp += s.p;
                sc += Math.Max(0f, s.cad);
                cp++;
                if (s.hr > 0)
                {
                    sh += s.hr;
                    ch++;
                    if (s.hr > maxHr) maxHr = s.hr;
                }
            }
            p = cp > 0 ? (float)(sp / cp) : 0f;
            cad = cp > 0 ? (float)(sc / cp) : 0f;
            // No valid heart rate yields hr = -1 while maxHr stays 0.
            hr = ch > 0 ? (float)(sh / ch) : -1f;
        }

        /// <summary>Liczby po polsku z przecinkiem.</summary>
        public static string Pl(double x, int miejsca = 1)
        {
            // Formats with the invariant culture, then swaps the dot for a comma; for example,
            // 3.14159 with 2 places gives "3,14", and 0 places uses the format "0".
            return x.ToString(miejsca == 0 ? "0" : "0." + new string('0', miejsca), Inv).Replace('.', ',');
        }

        /// <summary>
        /// Converts metres to kilometres with one decimal, so 12345 gives "12,3".
        /// </summary>
        public static string Km(float metry) => Pl(metry / 1000f);

        public static string Czas(double s)
        {
            // Negative input is clamped to 0. Under an hour the format is m:ss, otherwise h:mm:ss,
            // so 3725 gives "1:02:05".
            int si = (int)Math.Round(Math.Max(0, s));
            return si < 3600
                ? $"{si / 60}:{si % 60:00}"
                : $"{si / 3600}:{si % 3600 / 60:00}:{si % 60:00}";
        }

        public static string Strata(double s)
        {
            // The sign comes from s and minutes are unbounded, so -75 gives "-1:15".
            int si = (int)Math.Round(Math.Abs(s));
            return (s < 0 ? "-" : "+") + $"{si / 60}:{si % 60:00}";
        }

        public static string DataKrotka(DateTime t) => t.ToString("dd.MM.yyyy", Inv);

        /// <summary>
        /// Puts the unpadded day, the month name from Miesiace and the year together.
        /// </summary>
        public static string DataDluga(DateTime t) => $"{t.Day} {Miesiace[t.Month - 1]} {t.Year}";
    }

    /// <summary>Paleta i ustawienia wyglądu grafiki.</summary>
    public sealed class Motyw
    {
        public TMPro.TMP_FontAsset font;
        public TMPro.TMP_FontAsset fontGruby;
        public Color32 tlo, tekst, tekst2, akcent, czerw, tetno, fill, fillMocny, linia;
        public Color32 planK, ftpK;
        public Color32? siatka, mapaPod, mapaJedna, liniaDruga;
        public bool poziomo;
        public float fs = 16f, gr = 4f,
            barH = -1f,
            pad = 14f, slupA = 0.9f, blokA = 0.92f;
        public bool osie = true, znaczniki = true, hr = true, ftp = true;
        public int kolumny = 2;
        /// <summary>
        /// MemberwiseClone makes a shallow copy: colours, numbers and flags are copied, but the
        /// font assets are shared references. zmiana edits only the copy.
        /// </summary>
        public Motyw Kopia(Action<Motyw> zmiana = null)
        {
            var m = (Motyw)MemberwiseClone();
            zmiana?.Invoke(m);
            return m;
        }
    }
}
