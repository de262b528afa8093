/*
 * RideOpts turns raw ride settings into usable values: CdA figures, rider height and weight, ghost
 * ride ids, and a whole RideOptsState checked against a sanitized RideOptsCfg. Defaults builds a
 * state from the config and then runs it through Clamp. The static OwnCda field is shared state:
 * when it is positive, StdCda, IsStandardCda, Standard, Defaults and Clamp use it in place of
 * CDA_STD. RidePhysics models rider mass plus a fixed bike mass against rolling, gravity and air
 * resistance. It finds a steady speed by bisection and advances PhysicsState one Euler step at a
 * time. The remaining classes only hold route, sample, summary and live view data.
 */
using System;

namespace GarvoRia.Core
{
    public static class RideOpts {
        public const double CDA_STD = 0.35;

        public const double CDA_HARD_MIN = 0.18;

        public const double CDA_HARD_MAX = 0.6;

        public const int WZROST_MIN = 140;

        public const int WZROST_MAX = 215;

        public const double KG_BEZ_WAGI = 75.0;
        
        /// <summary>
        /// Mutable process-wide override. Any value of zero or below means no override, and every
        /// reader then falls back to CDA_STD.
        /// </summary>
        public static double OwnCda; 

        public static double StdCda
        {
            get
            {
                return OwnCda > 0 ? OwnCda : CDA_STD;
            }
        }

        /// <summary>
        /// The tolerance depends on the mode: 0.0006 around OwnCda and 0.005 around CDA_STD. With
        /// no override, 0.354 counts as standard and 0.356 does not.
        /// </summary>
        public static bool IsStandardCda(double c) {
            return OwnCda > 0 ? Math.Abs(c - OwnCda) < 0.0006 : Math.Abs(c - CDA_STD) < 0.005;
        }


        /// <summary>
        /// Each RoundN helper scales by a power of ten, rounds with Gears.JsRound and scales back,
        /// so its rounding follows JsRound rather than Math.Round.
        /// </summary>
        public static double Round2(double v) {
            return Gears.JsRound(v * 100) / 100;
        }

        public static double Round1(double v) {
            return Gears.JsRound(v * 10) / 10;
        }

        public static double Round3(double v) {
            return Gears.JsRound(v * 1000) / 1000;
        }

        /// <summary>
        /// Scales CDA_STD by the ratio of PowCzolowa for this rider to PowCzolowa for 75 kg at 1.78
        /// m, so a 75 kg, 178 cm rider gets exactly 0.35. It uses CDA_STD, so OwnCda has no effect
        /// here. A weight outside 30..250 kg, or a height that WzrostCm rejects, returns 0.
        /// </summary>
        public static double SylwetkaCda(double kg, double cm) {
            if (double.IsNaN(kg) || kg < 30 || kg > 250) {
                return 0;
            }
            int wm = WzrostCm(cm);
            if (wm == 0) {
                return 0;
            }
            double hM = wm / 100.0;
            return Round3(CDA_STD * PowCzolowa(kg, hM) / PowCzolowa(KG_BEZ_WAGI, 1.78));
        }
        /// <summary>
        /// Replaces a NaN or non-positive profile weight with 75 kg, so SylwetkaCdaJazdy still
        /// needs a valid height. A weight above 250 passes through, and SylwetkaCda then returns 0.
        /// </summary>
        public static double KgJazdy(double kgProfilu)
        {
            return (double.IsNaN(kgProfilu) || kgProfilu <= 0) ? KG_BEZ_WAGI : kgProfilu;
        }
        public static double SylwetkaCdaJazdy(double kgProfilu, double cm)
        {
            return SylwetkaCda(KgJazdy(kgProfilu), cm);
        }

        /// <summary>
        /// Accepts metres or centimetres: values below 3 are taken as metres, so 1.78 becomes 178.
        /// The result is rounded half away from zero and must lie in 140..215, so 1.3 (130 cm)
        /// returns 0.
        /// </summary>
        public static int WzrostCm(double v) {
            if (double.IsNaN(v) || double.IsInfinity(v) || v <= 0) {
                return 0;
            }
            if (v < 3) {
                v *= 100;
            }
            int m = (int)Math.Round(v, MidpointRounding.AwayFromZero);
            return m >= WZROST_MIN && m <= WZROST_MAX ? m : 0;
        }

        /// <summary>
        /// SylwetkaCda only ever uses the ratio of two results of this expression.
        /// </summary>
        private static double PowCzolowa(double kg, double hM) {
            return 0.0293 * Math.Pow(hM, 0.725) * Math.Pow(kg, 0.425) + 0.0604;
        }

