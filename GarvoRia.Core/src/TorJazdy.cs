/*
 * Builds a driven track from a route polyline. Zbuduj resamples the axis at a step of at most 1 m
 * and derives smoothed headings. It then finds hairpins and only after that the racing-line
 * offset, because Linia skips stretches near a hairpin. Probkuj, KursPrzed and the private Punkt,
 * Normalny and Os helpers read these arrays, and every distance passes through Wrap first, so it
 * clamps on an open route and wraps on a loop. A track point is the axis plus a sideways offset of
 * lane plus a share of the racing line, and inside a hairpin a semicircle replaces it.
 */
using System;
using System.Collections.Generic;

namespace GarvoRia.Core
{
    /// <summary>
    /// Tor jazdy wzdłuż osi trasy: oś co 1 m, przesunięcie o pas w prawo od kierunku jazdy,
    /// linia przejazdu zakrętów (ścięcie do wewnątrz, do krawędzi jezdni) i nawroty po łuku
    /// wokół środka (albo pachołka) z wolniejszym tempem. Null z Zbuduj = prowadzenie po osi.
    /// </summary>
    public sealed class TorJazdy
    {
        /// <summary>
        /// Tuning for Zbuduj; a null argument uses these defaults.
        /// </summary>
        public sealed class Nastawy
        {
            /// <summary>
            /// When false, Linia leaves the racing-line offset all zeros.
            /// </summary>
            public bool linia = true;
            /// <summary>Tempo toru w nawrocie względem tempa na osi.</summary>
            public double nawrotTempo = 0.6;
            /// <summary>Linię zakrętu rozkłada się głównie przed zakrętem.</summary>
            public bool rozkladWstecz = true;
            /// <summary>
            /// Optional callback, asked once for each accepted hairpin; its reply may move the arc
            /// centre.
            /// </summary>
            public Func<NawrotZapytanie, NawrotOdpowiedz> pacholek;
        }

        /// <summary>
        /// s is the apex distance, p the arc centre on the axis, t the unit forward heading there
        /// and rho the car half-width at the apex.
        /// </summary>
        public struct NawrotZapytanie { public double s, px, py, pz, tx, tz, rho; }
        /// <summary>
        /// Only when przesun is set does the centre move to (x, z).
        /// </summary>
        public struct NawrotOdpowiedz { public bool przesun; public double x, z; }
        /// <summary>
        /// psi is the heading measured from +z towards +x, tempo the track metres per axis metre
        /// and nachylenie the axis rise per metre.
        /// </summary>
        public struct Probka { public double x, y, z, nachylenie, psi, krzywizna, krzywiznaPrzed, tempo; }

        /// <summary>
        /// sA is the apex distance; hw and hwB are the arc half-lengths along the axis for car and
        /// runner; c is the centre, f and r are the forward and right unit vectors at the arc
        /// start, and d is the centre shift from pacholek.
        /// </summary>
        sealed class Nawrot { public double sA, hw, hwB, cx, cz, fx, fz, rx, rz, dx, dz; }

        /// <summary>
        /// Ramp is both the blend length of the centre shift and the margin around a hairpin;
        /// ProgNawrotu is in radians over 16 m of axis; ProgOkna is a curvature in rad/m.
        /// </summary>
        const double Ramp = 6, MinDl = 20, ProgNawrotu = 2.6, ProgOkna = 0.01;

        public int Nawroty { get; private set; }
        public double[] NawrotyM { get; private set; } = new double[0];
        public int Pacholki { get; private set; }
        /// <summary>
        /// Okna counts separate stretches where the racing line exceeds 0.05 m, OknaM holds their
        /// start distances and Wezly the samples inside them.
        /// </summary>
        public int Okna { get; private set; }
        public int Wezly { get; private set; }
        public double[] OknaM { get; private set; } = new double[0];
        /// <summary>
        /// True when pas returned anything other than the default 1.6 at some sample.
        /// </summary>
        public bool KrawedzZmierzona { get; private set; }

        /// <summary>
        /// Per-sample axis coordinates, unit headings and racing-line offset; sample i sits at
        /// distance i·h.
        /// </summary>
        double[] ax, ay, az, hx, hz, lin;
        /// <summary>
        /// lead is the lead-in length before the loop start, 0 when there is none or the route is
        /// open.
        /// </summary>
        double h, total, lead;
        bool loop;
        readonly List<Nawrot> nawroty = new List<Nawrot>();

