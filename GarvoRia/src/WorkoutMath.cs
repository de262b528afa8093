using System;
using System.Collections.Generic;
using UnityEngine;

namespace GarvoRia
{
    // Odcinek płaskiego planu: czasy od początku treningu, cel na początku i końcu.
    public class WorkoutStep
    {
        /// <summary>
        /// Times are seconds from the workout start; t1 of one step equals t0 of the next.
        /// </summary>
        public float t0;
        public float t1;
        public int wA;
        public int wB;
        public int blockIdx;
        public bool free;               // pauza (blok wolny)
        /// <summary>
        /// A range counts only when both bounds are positive and hi is above lo.
        /// </summary>
        public bool Zakres => lo > 0 && hi > lo;
        public int lo = -1;
        public int hi = -1;
    }

    // Czysty plan treningu: płaska lista odcinków z czasami startu, docelowe tempo W w chwili t,
    // strefy mocy. Bez sceny i Unity-UI — żeby ten sam kod robił za edytor i za
    // regulator ergometru.
    public static class WorkoutMath
    {
        public const int BlockStaly = 0;
        public const int BlockRampa = 1;
        public const int BlockInterwal = 2;
        public const int BlockWolny = 3;

        public static int TotalSec(WorkoutDef d)
        {
            if (d == null || d.blocks == null) return 0;
            int s = 0;
            foreach (var b in d.blocks)
            {
                if (b == null || b.segs == null) continue;
                // Only interval blocks repeat; reps below 1 count as 1, and other types ignore
                // reps.
                int reps = b.type == BlockInterwal ? Math.Max(1, b.reps) : 1;
                int inner = 0;
                // Negative durations count as 0, matching Flatten, which skips them.
                foreach (var g in b.segs) if (g != null) inner += Math.Max(0, g.dur);
                s += inner * reps;
            }
            return s;
        }

        // Blok na liście to definicja; w czasie on niczego nie zajmuje. Interwał odtwarza swoje
        // segi `reps` razy z rzędu. Dzięki temu edytor i regulator chodzą po tej samej jednej
        // płaskiej liście odcinków, bez przypadków brzegowych dla powtórzeń.
        public static List<WorkoutStep> Flatten(WorkoutDef d)
        {
            var steps = new List<WorkoutStep>();
            if (d == null || d.blocks == null) return steps;
            float t = 0f;
            for (int bi = 0; bi < d.blocks.Length; bi++)
            {
                var b = d.blocks[bi];
                // Blocks that are null or have no segments add no steps and no time.
                if (b == null || b.segs == null || b.segs.Length == 0) continue;
                int reps = b.type == BlockInterwal ? Math.Max(1, b.reps) : 1;
                for (int rep = 0; rep < reps; rep++)
                    foreach (var g in b.segs)
                    {
                        if (g == null || g.dur <= 0) continue;
                        // A ramp ends at w2 when it is set (0 or more); every other type holds w
                        // for the whole step.
                        int wB = b.type == BlockRampa && g.w2 >= 0 ? g.w2 : g.w;
                        bool pauza = b.type == BlockWolny;
                        // Ramps and free blocks never carry a range, even when lo and hi are set
                        // on the segment.
                        bool ranged = !pauza && b.type != BlockRampa && HasRange(g);
                        // Free steps get a target of 0 in both the start and end fields.
                        steps.Add(new WorkoutStep { t0 = t, t1 = t + g.dur, wA = pauza ? 0 : g.w, wB = pauza ? 0 : wB,
                            blockIdx = bi, free = pauza, lo = ranged ? g.lo : -1, hi = ranged ? g.hi : -1 });
                        t += g.dur;
                    }
            }
            return steps;
        }

        public static bool HasRange(WorkoutSeg s)
            => s != null && s.lo > 0 && s.hi > s.lo && s.w >= s.lo && s.w <= s.hi;

        public static string FmtRange(int lo, int hi) => lo + "–" + hi;

        public static void ClearRange(WorkoutSeg s)
        {
            if (s == null) return;
            s.lo = -1;
            s.hi = -1;
        }

        // Pasmo utrzymania: cel ± margines (5 % celu, co najmniej 10), a zakres odcinka
        // tylko je rozszerza.
        public static void HoldBand(float target, float lo, float hi, out float min, out float max)
        {
            // For a target of 300 the margin is 15 (band 285–315); for a target of 100 the 10
            // floor applies (band 90–110).
            float margin = Math.Max(10f, target * 0.05f);
            min = target - margin;
            max = target + margin;
            // A valid range can only widen the band, never narrow it.
            if (lo > 0f && hi > lo) { min = Math.Min(min, lo); max = Math.Max(max, hi); }
        }