        /// <summary>
        /// Out-of-range values are pinned to the nearest bound, so 0.1 becomes 0.18. Only NaN,
        /// infinite or non-positive input falls back to CDA_STD.
        /// </summary>
        public static double ClampCdaHard(double v) {
            if (double.IsNaN(v) || double.IsInfinity(v) || v <= 0) {
                return CDA_STD;
            }
            return Round3(v < CDA_HARD_MIN ? CDA_HARD_MIN : v > CDA_HARD_MAX ? CDA_HARD_MAX : v);
        }

        /// <summary>
        /// Unlike ClampCdaHard, this rejects any out-of-range value outright, so 0.1 becomes 0.35
        /// here.
        /// </summary>
        public static double EventCda(double v) {
            if (double.IsNaN(v) || double.IsInfinity(v) || v < CDA_HARD_MIN || v > CDA_HARD_MAX) {
                return CDA_STD;
            }
            return Round3(v);
        }

        /// <summary>
        /// A fixed preset that ignores the config and is never passed through Clamp. Only Cda
        /// follows OwnCda, through StdCda.
        /// </summary>
        public static RideOptsState Standard() {
            return new RideOptsState {
                DiffPct = 100,
                Erg = true,
                Solo = false,
                Cda = StdCda,
                Bots = RideBots.Bramevel,
                GroupN = 3,
                GhostRide = "",
                SegsOff = false
            };
        }
        /// <summary>
        /// A null config is replaced by a new RideOptsCfg and sanitized. SegsOff is the inverse of
        /// ro_seg_def, and the final Clamp applies the config bounds again.
        /// </summary>
        public static RideOptsState Defaults(RideOptsCfg cfg) {
            RideOptsCfg c = (cfg ?? new RideOptsCfg()).Sanitized();
            var s = new RideOptsState {
                DiffPct = c.ro_diff_def,
                Erg = c.ro_erg_def != 0,
                Solo = c.ro_solo_def != 0,
                Cda = StdCda,
                Bots = (RideBots)c.ro_bots_def,
                GroupN = c.ro_group_def_n,
                GhostRide = "",
                SegsOff = c.ro_seg_def == 0,
                GearFast = Gears.ClampGearFastLevel(c.ro_gearfast_def),
                GearStep = Gears.ClampGearStepLevel(c.ro_gearstep_def)
            };
            return Clamp(s, c);
        }

