/*
 * Turns text lines of "lat,lon" into a closed loop of vertices and finds the coordinate at a given
 * fraction or distance around it. The constructor precomputes cumulative great-circle distances,
 * including the segment from the last vertex back to the first. Sample binary-searches those
 * totals and then interpolates between two vertices. Parse is the only way to get an instance, and
 * it returns null for loops with fewer than three points or a length of at most 1 m.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace GarvoRia.Core
{
    /// <summary>Zamknięta pętla GPS z pozycją i odległością wzdłuż niej.</summary>
    public sealed class GeoLoop
    {
        const double R = 6371008.8;
        /// <summary>
        /// cum has one more entry than there are vertices: cum[i] is the metres from vertex 0 to
        /// vertex i, and cum[n] includes the closing segment, so it equals Length.
        /// </summary>
        readonly double[] lat, lon, cum;
        public double Length { get; }
        public int Count { get { return lat.Length; } }

        GeoLoop(double[] la, double[] lo)
        {
            lat = la; lon = lo;
            int n = la.Length;
            cum = new double[n + 1];
            for (int i = 0; i < n; i++)
                cum[i + 1] = cum[i] + Haversine(la[i], lo[i], la[(i + 1) % n], lo[(i + 1) % n]);
            Length = cum[n];
        }

        /// <summary>Plik ze współrzędnymi: linia „lat,lon” na wierzchołek pętli.
        /// Puste linie i linie z „#” są ignorowane. Duplikat zamknięcia się zdejmuje.</summary>
        public static GeoLoop Parse(string text)
        {
            if (String.IsNullOrEmpty(text)) return null;
            var la = new List<double>(512); var lo = new List<double>(512);
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                int c = line.IndexOf(',');
                double a, b;
                if (c <= 0) continue;
                if (!Double.TryParse(line.Substring(0, c).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out a)) continue;
                if (!Double.TryParse(line.Substring(c + 1).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out b)) continue;
                if (a < -90 || a > 90 || b < -180 || b > 180) continue;
                la.Add(a); lo.Add(b);
            }
            // An end point within 1 m of the start counts as a repeated closing vertex; keeping it
            // would add a near-zero final segment.
            if (la.Count >= 2 && Haversine(la[0], lo[0], la[la.Count - 1], lo[lo.Count - 1]) < 1.0)
            { la.RemoveAt(la.Count - 1); lo.RemoveAt(lo.Count - 1); }
            if (la.Count < 3) return null;
            var g = new GeoLoop(la.ToArray(), lo.ToArray());
            return g.Length > 1 ? g : null;
        }

        /// <summary>Pozycja na pętli; frakcja zawija się modulo 1.</summary>
        public void Sample(double frac, out double outLat, out double outLon)
        {
            // Wraps any fraction into [0, 1) before scaling to metres: -0.25 becomes 0.75 and 1.5
            // becomes 0.5.
            double d = (frac - Math.Floor(frac)) * Length;
            int lo = 0, hi = cum.Length - 1;
            while (hi - lo > 1) { int mid = (lo + hi) / 2; if (cum[mid] <= d) lo = mid; else hi = mid; }
            int n = lat.Length, i = lo, j = (lo + 1) % n;
            // A zero-length segment from repeated vertices gives t = 0 instead of a division by
            // zero; the blend is linear in degrees.
            double seg = cum[lo + 1] - cum[lo], t = seg > 1e-9 ? (d - cum[lo]) / seg : 0;
            outLat = lat[i] + (lat[j] - lat[i]) * t;
            outLon = lon[i] + (lon[j] - lon[i]) * t;
        }

        /// <summary>Wariant do silnika: odległość zamiast frakcji. Zwraca false gdy pętli brak lub jest zerowa.</summary>
        public bool SampleByDistance(double distM, double lapM, out double outLat, out double outLon)
        {
            outLat = outLon = 0;
            // lapM is the caller's lap length, so only the ratio matters: distM 1500 with lapM
            // 1000 samples halfway round.
            if (lapM <= 1 || Double.IsNaN(distM) || Double.IsInfinity(distM)) return false;
            Sample(distM / lapM, out outLat, out outLon);
            return true;
        }

        public static double Haversine(double lat1, double lon1, double lat2, double lon2)
        {
            double p1 = lat1 * Math.PI / 180, p2 = lat2 * Math.PI / 180;
            double dp = p2 - p1, dl = (lon2 - lon1) * Math.PI / 180;
            double h = Math.Sin(dp / 2) * Math.Sin(dp / 2) + Math.Cos(p1) * Math.Cos(p2) * Math.Sin(dl / 2) * Math.Sin(dl / 2);
            // Min clamps rounding that could push the root above 1, where Asin would give NaN.
            return 2 * R * Math.Asin(Math.Min(1, Math.Sqrt(h)));
        }
    }
}