        // Liniowa interpolacja w obrębie odcinka; poza treningiem 0.
        public static float TargetAt(List<WorkoutStep> steps, float t)
        {
            if (steps == null || steps.Count == 0) return 0f;
            // Any time at or before the start returns the first step's starting target.
            if (t <= steps[0].t0) return steps[0].wA;
            for (int i = 0; i < steps.Count; i++)
            {
                var s = steps[i];
                // A boundary time belongs to the earlier step, so it gets that step's end value.
                if (t <= s.t1)
                {
                    float span = s.t1 - s.t0;
                    // Steps shorter than 0.01 s return their end value, which avoids dividing by
                    // near zero.
                    float f = span > 0.01f ? (t - s.t0) / span : 1f;
                    return s.wA + (s.wB - s.wA) * f;
                }
            }
            return steps[steps.Count - 1].wB; // po treningu (JEDŹ DALEJ trzyma ostatni) — gdyby przyszło
        }

        public static int StepIndexAt(List<WorkoutStep> steps, float t)
        {
            if (steps == null || steps.Count == 0) return -1;
            for (int i = 0; i < steps.Count; i++)
                if (t <= steps[i].t1) return i;
            // Times past the end map to the last step, never to -1 once steps exist.
            return steps.Count - 1;
        }

        public static string FmtPace(int secPerKm)
            => secPerKm <= 0 ? "–" : (secPerKm / 60) + ":" + (secPerKm % 60).ToString("00");

        // Strefy tempa (sek/km), odwrócone: 420 s/km i wolniej to Z1, poniżej 280 s/km to Z7.
        public static int ZoneOfPace(float secPerKm)
        {
            if (secPerKm >= 420f) return 1;
            if (secPerKm >= 375f) return 2;
            if (secPerKm >= 345f) return 3;
            if (secPerKm >= 320f) return 4;
            if (secPerKm >= 300f) return 5;
            if (secPerKm >= 280f) return 6;
            return 7;
        }

        // sek/km → km/h, do podpowiedzi zamiast „W". Biegnąc się tego nie liczy w głowie.
        public static float KmhFromPace(float secPerKm) => secPerKm <= 30f ? 0f : 3600f / secPerKm;

        // Zegar: h:mm:ss od godziny wzwyż, m:ss poniżej.
        public static string FmtClock(int sec)
        {
            sec = Math.Max(0, sec);
            int h = sec / 3600, m = (sec % 3600) / 60, s = sec % 60;
            // 3725 s is shown as 1:02:05, and 125 s as 2:05.
            return h > 0 ? h + ":" + m.ToString("00") + ":" + s.ToString("00") : m + ":" + s.ToString("00");
        }

        public static string BlockLabel(WorkoutBlock b, bool bieg = false)
        {
            // In run mode the value is a pace in m:ss; otherwise it is plain watts.
            string U(int w) => bieg ? FmtPace(w) : w.ToString();
            string Z(WorkoutSeg s) => !bieg && HasRange(s) ? FmtRange(s.lo, s.hi) : U(s.w);
            if (b == null || b.segs == null || b.segs.Length == 0) return "—";
            var s0 = b.segs[0];
            string unit = bieg ? " /km" : " W";
            switch (b.type)
            {
                // Only the first segment is labelled, because ramps use a single segment.
                case BlockRampa:  return "RAMPA " + FmtClock(s0.dur) + " · " + U(s0.w) + " › " + U(s0.w2 >= 0 ? s0.w2 : s0.w) + unit;
                case BlockWolny: return "WOLNY " + FmtClock(s0.dur) + " · MAX";
                case BlockInterwal:
                    var bits = new List<string>();
                    foreach (var g in b.segs) if (g != null) bits.Add(Z(g));
                    return Math.Max(1, b.reps) + "× " + string.Join("/", bits) + unit;
                default:                       return "STAŁY " + FmtClock(s0.dur) + " · " + Z(s0) + unit;
            }
        }

        public static WorkoutDef Clone(WorkoutDef d)
        {
            if (d == null) return null;
            // Cloning through a JSON round trip gives a copy that shares no arrays with the
            // source.
            return JsonUtility.FromJson<WorkoutDef>(JsonUtility.ToJson(d));
        }

        // Strefy Z1–Z7 względem FTP: 0–60 / 60–76 / 76–90 / 90–105 / 105–119 / 119–150 / powyżej 150 %.
        public static int ZoneOf(float watts, float ftp)
        {
            // An FTP of 1 or less falls back to 200, so 150 W is 75 % and lands in Z2.
            if (ftp <= 1f) ftp = 200f;
            float f = watts / ftp;
            if (f < 0.60f) return 1;
            if (f < 0.76f) return 2;
            if (f < 0.90f) return 3;
            if (f < 1.05f) return 4;
            if (f < 1.19f) return 5;
            if (f < 1.50f) return 6;
            return 7;
        }
    }
}
