/*
 * Rebases a recorded ride into a ghost that starts at time 0 and distance 0. It then reads
 * distance, speed and power at a time, or the time at a distance, by piecewise-linear lookup. From
 * drops samples before the start point, samples with non-finite values and samples that gain no
 * time. It also forces distance to rise monotonically at no more than 40 m/s. Align turns the
 * rider's starting distance into a ghost time through TimeAt.
 */
using System;
using System.Collections.Generic;

namespace GarvoRia.Core
{
    /// <summary>Przebieg ducha z zapisu jako (czas, dystans).</summary>
    public sealed class GhostTrack
    {
        /// <summary>
        /// T and D have equal length and start at 0; From keeps T strictly increasing and D
        /// non-decreasing, which every interpolation relies on.
        /// </summary>
        public readonly double[] T, D;
        /// <summary>Moc w okienkach zapisu; pusta tablica = zapis bez mocy.</summary>
        public readonly double[] P;
        /// <summary>
        /// The recorded distance subtracted from every sample, so D[k] + StartM is the original
        /// distance.
        /// </summary>
        public readonly double StartM;
        public double Duration { get { return T[T.Length - 1]; } }
        public double Distance { get { return D[D.Length - 1]; } }
        public bool HasPower { get { return P.Length == T.Length; } }

        /// <summary>Buduje z zapisu od miejsca startu (startM albo pierwszy dystans ponad 100 m).
        /// null gdy zapis za krótki albo dystansu nie ma.</summary>
        public static GhostTrack From(float[] t, float[] d, float[] p, double startM = 0)
        {
            if (t == null || d == null || t.Length < 2 || d.Length != t.Length) return null;
            int n = t.Length;
            bool hasP = p != null && p.Length == n;
            double baseD = startM > 0 && !Double.IsInfinity(startM) ? startM : 0;
            // With no explicit start, a recording whose first distance exceeds 100 m, e.g. 2500,
            // is rebased from that distance.
            if (baseD <= 0 && d[0] > 100) baseD = d[0];
            // Samples within 0.5 m of the start are skipped, and the last skipped one becomes the
            // origin of time and distance.
            int i0 = 0;
            while (i0 < n && d[i0] <= baseD + 0.5) i0++;
            if (i0 >= n) return null;
            double t0 = i0 > 0 ? t[i0 - 1] : 0, d0 = i0 > 0 ? d[i0 - 1] : baseD;
            if (Double.IsNaN(t0) || Double.IsNaN(d0)) return null;
            var ts = new List<double> { 0 }; var ds = new List<double> { 0 }; var ps = new List<double>(hasP ? n - i0 + 1 : 0);
            if (hasP) ps.Add(0);
            double pt = 0, pd = 0;
            for (int i = i0; i < n; i++)
            {
                double ti = t[i] - t0, di = d[i] - d0;
                if (Double.IsNaN(ti) || Double.IsNaN(di) || Double.IsInfinity(ti) || Double.IsInfinity(di)) continue;
                // Dropping samples whose time does not advance keeps every interval wider than
                // zero for DistanceAt, SpeedAt and TimeAt.
                if (ti <= pt + 1e-6) continue;
                if (di < pd) di = pd;
                // Caps the gain at 40 m/s: with pd 100 and 0.5 s elapsed, di may reach at most
                // 120.
                double dMax = pd + (ti - pt) * 40.0;
                if (di > dMax) di = dMax;
                ts.Add(ti); ds.Add(di);
                // Power outside (0, 3000) is stored as 0; P[k] belongs to the interval ending at
                // T[k].
                if (hasP) ps.Add(p[i] > 0 && p[i] < 3000 ? p[i] : 0);
                pt = ti; pd = di;
            }
            if (ts.Count < 2 || pd < 1) return null;
            return new GhostTrack(ts.ToArray(), ds.ToArray(), hasP ? ps.ToArray() : new double[0], d0);
        }

        GhostTrack(double[] t, double[] d, double[] p, double startM) { T = t; D = d; P = p; StartM = startM; }

        /// <summary>t0 czasu przebiegu dla miejsca startu jazdy. false = ducha nie da się tam ustawić.</summary>
        public bool Align(double startD, double loopM, double leadInM, out double t0)
        {
            t0 = 0;
            double want = startD - StartM;
            if (Math.Abs(want) < 1) return true;
            if (want < 0)
            {
                if (loopM <= 1 || startD < leadInM) return false;
                // Starting behind the ghost's origin wraps forward by whole laps: startD 200,
                // StartM 1500 and loopM 1000 give want -1300 + 2000 = 700.
                want += Math.Ceiling(-want / loopM) * loopM;
            }
            double t = TimeAt(want);
            if (t < 0) return false;
            t0 = t;
            return true;
        }

        /// <summary>Indeks początku przedziału w którym leży t; zawsze w 0..n-2.</summary>
        int Seg(double t)
        {
            int lo = 0, hi = T.Length - 1;
            if (t <= T[0]) return 0;
            // Clamping to hi - 1 keeps index i + 1 valid for every caller.
            if (t >= T[hi]) return hi - 1;
            while (hi - lo > 1) { int mid = (lo + hi) / 2; if (T[mid] <= t) lo = mid; else hi = mid; }
            return lo;
        }

        public double DistanceAt(double t)
        {
            if (t <= 0) return 0;
            if (t >= Duration) return Distance;
            int i = Seg(t); double u = (t - T[i]) / (T[i + 1] - T[i]);
            return D[i] + (D[i + 1] - D[i]) * u;
        }

        public double SpeedAt(double t)
        {
            if (t < 0 || t >= Duration) return 0;
            int i = Seg(t);
            return (D[i + 1] - D[i]) / (T[i + 1] - T[i]);
        }

        /// <summary>Moc ducha w chwili t; -1 gdy zapis jest bez mocy.</summary>
        public double PowerAt(double t)
        {
            if (!HasPower) return -1;
            if (t < 0 || t >= Duration) return 0;
            // Seg + 1 picks the power stored with the interval's end sample, matching how From
            // filled P.
            return P[Seg(t) + 1];
        }

        /// <summary>Pierwszy czas, w którym duch miał dany dystans (odwrotnie do DistanceAt); -1 gdy dalej niż zapis.</summary>
        public double TimeAt(double d)
        {
            if (d <= 0) return 0;
            if (d > Distance) return -1;
            int lo = 0, hi = D.Length - 1;
            // Finds the first index whose distance reaches d, so during a stop (flat D) the result
            // is the moment the ghost first got there.
            while (hi - lo > 1) { int mid = (lo + hi) / 2; if (D[mid] < d) lo = mid; else hi = mid; }
            double seg = D[hi] - D[lo];
            if (seg <= 1e-9) return T[hi];
            return T[lo] + (T[hi] - T[lo]) * (d - D[lo]) / seg;
        }
    }
}
