using System;
using System.Collections.Generic;
using UnityEngine;

namespace GarvoRia
{
    // Stan treningu w toku (statyczna klasa): uzbrojony plan, mnożnik intensywności,
    // „Jedź dalej" i pominięte odcinki.
    public static class WorkoutRun
    {
        static List<WorkoutStep> steps;

        // Mnożnik intensywności ±50 %, krok 1 %. Skaluje wyłącznie cel wysyłany do ergometru;
        // w biegu tempo (sek/km) dzieli się przez mnożnik.
        public const float IntensityMin = 0.5f, IntensityMax = 1.5f, IntensityStep = 0.01f;

        public static WorkoutDef Pending { get; private set; }
        public static float Intensity { get; private set; } = 1f;
        // Mnożnik zamrożony dla odcinków już zjechanych; aktualny odcinek bierze bieżący.
        static float[] frozen;

        public static event Action IntensityChanged;
        public static float TotalSec { get; private set; }

        // Trening uzbrojony i niepusty.
        public static bool Active => Pending != null && TotalSec > 0f;
        // „Jedź dalej" po końcu treningu — trzyma cel ostatniego odcinka.
        public static bool Extended { get; private set; }
        public static string Name => Pending != null ? Pending.name : "";
        public static int StepCount => steps != null ? steps.Count : 0;

        // Trening biegowy trzyma wartość odcinka jako sek/km, rower jako W —
        // ten sam `w`, dwa sporty.
        public static bool Bieg => Pending != null && Pending.sport == "run";
        public static int IntensityPct => Mathf.RoundToInt(Intensity * 100f);
        public static System.Collections.Generic.IReadOnlyList<WorkoutStep> Steps => steps;

        // Łączny czas pominiętych odcinków (POMIŃ); zerowany przy Arm i Disarm.
        public static float Skipped { get; private set; }

        // Zegar treningu (wt, TargetAt, liczniki) = zegar licznika + łączny przeskok.
        public static float Clock(float activeT) => activeT + Skipped;

        /// <summary>
        /// Step indices refer to the list from the latest Arm and are cleared on every Arm and
        /// Disarm.
        /// </summary>
        public static bool IsSkippedStep(int i) => skippedSteps.Contains(i);

        public static bool IsSkippedAt(float wt)
        {
            for (int i = 0; i < skippedRanges.Count; i++)
                if (wt >= skippedRanges[i].x && wt < skippedRanges[i].y) return true;
            return false;
        }

        // Pomijać można tylko w toku treningu — nie po „Jedź dalej" i nie w teście FTP.
        public static bool CanSkip => Active && !Extended && !FtpTestRun.Active && steps != null && steps.Count > 0;

        // POMIŃ odcinek: skok do końca bieżącego odcinka (albo następnego, gdy do końca zostało
        // mniej niż sekunda). Zwraca długość przeskoku w sekundach, 0 gdy nic nie pominięto.
        public static float SkipStep(float activeT)
        {
            if (!CanSkip) return 0f;
            float t = Clock(Mathf.Max(0f, activeT));
            if (t >= TotalSec) return 0f;
            int idx = WorkoutMath.StepIndexAt(steps, t);
            if (idx < 0) return 0f;
            // With less than a second left, the skip goes to the end of the next step instead, so
            // a press right at a boundary still skips something.
            if (steps[idx].t1 - t < 1.0f && idx + 1 < steps.Count) idx++;
            // The extra 0.05 s lands the clock inside the following step, because a boundary time
            // still resolves to the earlier step.
            float end = steps[idx].t1 + 0.05f;
            float d = end - t;
            if (d <= 0f) return 0f;
            Skipped += d;
            skippedSteps.Add(idx);
            skippedRanges.Add(new Vector2(Mathf.Max(t, steps[idx].t0), end));
            // Every step up to and including the skipped one keeps the multiplier that was in
            // force at the time of the skip.
            NoteIndex(idx + 1);
            Debug.Log($"[trening] POMIŃ: odcinek {idx + 1}/{steps.Count}, przeskok {d:F1} s (razem {Skipped:F1} s)");
            return d;
        }

        static readonly List<Vector2> skippedRanges = new List<Vector2>();
        static readonly System.Collections.Generic.HashSet<int> skippedSteps = new System.Collections.Generic.HashSet<int>();

        public static void Arm(WorkoutDef def)
        {
            Pending = def;
            steps = WorkoutMath.Flatten(def);
            TotalSec = WorkoutMath.TotalSec(def);
            // Arming always resets the intensity to 100 % and clears frozen multipliers from any
            // earlier workout.
            Intensity = 1f; frozen = null;
            Extended = false;
            ResetSkips();
            Debug.Log($"[trening] uzbrojony: „{Name}\" — {steps.Count} kroków, {WorkoutMath.FmtClock((int)TotalSec)}");
        }

