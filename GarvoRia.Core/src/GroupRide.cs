/*
 * Moves up to eight simulated riders in a rotating paceline around the player, tracking each
 * rider's route distance D and metre offset R from the player. The player and the riders occupy m
 * = n + 1 slots on a closed belt. The belt runs as a forward lane at lateral 0, a crossing, a
 * return lane at lateral 1 and a second crossing. Each rider sits k slots ahead of the player's
 * belt position PlayerS. Step advances PlayerS so the slots rotate, steers each rider toward its
 * slot and then estimates its power.
 */
using System;

namespace GarvoRia.Core
{
    /// <summary>Jazda w grupie: riderzy jadący w paczce wokół jazdy (stan względem jazdy, bez czasu i GUI).</summary>
    public sealed class GroupRide
    {
        public struct Bot
        {
            /// <summary>
            /// D is route distance in metres, V is speed, A is smoothed acceleration, R is the
            /// offset ahead of the player in metres, Lat is lane position from 0 to 1, and PowerW
            /// is smoothed power.
            /// </summary>
            public double D, V, A, R, Lat, PowerW;
            /// <summary>
            /// Fixed belt offset from the player, 1..n, so no two riders share a slot.
            /// </summary>
            internal int k;
            /// <summary>
            /// Per-rider gain on distance error and acceleration limit, drawn randomly in the
            /// constructor.
            /// </summary>
            internal double kp, accMax;
            /// <summary>
            /// Phase and frequency of the small sinusoidal wobble added to R.
            /// </summary>
            internal double bPh, bFr;
        }
        public readonly Bot[] Bots;
        public const int MaxBots = 8;
        /// <summary>Odstęp między kolejnymi riderami paczki (m).</summary>
        public const double Gap = 2.4;
        public const double Side = 0.85;
        public const double ChangeSec = 30;
        /// <summary>
        /// Fraction of a slot spent switching lanes at each end of the belt.
        /// </summary>
        public const double CrossSlots = 0.09;
        /// <summary>
        /// Furthest a rider may stray from its target, in metres; also the lowest wobble frequency.
        /// </summary>
        const double Band = 0.15;
        const double Breath = 0.08;
        /// <summary>Wynik Leader() gdy żaden rider nie jest przed jazdą.</summary>
        public const int PlayerLeader = -2;
        const double SubStep = 0.05;
        /// <summary>
        /// Player speed in m/s at which the belt turns at full rate.
        /// </summary>
        const double MoveFull = 3;
        readonly double[] vStart;
        readonly int m;
        readonly double line;
        public double PlayerS { get; private set; }
        public double PlayerLat { get; private set; }
        public int Changes { get; private set; }
        public bool Started { get; private set; }
        public double Tau { get; private set; }
        public double LineSlots { get { return line; } }

        public GroupRide(int n, int seed)
        {
            if (n < 1) n = 1;
            if (n > MaxBots) n = MaxBots;
            m = n + 1;
            // Each lane gets half of the belt left after the two crossings: with three riders, m =
            // 4 and line = (4 - 0.18) / 2 = 1.91.
            line = (m - CrossSlots * 2) / 2.0;
            // A fixed seed reproduces the same rider gains and wobbles.
            var rng = new Random(seed);
            Bots = new Bot[n];
            vStart = new double[n];
            for (int i = 0; i < n; i++)
            {
                Bots[i].k = i + 1;
                Bots[i].kp = 0.50 + 0.20 * rng.NextDouble();
                Bots[i].accMax = 0.8 + 0.5 * rng.NextDouble();
                Bots[i].bPh = rng.NextDouble() * 2 * Math.PI;
                Bots[i].bFr = Band + 0.25 * rng.NextDouble();
            }
            Place(0);
        }

        /// <summary>Ustawia paczkę przy jeździe od nowa: zeruje zegar, licznik zmian i prędkości.</summary>
        public void Place(double playerD)
        {
            Tau = 0; Started = false; Changes = 0;
            SetBelt(0, playerD);
            for (int i = 0; i < Bots.Length; i++) { Bots[i].V = 0; Bots[i].A = 0; Bots[i].PowerW = 0; }
        }

        /// <summary>Ustawia pozycję jazdy na pasie (playerS) i rozstawia riderów względem jazdy.</summary>
        public void SetBelt(double playerS, double playerD)
        {
            PlayerS = playerS;
            PlayerLat = BeltLat(playerS);
            for (int i = 0; i < Bots.Length; i++)
            {
                double r, la; Slot(i, out r, out la);
                Bots[i].R = r; Bots[i].Lat = la; Bots[i].D = playerD + r;
            }
        }

        /// <summary>Indeks ridera z największym r>0 (PlayerLeader gdy braknie).</summary>
        public int Leader()
        {
            // Ties keep the lower index, and riders at or behind the player never lead.
            int k = PlayerLeader; double best = 0;
            for (int i = 0; i < Bots.Length; i++)
                if (Bots[i].R > best + 1e-9) { best = Bots[i].R; k = i; }
            return k;
        }