        /// <summary>
        /// Returns null for missing arrays, a route of 20 m or less, fewer than 2 usable points,
        /// more than 500000 samples or a NaN coordinate. The arrays may differ in length; only
        /// their common prefix is used.
        /// </summary>
        public static TorJazdy Zbuduj(double[] x, double[] y, double[] z, bool loop, int loopStartIdx,
            Func<double, double> biegLin, Func<double, double> pas, Nastawy nastawy, double[] cumDist, double totalLength)
        {
            if (x == null || y == null || z == null || cumDist == null || !(totalLength > MinDl)) return null;
            int n = Math.Min(Math.Min(x.Length, y.Length), Math.Min(z.Length, cumDist.Length));
            if (n < 2) return null;
            nastawy = nastawy ?? new Nastawy();
            // This default is also the value Linia tests against to set KrawedzZmierzona.
            pas = pas ?? (s => 1.6);
            var t = new TorJazdy { loop = loop, total = totalLength };
            // A loop start index outside (0, n) means no lead-in, so the loop closes back to point
            // 0.
            t.lead = loop && loopStartIdx > 0 && loopStartIdx < n ? cumDist[loopStartIdx] : 0;
            // Łamana z zamknięciem pętli do punktu początku pętli.
            int m = loop ? n + 1 : n;
            // About one sample per metre: a total of 100.4 gives N = 102 and h = 100.4 / 101 ≈
            // 0.994 m.
            int N = (int)Math.Ceiling(totalLength) + 1;
            if (N > 500000) return null;
            t.h = totalLength / (N - 1);
            t.ax = new double[N]; t.ay = new double[N]; t.az = new double[N];
            for (int i = 0, k = 0; i < N; i++)
            {
                double s = i * t.h;
                while (k < m - 2 && Dl(k + 1) < s) k++;
                // The fraction along the segment is clamped to [0, 1]; a zero-length segment gives
                // 0.
                double d0 = Dl(k), d1 = Dl(k + 1), u = d1 - d0 > 1e-9 ? Math.Min(1, Math.Max(0, (s - d0) / (d1 - d0))) : 0;
                int a = k, b = Pkt(k + 1);
                t.ax[i] = x[a] + (x[b] - x[a]) * u; t.ay[i] = y[a] + (y[b] - y[a]) * u; t.az[i] = z[a] + (z[b] - z[a]) * u;
                if (double.IsNaN(t.ax[i] + t.ay[i] + t.az[i])) return null;
            }
            // Kierunek z cięciwy ±1,5 m: gładki na załamaniach łamanej.
            t.hx = new double[N]; t.hz = new double[N];
            // Os already works here because loop, total, lead, h and the axis arrays are set. At
            // the ends of an open route the chord is one-sided, because Wrap clamps.
            for (int i = 0; i < N; i++)
            {
                t.Os(i * t.h + 1.5, out double x2, out _, out double z2);
                t.Os(i * t.h - 1.5, out double x0, out _, out double z0);
                double dx = x2 - x0, dz = z2 - z0, l = Math.Sqrt(dx * dx + dz * dz);
                // A degenerate chord copies the previous heading, or uses +z for the first sample.
                if (l > 1e-6) { t.hx[i] = dx / l; t.hz[i] = dz / l; }
                else if (i > 0) { t.hx[i] = t.hx[i - 1]; t.hz[i] = t.hz[i - 1]; }
                else t.hz[i] = 1;
            }
            t.SzukajNawrotow(pas, biegLin, nastawy);
            t.Linia(pas, nastawy);
            return t;

            double Dl(int k) => k < n ? cumDist[k] : totalLength;
            // Past the last point, the loop closes to loopStartIdx when there is a lead-in,
            // otherwise to point 0.
            int Pkt(int k) => k < n ? k : (t.lead > 0 ? loopStartIdx : 0);
        }