        /// <summary>
        /// The level is clamped first. Clamped levels 1 to 3 return their configured percentage,
        /// each clamped for that level, and any other clamped level returns 0.
        /// </summary>
        public static double GearStepPct(int level, RideOptsCfg cfg) {
            RideOptsCfg c = (cfg ?? new RideOptsCfg()).Sanitized();
            switch (Gears.ClampGearStepLevel(level)) {
                case 1:
                    return Gears.ClampGearStepPct(c.ro_gearstep_p1, 1);
                case 2:
                    return Gears.ClampGearStepPct(c.ro_gearstep_p2, 2);
                case 3:
                    return Gears.ClampGearStepPct(c.ro_gearstep_p3, 3);
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Edits s in place and returns it. Each option whose _on flag is 0 is forced to its config
        /// default. DiffPct passes Gears.ClampDiffPct first and then the config min and max, so the
        /// config bounds have the final say.
        /// </summary>
        public static RideOptsState Clamp(RideOptsState s, RideOptsCfg cfg) {
            RideOptsCfg c = (cfg ?? new RideOptsCfg()).Sanitized();
            if (c.ro_diff_on == 0) {
                s.DiffPct = c.ro_diff_def;
            }
            s.DiffPct = Gears.ClampDiffPct(s.DiffPct);
            if (s.DiffPct < c.ro_diff_min) {
                s.DiffPct = c.ro_diff_min;
            }
            if (s.DiffPct > c.ro_diff_max) {
                s.DiffPct = c.ro_diff_max;
            }
            if (c.ro_erg_on == 0) {
                s.Erg = c.ro_erg_def != 0;
            }
            if (c.ro_solo_on == 0) {
                s.Solo = c.ro_solo_def != 0;
            }
            // A CdA within 0.006 of OwnCda snaps back to StdCda. Any other positive value is
            // limited to ro_cda_min..ro_cda_max and rounded to two decimals, so 0.337 inside the
            // bounds becomes 0.34.
            if (c.ro_cda_on == 0 || double.IsNaN(s.Cda) || s.Cda <= 0 || (OwnCda > 0 && Math.Abs(s.Cda - OwnCda) < 0.006)) {
                s.Cda = StdCda;
            } else {
                s.Cda = Round2(s.Cda < c.ro_cda_min ? c.ro_cda_min : s.Cda > c.ro_cda_max ? c.ro_cda_max : s.Cda);
            }
            if (c.ro_bots_on == 0) {
                s.Bots = (RideBots)c.ro_bots_def;
            }
            // Any bot mode other than Off, Group or Ghost, including Bramevel from Standard(), is
            // replaced by the configured default.
            if (s.Bots != RideBots.Off && s.Bots != RideBots.Group && s.Bots != RideBots.Ghost) {
                s.Bots = (RideBots)c.ro_bots_def;
            }
            // Ghost mode also needs ro_ghost_on, and otherwise falls back to the configured
            // default.
            if (s.Bots == RideBots.Ghost && c.ro_ghost_on == 0) {
                s.Bots = (RideBots)c.ro_bots_def;
            }
            // A count below 1 takes the configured default and a count above ro_group_max is cut
            // to it. For example, 0 becomes ro_group_def_n.
            s.GroupN = s.GroupN < 1 ? c.ro_group_def_n : s.GroupN > c.ro_group_max ? c.ro_group_max : s.GroupN;
            // The id is cleaned whatever bot mode is chosen, so an invalid id is stored as an
            // empty string.
            s.GhostRide = CleanRideId(s.GhostRide);
            if (c.ro_seg_on == 0) {
                s.SegsOff = c.ro_seg_def == 0;
            }
            // A NaN, infinite or sub-metre start, or a disabled start option, resets both the
            // offset and the mode to the line start.
            if (c.ro_start_on == 0 || double.IsNaN(s.StartM) || double.IsInfinity(s.StartM) || s.StartM < 1) {
                s.StartM = 0;
                s.StartMode = RideStartMode.Line;
            }
            s.GearFast = c.ro_gearfast_on == 0 ? Gears.ClampGearFastLevel(c.ro_gearfast_def) : Gears.ClampGearFastLevel(s.GearFast);
            s.GearStep = c.ro_gearstep_on == 0 ? Gears.ClampGearStepLevel(c.ro_gearstep_def) : Gears.ClampGearStepLevel(s.GearStep);
            // The list is dropped when the feature is off or the flag is unset. Otherwise only the
            // first six entries are kept.
            if (c.ro_kilka_on == 0 || !s.NaKilkuTrasach) {
                s.Trasy = null;
            } else if (s.Trasy.Length > 6) {
                string[] cut = new string[6];
                Array.Copy(s.Trasy, cut, 6);
                s.Trasy = cut;
            }
            return s;
        }

        /// <summary>
        /// The id is kept only if it has 1 to 120 characters, contains no "..", and uses only ASCII
        /// letters, digits and _ . : + -. Anything else, such as "a/b", gives an empty string.
        /// </summary>
        public static string CleanRideId(string id) {
            if (string.IsNullOrEmpty(id) || id.Length > 120 || id.Contains("..")) {
                return "";
            }
            foreach (char ch in id) {
                bool ok = ch >= 'A' && ch <= 'Z' || ch >= 'a' && ch <= 'z' || ch >= '0' && ch <= '9' || ch == '_' || ch == '.' || ch == ':' || ch == '+' || ch == '-';
                if (!ok) {
                    return "";
                }
            }
            return id;
        }

        /// <summary>
        /// Resets to CDA_STD itself, not StdCda, so OwnCda is ignored. Fields other than these
        /// three keep their values.
        /// </summary>
        public static RideOptsState WithoutPanelOpts(RideOptsState s) {
            s.DiffPct = 100;
            s.Cda = CDA_STD;
            s.Solo = false;
            return s;
        }
    }

    /// <summary>
    /// V is speed in m/s. D is distance in metres, which StepPhysics adds to from V·dt.
    /// </summary>
    public struct PhysicsState
    {
        public double V;

        public double D;

        public PhysicsState(
            double v,
            double d)
        {
            this.V = v;
            this.D = d;
        }
    }

    public static class RidePhysics
    {
        public const double G = 9.81;

        public const double RHO = 1.225;

        public const double CRR = 0.005;

        public const double CDA = 0.35;

        public const double BIKE_KG = 8.0;

        /// <summary>
        /// Sums rolling resistance CRR·m·g, slope force m·g·grade and drag 0.5·ρ·CdA·v². A negative
        /// grade lowers the total, so on a descent it can go below zero.
        /// </summary>
        private static double ResistiveForce(
            double v,
            double massKg,
            double grade,
            double cda = CDA)
        {
            return CRR * massKg * G + massKg * G * grade + 0.5 * RHO * cda * v * v;
        }

        /// <summary>
        /// Stała moc: równowaga P = F_opory · v.
        /// </summary>
        public static double EquilibriumSpeed(
            double powerW,
            double riderKg,
            double grade = 0,
            double cda = CDA)
        {
            if (powerW <= 0)
            {
                return 0;
            }
            double massKg = riderKg + BIKE_KG;
            double vMin = 0;
            double vMax = 40.0;
            // Sixty halvings of the 0..40 m/s interval leave an error far below any useful
            // precision. The result can never exceed 40 m/s, even when the power would push it
            // higher.
            for (int i = 0; i < 60; i++)
            {
                double vm = (vMin + vMax) / 2;
                double resP = ResistiveForce(vm, massKg, grade, cda) * vm;
                if (resP < powerW)
                {
                    vMin = vm;
                }
                else
                {
                    vMax = vm;
                }
            }
            return (vMin + vMax) / 2;
        }

        /// <summary>
        /// Krok całki Eulera; dt w sekundach, P w watach.
        /// </summary>
        public static PhysicsState StepPhysics(
            PhysicsState state,
            double powerW,
            double dt,
            double riderKg,
            double grade = 0,
            double cda = CDA)
        {
            double nm = riderKg + BIKE_KG;
            // The 0.5 m/s floor only applies to the drive force P/v, so starting from rest does
            // not divide by zero. At rest, 200 W gives 400 N, while resistance still uses the true
            // speed.
            double vSafe = state.V > 0.5 ? state.V : 0.5;
            double pedalPower = powerW > 0 ? powerW : 0;
            double resistiveForce = ResistiveForce(state.V, nm, grade, cda);
            double acceleration = (pedalPower / vSafe - resistiveForce) / nm;
            // Acceleration uses the current state, but distance advances with the new speed v2.
            double v2 = state.V + acceleration * dt;

            if (v2 < 0)
            {
                v2 = 0;
            }
            // With no power on flat or uphill ground, speeds below 0.3 m/s snap to zero so the
            // rider stops rather than creeping. Coasting downhill keeps its speed.
            if (powerW <= 0 && v2 < 0.3 && grade >= 0)
            {
                v2 = 0;
            }
            return new PhysicsState(v2, state.D + v2 * dt);
        }

        public static double MpsToKmh(double v)
        {
            return v * 3.6;
        }

        public static double KmhToMps(double v)
        {
            return v / 3.6;
        }
    }
    public sealed class RouteInfo {
        public string Id;
        public string Name;
        public double LengthM;
        public double[] Profile;
        public double LeadInM;
        public double ProfileStep = 20.0;
    }
    public sealed class RideSample {
        public int T;
        public int P;
        /// <summary>
        /// Hr and Cad are nullable, so a missing reading stays distinct from zero.
        /// </summary>
        public int? Hr;
        public int? Cad;
        public double V;
        public int D;
    }
    public sealed class RideSummary {
        public double TimeSec;
        public int DistanceM;
        public int AvgW;
        public int MaxW;
        /// <summary>
        /// The nullable heart rate, cadence, W/kg and route time can be absent without being
        /// reported as zero.
        /// </summary>
        public int? AvgHr;
        public int? MaxHr;
        public int? AvgCadence;
        public double? Wkg;
        public int AscentM;
        public bool Completed;
        public int StartM;
        public int EndM;
        public double? RouteTimeSec;
    }
    public sealed class RideView {
        public double V;
        public double D;
        public double TActive;
        public double WoSkip;
        public double Rd;
        public double StartM;
        public bool Paused;
        public PauseReason PauseReason;
        public bool Finished;
        public double Power3s;
        public double PowerRaw;
        public double PowerAgeMs;
        /// <summary>
        /// Hr, Cadence, Spm and Incline are nullable, so a missing reading stays distinct from
        /// zero.
        /// </summary>
        public int? Hr;
        public double? Cadence;
        public double AvgW;
        public double RouteLengthM;
        public double Grade;
        public double Elev;
        public double AscentM;
        public int Pauses;
        public Dyscyplina Sport;
        public double? Spm;
        public double? Incline;
        public bool Hold;
        public long RaceMs;
        public double FinishM;
        public double MetaAt;
        public double MetaM;
    }
}