        public static void Disarm()
        {
            if (Pending != null) Debug.Log($"[trening] rozbrojony");
            Pending = null; steps = null; TotalSec = 0f;
            Intensity = 1f; frozen = null;
            Extended = false;
            ResetSkips();
        }

        static void ResetSkips()
        {
            Skipped = 0f;
            skippedRanges.Clear();
            skippedSteps.Clear();
        }

        // Po końcu treningu: jedź dalej z celem ostatniego odcinka.
        public static void Extend()
        {
            if (Pending == null || Extended) return;
            Extended = true;
            // Target and scaling beyond TotalSec use the current multiplier.
            Debug.Log($"[trening] JEDŹ DALEJ po treningu — ERG z celem ostatniego odcinka ({Scaled(TargetAt(TotalSec + 1f))} W)");
        }

        static float Zastosuj(float cel, float k)
            => Bieg ? (cel > 0f && k > 0f ? cel / k : 0f) : cel * k;

        public static void SetIntensity(float k)
        {
            // Snaps to 1 % steps and clamps to 50–150 %; for example 1.234 becomes 1.23.
            float v = Mathf.Clamp(Mathf.Round(k / IntensityStep) * IntensityStep, IntensityMin, IntensityMax);
            // Changes smaller than the step raise no event.
            if (Mathf.Abs(v - Intensity) < 0.001f) return;
            Intensity = v;
            Debug.Log("[trening] intensywność " + IntensityPct + " %");
            IntensityChanged?.Invoke();
        }

        public static void NudgeIntensity(int dir) => SetIntensity(Intensity + dir * IntensityStep);

        public static int Scaled(float watts)
            => Mathf.Max(0, Mathf.RoundToInt(Zastosuj(watts, Intensity)));

        // Mnożnik odcinka: zamrożony, jeśli odcinek już zjechany, inaczej bieżący.
        public static float IntensityFor(int i)
            => frozen != null && i >= 0 && i < frozen.Length && frozen[i] > 0f ? frozen[i] : Intensity;

        public static int Scaled(float watts, int stepIndex)
            => Mathf.Max(0, Mathf.RoundToInt(Zastosuj(watts, IntensityFor(stepIndex))));

        // Zamraża bieżący mnożnik dla wszystkich odcinków przed idx, które go jeszcze nie mają.
        public static void NoteIndex(int idx)
        {
            if (steps == null) return;
            // The array is rebuilt whenever the step count changes, which discards earlier frozen
            // values.
            if (frozen == null || frozen.Length != steps.Count) frozen = new float[steps.Count];
            for (int i = 0; i < idx && i < frozen.Length; i++)
                if (frozen[i] <= 0f) frozen[i] = Intensity;
        }

        public static int StepIndexAt(float t) => WorkoutMath.StepIndexAt(steps, t);

        // Cel w chwili t z mnożnikiem tego odcinka; po końcu treningu z bieżącym mnożnikiem.
        public static float TargetAt(float t)
        {
            if (steps == null) return 0f;
            // After the end the current multiplier applies, so Jedź dalej follows live
            // adjustments.
            return Zastosuj(WorkoutMath.TargetAt(steps, t), t > TotalSec ? Intensity : IntensityFor(StepIndexAt(t)));
        }

        // Granice zakresu mocy w chwili t, skalowane tak samo jak cel. Brak dla biegu,
        // pauzy i po „Jedź dalej".
        public static bool RangeAt(float t, out int lo, out int hi)
        {
            lo = hi = -1;
            if (steps == null || steps.Count == 0 || Bieg || Extended || t > TotalSec) return false;
            int i = StepIndexAt(t);
            var s = Step(i);
            if (s == null || s.free || !s.Zakres) return false;
            lo = Scaled(s.lo, i); hi = Scaled(s.hi, i);
            // Scaling can collapse a range; for example, rounding can make lo equal hi, and then
            // no range is reported.
            return lo > 0 && hi > lo;
        }

        public static WorkoutStep Step(int i)
            => steps != null && i >= 0 && i < steps.Count ? steps[i] : null;

        public static bool StepAt(float t, out WorkoutStep cur, out WorkoutStep next, out int idx)
        {
            cur = null; next = null; idx = -1;
            if (steps == null || steps.Count == 0) return false;
            idx = WorkoutMath.StepIndexAt(steps, t);
            // This line only guards against a -1 index; with a non-empty list, StepIndexAt never
            // returns a negative value.
            if (idx < 0) idx = 0;
            cur = steps[idx];
            next = idx + 1 < steps.Count ? steps[idx + 1] : null;
            return true;
        }
    }
}