        // Nawroty: kierunek obraca się o ponad ~150° na 16 m osi.
        void SzukajNawrotow(Func<double, double> pas, Func<double, double> biegLin, Nastawy ns)
        {
            // Keeps the tempo factor within [0.1, 1] so that rho / nt stays finite.
            double nt = Math.Min(1, Math.Max(0.1, ns.nawrotTempo));
            var sz = new List<double>();
            double start = -1;
            // Runs one step past total - 8, where w is forced false, so a run still open at the
            // end gets closed.
            for (double s = 8; s <= total - 8 + h; s += h)
            {
                bool w = s <= total - 8 && Math.Abs(Roznica(Kier(s + 8), Kier(s - 8))) > ProgNawrotu;
                if (w && start < 0) start = s;
                // Each run is stored as a start/end pair; the end is the last sample that still
                // turned.
                if (!w && start >= 0) { sz.Add(start); sz.Add(s - h); start = -1; }
            }
            for (int j = 0; j + 1 < sz.Count; j += 2)
            {
                double sA = (sz[j] + sz[j + 1]) / 2;
                // Half-widths are raised to at least 0.6 m; a missing or NaN runner width falls
                // back to the car width.
                double rho = Math.Max(0.6, Math.Abs(pas(sA))), b = biegLin != null ? biegLin(sA) : double.NaN;
                double rhoB = double.IsNaN(b) ? rho : Math.Max(0.6, Math.Abs(b));
                // The semicircle of length π·rho is spread over 2·hw axis metres, with at least
                // 3.5 m each side. For example rho = 1.6 with tempo 0.6 gives 2.67, raised to 3.5,
                // while rho = 3 gives 5.
                double hw = Math.Max(3.5, rho / nt), hwB = Math.Max(3.5, rhoB / nt), hmax = Math.Max(hw, hwB);
                // Wierzchołek: tam, gdzie oś przed i za nawrotem schodzi się najbliżej.
                double best = double.MaxValue;
                // Scans the run in quarter steps for the apex.
                for (double c = sz[j]; c <= sz[j + 1]; c += h / 4)
                {
                    Os(c - hw, out double x0, out _, out double z0);
                    Os(c + hw, out double x1, out _, out double z1);
                    double dd = (x1 - x0) * (x1 - x0) + (z1 - z0) * (z1 - z0);
                    if (dd < best) { best = dd; sA = c; }
                }
                // On an open route, a hairpin whose arc plus ramp would pass either end is
                // dropped.
                if (!loop && (sA - hmax - Ramp < 0 || sA + hmax + Ramp > total)) continue;
                // Runs come in order, so the last entry is the nearest earlier hairpin. Requiring
                // 2·(hmax + Ramp) between apexes keeps arcs and ramps from overlapping.
                if (nawroty.Count > 0 && nawroty[nawroty.Count - 1].sA + 2 * (hmax + Ramp) > sA) continue;
                var w = new Nawrot { sA = sA, hw = hw, hwB = hwB };
                // The centre is the axis point where the arc begins; Punkt sweeps a radius of
                // |lane| around it.
                Os(sA - hw, out w.cx, out double cy, out w.cz);
                Kierunek(sA - hw, out w.fx, out w.fz);
                // The right vector (fz, -fx) is the same sideways direction that Normalny uses for
                // positive offsets.
                w.rx = w.fz; w.rz = -w.fx;
                if (ns.pacholek != null)
                {
                    NawrotOdpowiedz o = ns.pacholek(new NawrotZapytanie { s = sA, px = w.cx, py = cy, pz = w.cz, tx = w.fx, tz = w.fz, rho = rho });
                    if (o.przesun) { w.dx = o.x - w.cx; w.dz = o.z - w.cz; Pacholki++; }
                }
                nawroty.Add(w);
            }
            Nawroty = nawroty.Count;
            NawrotyM = nawroty.ConvertAll(w => w.sA).ToArray();
        }

        // Linia przejazdu: ścięcie zakrętu do środka, ograniczone krawędzią jezdni i osią.
        void Linia(Func<double, double> pas, Nastawy ns)
        {
            int N = ax.Length;
            // lin is allocated before the linia check, so with the racing line off Normalny adds
            // zero.
            lin = new double[N];
            var p = new double[N];
            double maxPas = 0;
            for (int i = 0; i < N; i++)
            {
                p[i] = pas(i * h);
                maxPas = Math.Max(maxPas, p[i]);
                if (Math.Abs(p[i] - 1.6) > 1e-3) KrawedzZmierzona = true;
            }
            if (!ns.linia) return;
            // The outer limit is the widest measured pas plus 0.7 m, or 2.3 m when pas was never
            // measured.
            double krawedz = KrawedzZmierzona ? maxPas + 0.7 : 2.3;
            var surowa = new double[N + 1];
            for (int i = 0; i < N; i++)
            {
                // kap is the heading change over ±5 m, divided by 10, and is positive for a right
                // turn.
                double s = i * h, kap = Roznica(Kier(s + 5), Kier(s - 5)) / 10, o = 0;
                // No offset is computed on gentle curves or within hw + Ramp + 10 m of a hairpin,
                // which has its own arc.
                if (Math.Abs(kap) > ProgOkna && WNawrocie(s, Ramp + 10) == null)
                    o = Math.Min(Math.Max(0, krawedz - p[i]), Math.Max(-Math.Max(0, p[i] - 0.4), kap * 25));
                // Prefix sums, so each window mean costs two lookups.
                surowa[i + 1] = surowa[i] + o;
            }
            // Średnia krocząca: 30 m przed i 10 m za (rozkład wstecz) albo ±15 m.
            int przed = (int)((ns.rozkladWstecz ? 10 : 15) / h), za = (int)((ns.rozkladWstecz ? 30 : 15) / h);
            var okna = new List<double>();
            for (int i = 0; i < N; i++)
            {
                // The window reaches przed samples behind and za ahead, so with rozkladWstecz an
                // offset appears 30 m before the curve and fades 10 m after it. Near the ends the
                // window shrinks and the mean divides by the actual count.
                int a = Math.Max(0, i - przed), b = Math.Min(N - 1, i + za);
                lin[i] = (surowa[b + 1] - surowa[a]) / (b - a + 1);
                // A new window starts where |lin| first exceeds 0.05 m.
                if (Math.Abs(lin[i]) > 0.05) { if (i == 0 || Math.Abs(lin[i - 1]) <= 0.05) okna.Add(i * h); Wezly++; }
            }
            Okna = okna.Count;
            OknaM = okna.ToArray();
        }

