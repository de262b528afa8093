/*
 * Drives the older workout panel and exposes workout state to the newer HUD through the N-prefixed
 * properties. Bridge events feed it: telemetry sets the workout clock and power (the 3 s value
 * when available), ERG messages set ErgWlaczony, and a result resets everything. Update shows the
 * panel only while a workout runs and the new HUD is inactive, and Odswiez redraws the step text,
 * intensity, power bar and advice every frame. Buttons nudge intensity, flip the ERG ride option
 * and skip the current step, all through WorkoutRun and RideOptions.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GarvoRia
{
    /// <summary>
    /// Panel treningu na HudCanvas (stary HUD; nowy czyta z niego stan przez pola N…): zegar treningu
    /// z telemetrii, cel bieżącego odcinka (W albo tempo), pasek mocy względem celu, podpowiedź
    /// (ZWIĘKSZ/ZMNIEJSZ WATY, TRZYMAJ CEL, ERG), intensywność ±, ERG i POMIŃ.
    /// </summary>
    public class WorkoutHud : MonoBehaviour
    {
        /// <summary>
        /// Last awakened instance; cleared only by that same instance's OnDestroy.
        /// </summary>
        public static WorkoutHud Instance { get; private set; }
        /// <summary>ERG trzyma teraz cel treningu (ostatni stan ergstate z panelu).</summary>
        public static bool ErgWlaczony { get; private set; }

        public RectTransform TargetBarRt, TargetTextRt, IntensityRt;
        public TMP_Text targetText, stepText, intensityText;
        public Image targetFill;
        GameObject panel;

        BridgeClient bridge;
        /// <summary>
        /// zegar is workout time in seconds; moc is the last power reading in watts.
        /// </summary>
        float zegar, moc;
        bool telemetria, bezErgNotka;

        // ——— stan dla nowego HUD-u ———
        public float NZegar => zegar;
        /// <summary>
        /// Free only for a free step before the plan is extended; once extended, never free.
        /// </summary>
        public bool NWolny { get { WorkoutRun.StepAt(zegar, out var s, out _, out _); return s != null && s.free && !WorkoutRun.Extended; } }
        public int NCelW => Mathf.RoundToInt(WorkoutRun.TargetAt(zegar));
        /// <summary>
        /// -1 when the current step has no range.
        /// </summary>
        public int NCelLo { get { return WorkoutRun.RangeAt(zegar, out int lo, out _) ? lo : -1; } }
        public int NCelHi { get { return WorkoutRun.RangeAt(zegar, out _, out int hi) ? hi : -1; } }
        /// <summary>
        /// Priority: MAX for free steps, pace when running, a watt range when one exists, otherwise
        /// the single target.
        /// </summary>
        public string NCel => NWolny ? "MAX" : WorkoutRun.Bieg ? WorkoutMath.FmtPace(Mathf.RoundToInt(WorkoutRun.TargetAt(zegar)))
            : NCelLo > 0 ? WorkoutMath.FmtRange(NCelLo, NCelHi) : NCelW.ToString();
        public string NCelJedn => NWolny ? "" : WorkoutRun.Bieg ? "/KM" : "W";
        /// <summary>
        /// Remaining seconds are rounded up, so 0.2 s left still shows one second.
        /// </summary>
        public string NZostalo => WorkoutMath.FmtClock(Mathf.CeilToInt(Zostalo(out _)));
        /// <summary>
        /// Fraction of the step left: a step from 0 to 300 s at clock 120 gives 180/300 = 0.6; 0
        /// when there is no step.
        /// </summary>
        public float NZostaloUlamek { get { float z = Zostalo(out float dl); return dl > 0f ? z / dl : 0f; } }
        public bool NPominMozna => WorkoutRun.CanSkip;
        /// <summary>
        /// Never when running; with no bridge it is allowed, otherwise only when the trainer does
        /// not report "no".
        /// </summary>
        public bool NErgMozna => !WorkoutRun.Bieg && (bridge == null || bridge.TrainerErg != "no");
        public bool NErgOn => RideOptions.Active.Erg;

        float Zostalo(out float dlugosc)
        {
            dlugosc = 0f;
            // No remaining time once the plan is extended or when no step covers the clock.
            if (WorkoutRun.Extended || !WorkoutRun.StepAt(zegar, out var s, out _, out _)) return 0f;
            dlugosc = s.t1 - s.t0;
            // Clamped so a clock outside the step yields at most its length and at least 0.
            return Mathf.Clamp(s.t1 - zegar, 0f, dlugosc);
        }

        /// <summary>Nazwa odcinka na karcie nowego HUD-u: rodzaj bloku, z numerem odcinka.</summary>
        public static string NNazwaKroku(int stepIndex, WorkoutStep s)
        {
            if (s == null) return "";
            // Order matters: free beats ramp (wA differs from wB), ramp beats range, and
            // everything else is steady.
            string n = s.free ? "WOLNY" : s.wA != s.wB ? "RAMPA" : s.Zakres ? "ZAKRES" : "STAŁY";
            if (FtpTestRun.Active) n = s.free ? "20 MIN NA MAKSA" : "TEST FTP";
            // The index is shown 1-based: stepIndex 2 of 5 steps reads 3/5.
            return n + " · " + (stepIndex + 1) + "/" + WorkoutRun.StepCount;
        }

        void Awake()
        {
            Instance = this;
            // The panel is built in code only when no bar was assigned in the inspector.
            if (TargetBarRt == null) Zbuduj();
        }

        void OnDestroy() { if (Instance == this) Instance = null; }

        void OnEnable()
        {
            // The bridge is looked up once, inactive objects included; without one the panel still
            // shows targets.
            if (bridge == null) bridge = FindFirstObjectByType<BridgeClient>(FindObjectsInactive.Include);
            if (bridge == null) return;
            // Removing before adding keeps exactly one subscription across repeated enables.
            bridge.OnTelemetry -= OnTele; bridge.OnTelemetry += OnTele;
            bridge.OnErgState -= OnErg; bridge.OnErgState += OnErg;
            bridge.OnResult -= OnResult; bridge.OnResult += OnResult;
        }

        void OnDisable()
        {
            if (bridge == null) return;
            bridge.OnTelemetry -= OnTele;
            bridge.OnErgState -= OnErg;
            bridge.OnResult -= OnResult;
        }

        void OnTele(BridgeMsg m)
        {
            if (m == null || !WorkoutRun.Active) return;
            // Negative telemetry time is clamped to 0 before it is converted to workout clock.
            zegar = WorkoutRun.Clock(Mathf.Max(0f, m.t));
            // The 3 s power is preferred when positive; otherwise the instantaneous reading is
            // used.
            moc = m.power3s > 0f ? m.power3s : m.power;
            telemetria = true;
            // Koniec planu: jedziesz dalej z celem ostatniego odcinka.
            if (zegar > WorkoutRun.TotalSec && !WorkoutRun.Extended && !FtpTestRun.Active) WorkoutRun.Extend();
        }

        void OnErg(BridgeMsg m) { if (m != null) ErgWlaczony = m.on; }
        /// <summary>
        /// A result ends the ride state: ERG off, no telemetry, clock back to 0.
        /// </summary>
        void OnResult(BridgeMsg m) { ErgWlaczony = false; telemetria = false; zegar = 0f; }

        void Zbuduj()
        {
            panel = EventUi.Card(transform, "WorkoutPanel", new Color(HudSkin.Navy.r, HudSkin.Navy.g, HudSkin.Navy.b, 0.86f)).rectTransform.gameObject;
            var p = (RectTransform)panel.transform;
            // 640×132 panel, centred horizontally and 70 px below the top.
            EventUi.Place(p, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -70f), new Vector2(640f, 132f));
            stepText = EventUi.Text(p, "Step", "", 15f, HudSkin.Text2, UiRuntimeFonts.Bold);
            EventUi.TopLeft(stepText.rectTransform, 18f, 10f, 604f, 22f);
            TargetBarRt = EventUi.Fill(p, "TargetBar", HudSkin.Navy3).rectTransform;
            EventUi.TopLeft(TargetBarRt, 18f, 38f, 604f, 14f);
            targetFill = EventUi.Fill(TargetBarRt, "Fill", HudSkin.Lime);
            // The fill width is driven only by anchorMax.x in Odswiez; a zero sizeDelta makes it
            // exactly that fraction of the bar.
            targetFill.rectTransform.anchorMin = Vector2.zero; targetFill.rectTransform.anchorMax = new Vector2(0f, 1f);
            targetFill.rectTransform.pivot = new Vector2(0f, 0.5f); targetFill.rectTransform.sizeDelta = Vector2.zero;
            targetText = EventUi.Text(p, "TargetText", "", 20f, HudSkin.TextHi, UiRuntimeFonts.Bold, TextAlignmentOptions.Left);
            TargetTextRt = targetText.rectTransform;
            EventUi.TopLeft(TargetTextRt, 18f, 58f, 604f, 28f);
            IntensityRt = EventUi.Rect("Intensity", p);
            EventUi.TopLeft(IntensityRt, 18f, 92f, 604f, 32f);
            void B(string n, string l, UnityEngine.Events.UnityAction a, float x, float w)
            {
                var b = EventUi.Button(IntensityRt, n, l, EventUi.BtnStyle.Ghost, a, out _, 14f);
                EventUi.TopLeft((RectTransform)b.transform, x, 0f, w, 32f);
            }
            B("Minus", "−", UiIntensityDown, 0f, 40f);
            intensityText = EventUi.Text(IntensityRt, "Pct", "", 16f, HudSkin.TextHi, UiRuntimeFonts.Bold, TextAlignmentOptions.Center);
            EventUi.TopLeft(intensityText.rectTransform, 44f, 0f, 110f, 32f);
            B("Plus", "+", UiIntensityUp, 158f, 40f);
            B("Erg", "ERG", UiToggleErg, 330f, 120f);
            B("Skip", "POMIŃ", UiSkipStep, 464f, 140f);
            // Hidden until Update sees an active workout.
            panel.SetActive(false);
        }

        void Update()
        {
            if (panel == null) return;
            // Odswiez still runs while the panel is hidden.
            bool on = WorkoutRun.Active && !HudNowy.Aktywny;
            if (panel.activeSelf != on) panel.SetActive(on);
            if (WorkoutRun.Active) Odswiez();
        }

        void Odswiez()
        {
            bool bieg = WorkoutRun.Bieg, wolny = NWolny;
            int cel = NCelW;
            int idx = WorkoutRun.StepIndexAt(zegar);
            if (stepText != null)
                stepText.text = (WorkoutRun.Extended ? "PO TRENINGU · JEDŹ DALEJ" : NNazwaKroku(idx, WorkoutRun.Step(idx)) + " · ZOSTAŁO " + NZostalo)
                    + "   CEL " + NCel + (NCelJedn.Length > 0 ? " " + NCelJedn.ToLowerInvariant() : "");
            if (intensityText != null) intensityText.text = WorkoutRun.IntensityPct + " %";
            if (targetFill != null)
            {
                // The bar is full at 150% of target: a 200 W target at 150 W gives 0.5. It stays
                // empty for free steps, running or no target.
                float u = wolny || cel <= 0 || bieg ? 0f : Mathf.Clamp01(moc / (cel * 1.5f));
                targetFill.rectTransform.anchorMax = new Vector2(u, 1f);
                // Lime within max(10 W, 5%) of target, which is ±10 W at 200 W and ±15 W at 300 W;
                // red otherwise.
                targetFill.color = Mathf.Abs(moc - cel) <= Mathf.Max(10f, cel * 0.05f) ? HudSkin.Lime : HudSkin.Red;
            }
            if (targetText == null) return;
            string t; Color k = HudSkin.TextHi;
            // The first matching message wins: no-ERG warning, free step, running pace, ERG
            // holding, no telemetry yet, then advice from the hold band.
            if (bezErgNotka && !NErgOn) { t = "TRENING BEZ ERG — TRZYMAJ CEL SAM"; k = HudSkin.Red; }
            else if (wolny) t = "WOLNY ODCINEK — JEDŹ NA MAKSA";
            else if (bieg) t = "TEMPO " + NCel + " /KM";
            else if (NErgOn && NErgMozna) t = "ERG · TRENAŻER TRZYMA " + cel + " W";
            else if (!telemetria) t = "TRZYMAJ CEL " + cel + " W";
            else
            {
                WorkoutMath.HoldBand(cel, NCelLo, NCelHi, out float lo, out float hi);
                // Below lo the text asks for the missing watts (lo 190 at 170 W shows +20 W);
                // above hi it shows the excess.
                t = moc < lo ? "ZWIĘKSZ WATY (+" + Mathf.RoundToInt(lo - moc) + " W)" : moc > hi ? "ZMNIEJSZ WATY (−" + Mathf.RoundToInt(moc - hi) + " W)" : "TRZYMAJ CEL " + cel + " W";
            }
            targetText.text = t;
            targetText.color = k;
        }

        public void UiIntensityUp() => WorkoutRun.NudgeIntensity(1);
        public void UiIntensityDown() => WorkoutRun.NudgeIntensity(-1);

        /// <summary>ERG WŁ./WYŁ.: opcja jazdy, z której mostek liczy cele dla trenażera.</summary>
        public void UiToggleErg()
        {
            if (!NErgMozna) return;
            var ro = RideOptions.Active;
            ro.Erg = !ro.Erg;
            // The toggle takes effect through RideOptions.SetActive.
            RideOptions.SetActive(ro);
            Debug.Log("[trening] ERG " + (ro.Erg ? "włączony" : "wyłączony"));
        }

        /// <summary>POMIŃ: koniec bieżącego odcinka (zegar treningu przeskakuje).</summary>
        public void UiSkipStep()
        {
            // Clock minus the time already skipped goes to SkipStep, and the clock is recomputed
            // only when SkipStep returns a positive value.
            float aktywny = Mathf.Max(0f, zegar - WorkoutRun.Skipped);
            if (WorkoutRun.SkipStep(aktywny) > 0f) zegar = WorkoutRun.Clock(aktywny);
        }

        public void DebugPreview(float workoutSec, float watts, bool erg)
        {
            zegar = workoutSec; moc = watts; telemetria = true;
            var ro = RideOptions.Active;
            // The ride option is changed only when it differs, which avoids a needless SetActive.
            if (ro.Erg != erg) { ro.Erg = erg; RideOptions.SetActive(ro); }
            ErgWlaczony = erg;
            if (panel != null) panel.SetActive(!HudNowy.Aktywny);
            Odswiez();
        }

        public void DebugNoErgNote()
        {
            // Sticky: once set, the warning shows whenever ERG is off.
            bezErgNotka = true;
            Odswiez();
        }
    }
}
