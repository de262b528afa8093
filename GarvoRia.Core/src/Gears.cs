using System;

namespace GarvoRia.Core
{
    /// <summary>Przełożenia: poziomy reakcji i kroku biegu, zaokrąglanie jak w panelu (JS).</summary>
    public static class Gears
    {
        public static readonly string[] GEAR_STEP_NAMES = { "STAŁY", "MAŁY", "ŚREDNI", "DUŻY" };

        // Z konfiguracji (ctrl_level_*): trenażery sterowane poziomem.
        public static string ExtraLevelBikeNames = "";
        public static double LevelBaseFrac = 0.30;
        public static double LevelPctSpan = 25.0;

        /// <summary>Math.round z JavaScriptu: połówki w stronę +∞ (-2.5 → -2).</summary>
        public static double JsRound(double v)
        {
            double f = Math.Floor(v);
            return v - f >= 0.5 ? f + 1 : f;
        }

        public static int ClampDiffPct(int pct) => Clamp(pct, 0, 150);
        public static int ClampGearFastLevel(int level) => Clamp(level, 0, 2);
        public static int ClampGearStepLevel(int level) => Clamp(level, 0, 3);
        public static double ClampGearFastK(double k) => double.IsNaN(k) ? 1 : Math.Min(3, Math.Max(0.5, k));
        public static int ClampGearFastMs(int ms) => Clamp(ms, 200, 5000);

        /// <summary>Procent oporu na bieg dla poziomu 1..3 (domyślnie 6, 10, 15); poziom 0 nie ma kroku.</summary>
        public static double ClampGearStepPct(double pct, int level)
        {
            switch (ClampGearStepLevel(level))
            {
                case 1: return double.IsNaN(pct) ? 6 : Math.Min(9, Math.Max(3, pct));
                case 2: return double.IsNaN(pct) ? 10 : Math.Min(14, Math.Max(6, pct));
                case 3: return double.IsNaN(pct) ? 15 : Math.Min(25, Math.Max(10, pct));
                default: return 0;
            }
        }

        private static int Clamp(int v, int lo, int hi) => v < lo ? lo : (v > hi ? hi : v);
    }
}