        /// <summary>
        /// biegacz selects the runner arc lengths and drops the racing line; wygaszenie scales the
        /// racing line; wyprzM is the look-ahead for krzywiznaPrzed.
        /// </summary>
        public Probka Probkuj(float dist, float lane, bool biegacz, float wygaszenie, float wyprzM)
        {
            const double e = 0.5;
            var q = new Probka();
            Punkt(dist - e, lane, biegacz, wygaszenie, out double x0, out _, out double z0);
            Punkt(dist, lane, biegacz, wygaszenie, out q.x, out q.y, out q.z);
            Punkt(dist + e, lane, biegacz, wygaszenie, out double x2, out _, out double z2);
            double dx = x2 - x0, dz = z2 - z0;
            q.psi = Math.Atan2(dx, dz);
            // Tempo: długość toru na metr osi (na końcu trasy oś jest krótsza niż 2e).
            double ds = Wrap(dist + e) - Wrap(dist - e);
            // Clamped to [0.05, 3]. At the clamped end of an open route ds shrinks to 0.5, and if
            // it vanishes the nominal 1 m is used.
            q.tempo = Math.Min(3, Math.Max(0.05, Math.Sqrt(dx * dx + dz * dz) / (ds > 1e-6 ? ds : 2 * e)));
            q.krzywizna = Krzywizna(dist, lane, biegacz, wygaszenie);
            q.krzywiznaPrzed = Krzywizna(dist + wyprzM, lane, biegacz, wygaszenie);
            Os(dist - 2, out _, out double ya, out _);
            Os(dist + 2, out _, out double yb, out _);
            // Taken from the axis, not from the lane or the arc, as the rise over a 4 m chord.
            q.nachylenie = (yb - ya) / 4;
            return q;
        }

        /// <summary>Zmiana kursu osi toru od dist do dist + lookM [rad], &gt; 0 w prawo.</summary>
        public double KursPrzed(float dist, float lookM)
        {
            // The start heading comes from the axis and the end heading from a zero-lane point
            // without racing line, so hairpin arcs count.
            Kierunek(dist, out double ax0, out double az0);
            double p0 = Math.Atan2(ax0, az0);
            Punkt(dist + lookM - 0.5, 0, false, 0, out double x0, out _, out double z0);
            Punkt(dist + lookM + 0.5, 0, false, 0, out double x2, out _, out double z2);
            return Roznica(Math.Atan2(x2 - x0, z2 - z0), p0);
        }

        /// <summary>
        /// Inside hw of an apex this gives the arc; otherwise it gives the offset axis, with the
        /// centre shift blended out over Ramp.
        /// </summary>
        void Punkt(double s, double lane, bool bieg, double wygaszenie, out double x, out double y, out double z)
        {
            s = Wrap(s);
            Os(s, out double px, out y, out double pz);
            Nawrot w = WNawrocie(s, Ramp);
            double hw = w == null ? 0 : (bieg ? w.hwB : w.hw);
            if (w != null && Math.Abs(s - w.sA) < hw)
            {
                // Półokrąg wokół środka, od pasu po prawej do pasu po drugiej stronie osi.
                double u = (s - (w.sA - hw)) / (2 * hw), th = Math.PI * u;
                // A negative lane mirrors the arc; a zero lane still uses a 5 cm radius.
                double r = Math.Max(0.05, Math.Abs(lane)), sg = lane >= 0 ? 1 : -1;
                x = w.cx + r * (Math.Cos(th) * sg * w.rx + Math.Sin(th) * w.fx) + w.dx;
                z = w.cz + r * (Math.Cos(th) * sg * w.rz + Math.Sin(th) * w.fz) + w.dz;
                // Koniec łuku dochodzi do toru za nawrotem także przy osi, która nie wraca dokładnie.
                Normalny(w.sA + hw, lane, 0, out double ex, out double ez);
                // The correction is zero at u = 0 and closes the gap to the lane point after the
                // hairpin exactly at u = 1.
                x += u * (ex - (w.cx - r * sg * w.rx)); z += u * (ez - (w.cz - r * sg * w.rz));
                return;
            }
            Normalny(s, lane, bieg ? 0 : wygaszenie, out x, out z);
            if (w != null)
            {
                // k is 1 at the arc edge and reaches 0 after Ramp metres, so 3 m past the arc
                // gives 0.5.
                double k = 1 - Math.Min(1, (Math.Abs(s - w.sA) - hw) / Ramp);
                x += k * w.dx; z += k * w.dz;
            }
        }