        /// <summary>Krok symulacji w podkrokach 50 ms: pozycja na pasie, prędkości riderów
        /// w paśmie wokół ich miejsc, potem moc.</summary>
        public void Step(double dt, double playerD, double playerV, double riderKg, Func<double, double> gradeAt)
        {
            if (dt <= 0) return;
            if (!Started)
            {
                // Until the player first exceeds 0.3 m/s, the pack stays still with zero speed and
                // power.
                if (playerV > 0.3) Started = true;
                else { for (int i = 0; i < Bots.Length; i++) { Bots[i].V = 0; Bots[i].A = 0; Bots[i].PowerW = 0; } return; }
            }
            for (int i = 0; i < Bots.Length; i++) vStart[i] = Bots[i].V;
            double pv = Math.Max(0, playerV), left = dt;
            while (left > 1e-9)
            {
                double h = left > SubStep ? SubStep : left; left -= h;
                // The belt and the wobble clock slow with the player: at 1.5 m/s the rate is 0.5,
                // and a stopped player freezes the rotation.
                double rate = Math.Min(1, pv / MoveFull);
                Tau += h * rate;
                double oldS = PlayerS;
                PlayerS += h * rate / ChangeSec;
                // floor(PlayerS - line) rises each time PlayerS passes line plus a whole number,
                // which is once per slot advanced.
                if (Math.Floor(PlayerS - line) > Math.Floor(oldS - line)) Changes++;
                PlayerLat = BeltLat(PlayerS);
                // playerD is the player's position at the end of dt, so subtracting pv times the
                // remaining time gives the position at the end of this substep.
                double pNew = playerD - pv * left;
                double vCap = Math.Max(pv + 3.5, 2.0);
                for (int i = 0; i < Bots.Length; i++)
                {
                    ref Bot b = ref Bots[i];
                    double r, la; Slot(i, out r, out la);
                    // rDot carries the slot's own motion along the belt into the base speed, so
                    // riders follow the rotation instead of lagging it.
                    double rDot = (r - b.R) / h; b.R = r; b.Lat = la;
                    double target = pNew + r;
                    double vBase = Math.Max(0, pv + rDot);
                    double vc = vBase + b.kp * (target - b.D);
                    if (vc < 0) vc = 0; if (vc > vCap) vc = vCap;
                    double acc = (vc - b.V) / h;
                    if (acc > b.accMax) acc = b.accMax; if (acc < -3.0) acc = -3.0;
                    b.V += acc * h;
                    if (b.V < 0) b.V = 0;
                    double old = b.D; b.D += b.V * h;
                    // A rider outside the band is put back on its edge, and its speed is pulled to
                    // vBase so it does not drift further out; one that is ahead never moves
                    // backwards.
                    if (b.D < target - Band) { b.D = target - Band; if (b.V < vBase) b.V = vBase; }
                    else if (b.D > target + Band) { b.D = Math.Max(old, target + Band); if (b.V > vBase) b.V = vBase; }
                }
            }
            // Uses 75 kg when riderKg is 20 or less, then adds 8 kg.
            double mass = (riderKg > 20 ? riderKg : 75) + 8;
            double pw = Math.Min(1, dt / 1.5);
            for (int i = 0; i < Bots.Length; i++)
            {
                ref Bot b = ref Bots[i];
                // A follows the step's mean acceleration with a 0.5 s smoothing factor, capped at
                // 1 for long steps.
                b.A += ((b.V - vStart[i]) / dt - b.A) * Math.Min(1, dt / 0.5);
                double gr = gradeAt != null ? gradeAt(b.D) : 0;
                // Rolling, grade, a v² drag term and inertia are summed into a force and
                // multiplied by speed; negative power reads as 0.
                double pw1 = (0.005 * mass * 9.81 + mass * 9.81 * gr
                    + 0.214375 * b.V * b.V + mass * b.A) * b.V;
                if (pw1 < 0) pw1 = 0;
                b.PowerW += (pw1 - b.PowerW) * pw;
            }
        }

        static double Smooth(double t) { return t <= 0 ? 0 : (t >= 1 ? 1 : t * t * (3 - 2 * t)); }

        double Wrap(double s) { s %= m; return s < 0 ? s + m : s; }

        double BeltX(double s)
        {
            s = Wrap(s);
            if (s < line) return s * Gap;
            if (s < line + CrossSlots) return line * Gap;
            if (s < m - CrossSlots) return (line - (s - line - CrossSlots)) * Gap;
            return 0;
        }

        /// <summary>
        /// Lane position from 0 to 1, eased with Smooth through each crossing.
        /// </summary>
        double BeltLat(double s)
        {
            s = Wrap(s);
            if (s < line) return 0;
            if (s < line + CrossSlots) return Smooth((s - line) / CrossSlots);
            if (s < m - CrossSlots) return 1;
            return 1 - Smooth((s - (m - CrossSlots)) / CrossSlots);
        }

        void Slot(int i, out double r, out double lat)
        {
            double pos = PlayerS + Bots[i].k;
            lat = BeltLat(pos);
            // R is measured against the player's own belt offset, plus a wobble of at most Breath
            // metres.
            r = BeltX(pos) - BeltX(PlayerS) + Breath * Math.Sin(Bots[i].bFr * Tau + Bots[i].bPh);
        }
    }
}