        void Normalny(double s, double lane, double wygaszenie, out double x, out double z)
        {
            Os(s, out x, out _, out z);
            Kierunek(s, out double fx, out double fz);
            double o = lane + wygaszenie * Interp(lin, Wrap(s));
            x += o * fz; z -= o * fx;
        }

        /// <summary>
        /// Returns the first hairpin within its larger half-length plus zapas of s, otherwise null.
        /// </summary>
        Nawrot WNawrocie(double s, double zapas)
        {
            foreach (Nawrot w in nawroty) if (Math.Abs(s - w.sA) < Math.Max(w.hw, w.hwB) + zapas) return w;
            return null;
        }

        double Wrap(double s)
        {
            if (double.IsNaN(s)) return 0;
            if (!loop) return Math.Min(Math.Max(0, s), total);
            // Dojazd jedzie się raz; bez dojazdu pętla zawija się także wstecz.
            if (lead > 0 && s < lead) return Math.Max(0, s);
            // With total 1000 and lead 200, s = 1100 gives 300; with no lead-in, s = -5 gives 995.
            double p = total - lead, r = (s - lead) % p;
            return lead + (r < 0 ? r + p : r);
        }

        void Os(double s, out double x, out double y, out double z)
        {
            s = Wrap(s);
            x = Interp(ax, s); y = Interp(ay, s); z = Interp(az, s);
        }

        /// <summary>
        /// The index is clamped to the last segment and u to [0, 1], so s beyond either end returns
        /// the end sample. For example s = 2.5 with h = 1 reads halfway between samples 2 and 3.
        /// </summary>
        double Interp(double[] a, double s)
        {
            double f = s / h;
            int i = Math.Min(a.Length - 2, Math.Max(0, (int)f));
            double u = Math.Min(1, Math.Max(0, f - i));
            return a[i] + (a[i + 1] - a[i]) * u;
        }

        void Kierunek(double s, out double fx, out double fz)
        {
            s = Wrap(s);
            fx = Interp(hx, s); fz = Interp(hz, s);
            double l = Math.Sqrt(fx * fx + fz * fz);
            // Interpolating two unit vectors shortens the result, hence the renormalisation; a
            // zero length falls back to +z.
            if (l > 1e-9) { fx /= l; fz /= l; } else { fx = 0; fz = 1; }
        }

        double Kier(double s) { Kierunek(s, out double fx, out double fz); return Math.Atan2(fx, fz); }

        /// <summary>
        /// The difference is wrapped to [-π, π]: 3.1 and -3.1 give about -0.083, not 6.2.
        /// </summary>
        static double Roznica(double a, double b) => Math.IEEERemainder(a - b, 2 * Math.PI);

        // Krzywizna [rad/m] przez trzy punkty toru co 1,5 m (gładko mimo załamań łamanej), > 0 skręt w prawo.
        double Krzywizna(double s, double lane, bool bieg, double wygaszenie)
        {
            Punkt(s - 1.5, lane, bieg, wygaszenie, out double x0, out _, out double z0);
            Punkt(s, lane, bieg, wygaszenie, out double x1, out _, out double z1);
            Punkt(s + 1.5, lane, bieg, wygaszenie, out double x2, out _, out double z2);
            double l = Math.Sqrt((x1 - x0) * (x1 - x0) + (z1 - z0) * (z1 - z0)) + Math.Sqrt((x2 - x1) * (x2 - x1) + (z2 - z1) * (z2 - z1));
            if (l < 1e-6) return 0;
            // The turn between the two chords is divided by half their summed length: 0.1 rad with
            // l = 3 gives 0.067 rad/m.
            return 2 * Roznica(Math.Atan2(x2 - x1, z2 - z1), Math.Atan2(x1 - x0, z1 - z0)) / l;
        }
    }
}
