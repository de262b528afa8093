using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GarvoRia
{
    /// <summary>
    /// Rolling graph around the current position, rendered into a RawImage: last <see cref="backMin"/> minutes
    /// behind the rider and the next <see cref="aheadMin"/> minutes ahead at the current pace. In workout mode the
    /// axis spans all workout blocks instead, and the blocks are drawn under the power/HR lines.
    ///
    /// Power (or running speed) and heart rate are sampled once per second; the texture is redrawn at most 2×/s.
    ///
    /// The elevation profile comes from the shared road path of the HUD (hud.path); ahead of the rider it is
    /// extrapolated at the current speed.
    /// </summary>
    public class LiveGraph : MonoBehaviour
    {
        public BridgeClient bridge;
        public RawImage image;
        public TMP_Text[] axisTexts;

        public int width = 1024;
        public int height = 150;
        [Tooltip("FTP do kolorów stref (spójne z HUD)")]
        public float ftp = 200f;
        [Tooltip("Pełna wysokość linii mocy = ftp × ta wartość")]
        public float maxPowerScale = 1.6f;

        [Header("Okno czasu (Jan 2026-09-04)")]
        [Tooltip("Ile minut jazdy ZA kolarzem widać na wykresie")]
        public float backMin = 10f;
        [Tooltip("Ile minut PRZED kolarzem (profil drogi wg obecnego tempa)")]
        public float aheadMin = 10f;
        [Tooltip("Grubość linii mocy/tętna [px tekstury] — 2 było nieczytelne z roweru")]
        public int lineThick = 3;
        [Tooltip("Profil wysokości drogi pod oknem (tył: przejechane, przód: v × czas)")]
        public bool showElevation = true;
        [Tooltip("Tętno na pełnej wysokości wykresu [bpm]")]
        public float hrMax = 220f;

        private readonly List<Sample> samples = new List<Sample>(14400);
        private int curSec = -1;
        private float avgLastT = -1f;
        private float lastApply = -99f;

        // Re-draw the axis only when the window changes (2026-09-04)
        private float axisBack = -1f;
        private float axisAhead = -1f;
        private float axisSecShown = -1f;

        // Running mode: average speed for the tempo legend, and the power legend's unit/icon swapped for tempo.
        private float avgVSum;
        private TMP_Text legPwUnit;
        private RectTransform legPwIco;
        private string legPwUnitOrig;
        private bool biegLblTried;
        public const float RunScaleKmh = 20f;   // running: full graph height = 20 km/h (3:00 /km)
        private const byte FillAlpha = 70;      // zone fill alpha in the time-window mode
        public static readonly Color32[] ZoneColors = {
            new Color32(0x9E, 0xA3, 0xA8, 0xFF),
            new Color32(0x3B, 0x82, 0xF6, 0xFF),
            new Color32(0x22, 0xC5, 0x5E, 0xFF),
            new Color32(0xEA, 0xB3, 0x08, 0xFF),
            new Color32(0xF9, 0x73, 0x16, 0xFF),
            new Color32(0xEF, 0x44, 0x44, 0xFF),
        };
        private static readonly Color32 HrColor = new Color32(0xFD, 0x2F, 0x5A, 0xFF);
        private static readonly Color32 PwColor = new Color32(0x2D, 0x7D, 0xF6, 0xFF);
        private static readonly Color32 PwLineWo = new Color32(0xFF, 0xFF, 0xFF, 0x96); // biała linia mocy w trybie bloczków
        private static readonly Color32 ElevColor = new Color32(255, 255, 255, 64);
        private static readonly Color32 ElevAheadColor = new Color32(0xCA, 0xF6, 0x03, 56);
        private static readonly Color32 ElevWoColor = new Color32(255, 255, 255, 70);
        private static readonly Color32 BlockTodo = new Color32(0x07, 0x5C, 0xFD, 0x96);   // do zrobienia: brand blue
        private static readonly Color32 BlockDone = new Color32(0xCE, 0xF7, 0x14, 0xD7);   // zrobione
        private static readonly Color32 BlockFree = new Color32(210, 210, 210, 60);        // wolny bloczek
        private static readonly Color32 BlockSkip = new Color32(150, 158, 170, 95);        // SKIP_ZONY: bloczek "zjedzony"
        private static readonly Color32 Transparent = new Color32(0, 0, 0, 0);
        public static readonly string[] RunZoneNames = { "> 7:30 /km", "7:30–6:00", "6:00–5:00", "5:00–4:30", "4:30–4:00", "< 4:00 /km" };

        /// <summary>TRYB WOLNEJ JAZDY: aktywny tylko razem z blokami —
        /// bez bloczków wykres działa jak zawsze.</summary>
        public bool WorkoutMode => WorkoutRun.Active && WorkoutRun.TotalSec > 0f;

        /// <summary>Oś X trybu bloczków: całość bloczków, a po przedłużeniu (WorkoutRun.Extended) co najmniej
        /// 60 s za bieżącą sekundą, żeby kolarz nie zjeżdżał z osi.</summary>
        private float AxisSec => !WorkoutRun.Extended ? WorkoutRun.TotalSec : Mathf.Max(WorkoutRun.TotalSec, woNow + 60f);
        /// <summary>Bieżąca efektywna sekunda bloczków (WorkoutRun.Clock) — o nią wjeżdża kolarz.</summary>
        private float woNow;
        /// <summary>Sekundy rozdane przez SKIP_ZONY (WorkoutRun.Skipped).</summary>
        private float secSkip;

        // znacznik: tryb bloczków — pozycja kolarza na osi bloczków (wjeżdża od lewej);
        // tryb okna — backMin / (backMin + aheadMin)
        public float MarkerFrac =>
            WorkoutMode ? Mathf.Clamp01(woNow / Mathf.Max(1f, AxisSec))
          : backMin / Mathf.Max(0.1f, backMin + aheadMin);

        public TMP_Text legendHrText;
        public TMP_Text legendPwText;
        public HudV3Controller hud;          // profil wysokości — ta sama droga co ghost (2026-10-02)
        private bool haveTel;
        private float tNow, dNow, vNow;

        private TMP_Text legendCadText;      // średnia kadencja, obok SR. MOC (2026-09-14)
        private RectTransform legCadNum;
        private RectTransform legCadUnit;
        private bool legCadTried;

        /// <summary>Power zone from the share of FTP: &lt;55%, &lt;75%, &lt;90%, &lt;105%, &lt;120%, above.</summary>
        public static int ZoneIndex(float watts, float ftpW)
        {
            // The FTP is floored at 1 W so that a zero or negative FTP cannot divide by zero.
            // Example: 180 W at FTP 200 is a share of 0.9, which gives zone 3.
            float share = watts / Mathf.Max(1f, ftpW);
            if (share < 0.55f) return 0;
            if (share < 0.75f) return 1;
            if (share < 0.9f) return 2;
            if (share < 1.05f) return 3;
            if (share < 1.2f) return 4;
            return 5;
        }

        /// <summary>(2026-09-14) Average cadence legend: a number/unit pair cloned once from the power legend pair
        /// (LegPw / LegPwU) and placed one legend row further; its layout and look are re-copied on every telemetry
        /// tick (see SyncCadLegend).</summary>
        private void EnsureCadLegend()
        {
            // Runs once only. legCadTried stays set even when the LegPwU sibling is missing, so
            // the clone is never retried.
            if (legendCadText != null || legCadTried || legendPwText == null) return;
            legCadTried = true;
            RectTransform pw = legendPwText.rectTransform;
            Transform parent = pw.parent;
            // (GameObject.Find doesn't see inactive objects, so the sibling is looked up under the parent.)
            RectTransform pwUnit = parent != null ? parent.Find("LegPwU") as RectTransform : null;
            if (parent == null || pwUnit == null) return;
            GameObject numberObj = Instantiate(pw.gameObject, parent);
            numberObj.name = "LegCad";
            GameObject appendObj = Instantiate(pwUnit.gameObject, parent);
            appendObj.name = "LegCadU";
            legCadNum = (RectTransform)numberObj.transform;
            legCadUnit = (RectTransform)appendObj.transform;
            legendCadText = numberObj.GetComponent<TMP_Text>();
            TMP_Text appendTT = appendObj.GetComponent<TMP_Text>();
            if (appendTT != null)
            {
                appendTT.text = bieg ? "ŚR. KADENCJA" : "ŚR. RPM";
                appendTT.textWrappingMode = TextWrappingModes.NoWrap;
                appendTT.overflowMode = TextOverflowModes.Overflow;
            }
            if (legendCadText != null) legendCadText.text = "–"; // no value yet
            SyncCadLegend();
        }
        /// <summary>Re-anchor the cadence pair one legend row past the power pair and copy the look of the live power
        /// pair (sizes may be auto-sized, so they are copied each time, never set by a literal here).</summary>
        private void SyncCadLegend()
        {
            if (legCadNum == null || legCadUnit == null || legendPwText == null || legendHrText == null) return;
            Transform parent = legCadNum.parent;
            RectTransform pwIco = parent != null ? parent.Find("LegPwIco") as RectTransform : null;
            RectTransform pwUnit = parent != null ? parent.Find("LegPwU") as RectTransform : null;
            if (pwUnit == null) return; // no wrapper to mirror — keep the current placement
            RectTransform pw = legendPwText.rectTransform;
            RectTransform hr = legendHrText.rectTransform;
            // The row pitch is taken as the offset from the HR number to the power number. The
            // cadence pair is placed one more pitch past the power pair.
            Vector2 stride = pw.anchoredPosition - hr.anchoredPosition; // the legend's own row pitch (HR → power)
            // The pitch may run along either axis: vertical rows move the pair by the whole stride, horizontal rows
            // move it along X only, less the power icon's offset from the power number.
            bool rowsAreV = Mathf.Abs(stride.y) > Mathf.Abs(stride.x);
            // With horizontal rows, the power icon's offset is taken off the shift. The cadence
            // pair has no icon, so it moves up into the space the icon would use.
            float leftRight = rowsAreV || pwIco == null ? 0f : pw.anchoredPosition.x - pwIco.anchoredPosition.x;
            Vector2 shift = rowsAreV ? stride : new Vector2(stride.x - leftRight, 0f);
            legCadNum.anchorMin = pw.anchorMin;
            legCadNum.anchorMax = pw.anchorMax;
            legCadNum.pivot = pw.pivot;
            legCadNum.sizeDelta = pw.sizeDelta;
            legCadNum.localScale = pw.localScale;
            legCadNum.anchoredPosition = pw.anchoredPosition + shift;
            // The unit follows the power unit's layout.
            legCadUnit.anchorMin = pwUnit.anchorMin;
            legCadUnit.anchorMax = pwUnit.anchorMax;
            legCadUnit.pivot = pwUnit.pivot;
            legCadUnit.sizeDelta = pwUnit.sizeDelta;
            legCadUnit.localScale = pwUnit.localScale;
            legCadUnit.anchoredPosition = pwUnit.anchoredPosition + shift;
            CopyLook(legendCadText, legendPwText);
            CopyLook(legCadUnit.GetComponent<TMP_Text>(), pwUnit.GetComponent<TMP_Text>());
        }
        /// <summary>Copy a text's auto-sizing, font sizes and alignment from another.</summary>
        private static void CopyLook(TMP_Text dst, TMP_Text src)
        {
            if (dst == null || src == null) return;
            if (dst.enableAutoSizing != src.enableAutoSizing) dst.enableAutoSizing = src.enableAutoSizing;
            if (Mathf.Abs(dst.fontSizeMin - src.fontSizeMin) > 0.01f) dst.fontSizeMin = src.fontSizeMin;
            if (Mathf.Abs(dst.fontSizeMax - src.fontSizeMax) > 0.01f) dst.fontSizeMax = src.fontSizeMax;
            if (!src.enableAutoSizing && Mathf.Abs(dst.fontSize - src.fontSize) > 0.01f) dst.fontSize = src.fontSize;
            if (dst.alignment != src.alignment) dst.alignment = src.alignment;
        }

        private void Awake()
        {
            // The texture and pixel buffer use width and height only once, here. Changing those
            // fields after Awake does not resize either of them.
            tex = new Texture2D(width, height, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            px = new Color32[width * height];
            for (int i = 0; i < px.Length; i++) px[i] = Transparent;
            tex.SetPixels32(px);
            tex.Apply();
            if (image != null) image.texture = tex;
        }

        private void OnEnable() { if (bridge != null) bridge.OnTelemetry += OnTelemetry; }
        private void OnDisable() { if (bridge != null) bridge.OnTelemetry -= OnTelemetry; }

        /// <summary>2026-07-15: the strip follows the discipline. Running: the average
        /// tempo, the speed line scaled to 20 km/h and run zones in the rows the
        /// power zones would have used.</summary>
        private bool bieg;
        public bool Bieg => bieg;
        private void UstawTrybBiegu(bool on)
        {
            // Returns early only after the first lookup has been tried, so the very first call
            // always looks for the unit and icon siblings.
            if (on == bieg && biegLblTried) return;
            bieg = on;
            // First pass once the LegPw text is known: find its unit text and icon siblings.
            if (!biegLblTried && legendPwText != null)
            {
                biegLblTried = true;
                Transform par = legendPwText.rectTransform.parent;
                Transform hit = par != null ? par.Find("LegPwU") : null;
                legPwUnit = hit != null ? hit.GetComponent<TMP_Text>() : null;
                // The original unit text is saved once and restored when leaving running mode. If
                // there is no unit text, the fallback text is stored instead.
                legPwUnitOrig = legPwUnit != null ? legPwUnit.text : "ŚR. W";
                legPwIco = par != null ? par.Find("LegPwIco") as RectTransform : null;
            }
            if (legPwUnit != null) legPwUnit.text = bieg ? "ŚR. TEMPO" : legPwUnitOrig;
            // SetActive is called only when the icon's state really has to change.
            if (legPwIco != null && legPwIco.gameObject.activeSelf == bieg)
                legPwIco.gameObject.SetActive(!bieg); // no power icon while running
            TMP_Text cadU = legCadUnit != null ? legCadUnit.GetComponent<TMP_Text>() : null;
            if (cadU != null) { cadU.text = bieg ? "ŚR. KADENCJA" : "ŚR. RPM"; cadU.textWrappingMode = TextWrappingModes.NoWrap; cadU.overflowMode = TextOverflowModes.Overflow; }
            if (legPwUnit != null) { legPwUnit.textWrappingMode = TextWrappingModes.NoWrap; legPwUnit.overflowMode = TextOverflowModes.Overflow; }
            dirty = true;
        }
        /// <summary>
        /// Pixels per unit of value: the full height (height − 1) equals RunScaleKmh in running
        /// mode, or ftp × maxPowerScale when cycling. Example: 150 px, FTP 200, scale 1.6 gives
        /// 149/320 ≈ 0.466 px per W.
        /// </summary>
        private float ScaleP => (height - 1) / (bieg ? RunScaleKmh : Mathf.Max(1f, ftp * maxPowerScale));
        /// <summary>Six pace zones, bounded at 7:30, 6:00, 5:00, 4:30 and 4:00 /km (REBUILD_V2 2026-07-15).</summary>
        public static int RunZone(float kmh)
        {
            if (kmh < 8f) return 0;
            if (kmh < 10f) return 1;
            if (kmh < 12f) return 2;
            // 13.333333 km/h is a 4:30 /km pace (60 / 4.5).
            if (kmh < 13.333333f) return 3;
            if (kmh < 15f) return 4;
            return 5;
        }

        public void Clear()
        {
            samples.Clear(); curSec = -1; secPw = 0f; secHrSum = 0f; secD = 0f; secN = 0; secHrN = 0; tNow = 0f; dNow = 0f; vNow = 0f; haveTel = false;
            woNow = 0f; secSkip = 0f;
            avgSumDt = 0f; avgPwSum = 0f; avgHrSum = 0f; avgHrDt = 0f; avgLastT = -1f; avgVSum = 0f;
            avgCadSum = 0f; avgCadDt = 0f; // reset average cadence, no leftover value
            // Without a texture (before Awake) only the data is reset.
            if (tex == null) return;
            for (int i = 0; i < px.Length; i++) px[i] = Transparent;
            tex.SetPixels32(px); tex.Apply(); dirty = false;
        }

        private float secPw, secHrSum, secD;
        private int secN, secHrN;
        private Texture2D tex;
        private Color32[] px;
        private bool dirty;
        private float avgSumDt, avgPwSum, avgHrSum, avgHrDt;    // legend averages since the session start
        private float avgCadSum, avgCadDt;                      // average cadence over the time with a cadence reading
        private bool axisWo;                                    // ostatnia etykieta osi poszła w trybie bloczków
        private bool axisNowy;                                  // jak wyżej dla układu NOWY

        private void OnTelemetry(BridgeMsg t)
        {
            UstawTrybBiegu(DyscyplinaGry.TrybBiegu(t.sport));
            // Legend HR/PWR = time-weighted averages of the received telemetry.
            // Integration over the time actually received (dt capped at 2 s).
            if (avgLastT >= 0f && t.t > avgLastT)
            {
                // dt is capped at 2 s, so a stall or a gap in the stream adds at most 2 s of
                // weight. Example: ticks at 10.0 s and then 25.0 s add only 2 s at the new tick's
                // values.
                float dt = Mathf.Min(2f, t.t - avgLastT);
                avgSumDt += dt; avgPwSum += t.power3s * dt; avgVSum += Mathf.Max(0f, t.v) * dt;
                // Heart rate and cadence keep their own time totals, so seconds without a reading
                // do not pull their averages down. Power and speed are weighted over all the
                // received time.
                if (t.hr > 0) { avgHrSum += t.hr * dt; avgHrDt += dt; }
                // Cadence legend average (2026-09-14): same dt, from the live cadence channel; no cadence reading = not integrated.
                if (t.cadence > 0) { avgCadSum += t.cadence * dt; avgCadDt += dt; }
            }
            avgLastT = t.t;

            // The legends show a value only after more than 1 s has been integrated. Until then HR
            // and cadence show a dash, and power shows 0.
            if (legendHrText != null) legendHrText.text = avgHrDt > 1f ? Mathf.RoundToInt(avgHrSum / avgHrDt).ToString() : "–";
            if (legendPwText != null) legendPwText.text = bieg
                ? (avgSumDt > 1f ? HudV3Controller.Tempo(avgVSum / avgSumDt) : "–")
                : (avgSumDt > 1f ? Mathf.RoundToInt(avgPwSum / avgSumDt).ToString() : "0");

            EnsureCadLegend();
            if (legendCadText != null) { SyncCadLegend(); legendCadText.text = avgCadDt > 1f ? Mathf.RoundToInt(avgCadSum / avgCadDt).ToString() : "–"; }

            // A telemetry time more than 0.5 s behind the last one means a new session, so history
            // and averages are dropped. Clear sets avgLastT to -1, so the next tick starts the
            // averages again without a jump in dt.
            if (haveTel && t.t + 0.5f < tNow) Clear(); // elapsed counter resets between sessions
            tNow = t.t; dNow = t.d; vNow = Mathf.Max(0f, t.v); haveTel = true;
            woNow = WorkoutRun.Clock(t.t); // oś bloczków tylko w trybie wolnej jazdy
            // Paused or finished ticks still refresh tNow, dNow and woNow for the marker, but they
            // add no per-second samples.
            if (t.paused || t.finished) { dirty = true; return; }

            int sec = Mathf.FloorToInt(t.t);
            if (sec != curSec)
            {
                // A second's sample is pushed only when the next whole second starts, so the
                // current second never shows up in samples. secN > 0 skips seconds that had no
                // active tick.
                if (curSec >= 0 && secN > 0) Push(curSec);
                curSec = sec; secPw = 0f; secHrSum = 0f; secN = 0; secHrN = 0; secD = t.d;
                // The skip offset is captured when the second starts, so every tick in that second
                // shares one workout-axis offset in Push.
                secSkip = WorkoutRun.Skipped; // rozdane SKIP_ZONY przesuwają oś bloczków tej sekundy
            }
            // In running mode the sample holds speed converted from m/s to km/h (v × 3.6, for
            // example 3 m/s = 10.8 km/h), not power. ScaleP and the zone lookup switch to match.
            secPw += bieg ? Mathf.Max(0f, t.v) * 3.6f : t.power3s; // running: speed (km/h) instead of power
            secN++; secD = t.d;
            if (t.hr > 0) { secHrSum += t.hr; secHrN++; }
            dirty = true;
        }

        private void Push(int sec)
        {
            samples.Add(new Sample
            {
                t = sec + 0.5f,
                wt = sec + 0.5f + secSkip,   // sekunda na osi bloczków (WorkoutRun.Clock)
                d = secD,
                p = secN > 0 ? secPw / secN : 0f,
                hr = secHrN > 0 ? secHrSum / secHrN : -1f,
            });
        }

        /// <summary>Sample p/hr/d for a given time (linear interpolation; 1 s resolution), on the workout axis when
        /// <paramref name="byWt"/> is set. Returns p=-1 across a skipped block (SKIP_ZONY), so the power line breaks there.</summary>
        private bool SampleAt(float tx, out float p, out float hr, out float d, bool byWt = false)
        {
            p = 0f; hr = -1f; d = 0f;
            int n = samples.Count;
            // Before the first sample minus 1 s there is nothing to draw, so the caller breaks the
            // line. Past the last sample the search stops on the last sample and repeats its
            // values.
            if (n == 0 || tx < Key(samples[0], byWt) - 1f) return false;
            int lo = 0, hi = n - 1;
            // Lower-bound binary search: lo ends on the first sample whose key is >= tx, or on the
            // last sample when every key is below tx. This relies on samples being sorted by both
            // t and wt, which holds because Push runs once per new whole second and secSkip only
            // grows within a session.
            while (lo < hi) { int mid = (lo + hi) >> 1; if (Key(samples[mid], byWt) < tx) lo = mid + 1; else hi = mid; }
            Sample a = samples[lo];
            // An exact hit, a time before the first sample, or a time past the end all take a
            // single sample with no interpolation.
            if (lo == 0 || Key(a, byWt) <= tx) { p = a.p; hr = a.hr; d = a.d; return true; }
            Sample b = samples[lo - 1];
            float f = Mathf.InverseLerp(Key(b, byWt), Key(a, byWt), tx);
            d = Mathf.Lerp(b.d, a.d, f);
            // Neighbouring workout-axis keys normally differ by about 1 s. A gap above 2.5 s means
            // skipped seconds were added between them, so p = -1 makes the caller break the line
            // instead of bridging the skipped block.
            if (byWt && a.wt - b.wt > 2.5f) { p = -1f; hr = -1f; return true; } // przeskoczony blok: przerwa, nie ciąg
            p = Mathf.Lerp(b.p, a.p, f);
            // When only one side has a heart rate, that value is used as is. When neither has one,
            // b.hr (-1) is returned and the caller breaks the HR line.
            hr = b.hr > 0 && a.hr > 0 ? Mathf.Lerp(b.hr, a.hr, f) : (a.hr > 0 ? a.hr : b.hr);
            return true;
        }
        private static float Key(Sample s, bool byWt) => byWt ? s.wt : s.t;

        /// <summary>The road under the graph window: behind the rider at the measured distance (d),
        /// ahead at the current speed. Heights come from the shared road path of the HUD (hud.path).
        /// Blended over the power/HR drawing.</summary>
        private void DrawElevation(float t0, float secPerPx, int markerX, Color32 back, Color32 ahead, bool wo = false)
        {
            RoadPath path = hud != null ? hud.path : null;
            if (!showElevation || path == null || path.TotalLength <= 0f || !haveTel) return;
            // The rider's speed is floored at 4 so that a standstill still spreads the road under
            // the window instead of showing a flat line. Distance per second is assumed to be in
            // the units of d.
            float v = Mathf.Max(vNow, 4f);
            float tc = wo ? woNow : tNow; // TERAZ: w trybie bloczków na osi bloczków (WorkoutRun.Clock)
            var raw = new float[width];
            float lo = float.MaxValue, hi = float.MinValue;
            for (int x = 0; x < width; x++)
            {
                float tx = t0 + x * secPerPx;
                float dx;
                // Columns up to "now" use the recorded distance, and columns after it project
                // forward from dNow at speed v. In workout mode "now" and the sample keys are both
                // on the workout axis.
                if (tx <= tc)
                {
                    if (!SampleAt(tx, out _, out _, out dx, wo)) // no sample: extrapolate back at the current speed
                        dx = dNow - (tc - tx) * v;
                }
                else dx = dNow + (tx - tc) * v;
                float y = path.SamplePos(dx).y;
                raw[x] = y;
                if (y < lo) lo = y;
                if (y > hi) hi = y;
            }
            // The height range is at least 15 units, so nearly flat roads are not stretched to
            // full height. The profile fills at most 55% of the texture, with a 2 px floor.
            float rng = Mathf.Max(hi - lo, 15f);
            int maxH = Mathf.RoundToInt(height * 0.55f);
            for (int x = 0; x < width; x++)
            {
                int elH = Mathf.Clamp(Mathf.RoundToInt((raw[x] - lo) / rng * maxH) + 2, 2, height - 1);
                Color32 c = x > markerX ? ahead : back;
                for (int y = 0; y <= elH; y++) Blend(y * width + x, c);
            }
        }

        private void Blend(int idx, Color32 c)
        {
            Color32 a = px[idx];
            // A fully transparent destination takes the colour straight, including its alpha, and
            // the full blend is skipped.
            if (a.a == 0) { px[idx] = c; return; }
            // Standard "over" compositing with straight (non-premultiplied) alpha: out alpha = sa
            // + da × (1 − sa), and each channel is divided by out alpha.
            float sa = c.a / 255f, da = a.a / 255f, oa = sa + da * (1f - sa);
            if (oa <= 0.0001f) { px[idx] = Transparent; return; }
            float rr = (c.r * sa + a.r * da * (1f - sa)) / oa;
            float gg = (c.g * sa + a.g * da * (1f - sa)) / oa;
            float bb = (c.b * sa + a.b * da * (1f - sa)) / oa;
            px[idx] = new Color32((byte)Mathf.Clamp(Mathf.RoundToInt(rr), 0, 255),
                                  (byte)Mathf.Clamp(Mathf.RoundToInt(gg), 0, 255),
                                  (byte)Mathf.Clamp(Mathf.RoundToInt(bb), 0, 255),
                                  (byte)Mathf.Clamp(Mathf.RoundToInt(oa * 255f), 0, 255));
        }

        private void Redraw()
        {
            if (tex == null || px == null) return;
            for (int i = 0; i < px.Length; i++) px[i] = Transparent;
            if (WorkoutMode) RedrawWorkout();
            else RedrawWindow();
            tex.SetPixels32(px); tex.Apply();
        }

        /// <summary>Tryb okna: backMin minut za kolarzem i aheadMin minut przed nim; do znacznika wypełnienie
        /// kolorem strefy, linia mocy/tempa i tętna, pod spodem profil drogi.</summary>
        private void RedrawWindow()
        {
            float t0 = tNow - backMin * 60f;
            // The time window spans back plus ahead minutes over width − 1 columns. Example: 10 +
            // 10 min over 1023 columns ≈ 1.17 s per pixel.
            float secPerPx = (tNow + aheadMin * 60f - t0) / Mathf.Max(1, width - 1);
            int markerX = Mathf.Clamp(Mathf.RoundToInt(MarkerFrac * (width - 1)), 0, width - 1);
            int prev = -1, prevHrY = -1;
            float outside = ScaleP;
            for (int x = 0; x <= markerX; x++)
            {
                float t = t0 + x * secPerPx;
                float p, hr, d;
                // A column with no sample resets both line anchors, so no line is drawn across the
                // gap.
                if (!SampleAt(t, out p, out hr, out d)) { prev = -1; prevHrY = -1; continue; }
                // The height is clamped to 1..height − 2, so even zero power leaves a 1 px fill
                // and thick lines stay inside the texture.
                int h = Mathf.Clamp(Mathf.RoundToInt(p * outside), 1, height - 2);
                bool nowy = HudNowy.Aktywny;
                Color32 zc = nowy && !bieg ? HudNowy.StrefaKolor[HudNowy.Strefa(p, ftp)]
                                           : ZoneColors[bieg ? RunZone(p) : ZoneIndex(p, ftp)];
                // The new layout draws an opaque zone fill with no separate power line. The
                // classic layout uses a faint fill with the line on top.
                Color32 c = new Color32(zc.r, zc.g, zc.b, nowy ? (byte)225 : FillAlpha);
                for (int y = 0; y < h; y++) px[y * width + x] = c;
                if (!nowy) Line(x, prev, h, PwColor, lineThick);
                prev = h;
                if (hr > 0)
                {
                    int yh = Mathf.Clamp(Mathf.RoundToInt(hr / hrMax * (height - 1)), 1, height - 2);
                    Line(x, prevHrY, yh, HrColor, lineThick);
                    prevHrY = yh;
                }
                else prevHrY = -1;
            }
            DrawElevation(t0, secPerPx, markerX, ElevColor, ElevAheadColor);
        }

        /// <summary>
        /// TRYB WOLNEJ JAZDY: ten sam wykres, ALE oś 0..całość bloczków
        /// i narysowane WSZYSTKIE bloczki (kolor mówi, co zrobione / do zrobienia), na nich linie mocy/tętna.
        /// Kolarz wjeżdża od lewej, co klatkę = WorkoutRun.Clock.
        /// </summary>
        private void RedrawWorkout()
        {
            // The workout axis spans at least 60 s, so a very short or empty plan does not squash
            // the scale.
            float t0 = 0f, t1 = Mathf.Max(60f, AxisSec);
            float secPerPx = (t1 - t0) / Mathf.Max(1, width - 1);
            int markerX = Mathf.Clamp(Mathf.RoundToInt(Mathf.Clamp01(woNow / t1) * (width - 1)), 0, width - 1);

            float outside = ScaleP;
            System.Collections.Generic.IReadOnlyList<WorkoutStep> wOut = WorkoutRun.Steps;
            if (wOut != null)
                for (int i = 0; i < wOut.Count; i++)
                {
                    WorkoutStep st = wOut[i];
                    float intCap = WorkoutRun.IntensityFor(i);
                    int x0 = Mathf.Clamp(Mathf.RoundToInt((st.t0 - t0) / secPerPx), 0, width - 1);
                    int x1 = Mathf.Clamp(Mathf.RoundToInt((st.t1 - t0) / secPerPx), 0, width - 1);
                    // Blocks narrower than one pixel are widened to 1 px so they stay visible.
                    if (x1 <= x0) x1 = Mathf.Min(width - 1, x0 + 1);
                    for (int x = x0; x < x1; x++)
                    {
                        // The first column of each block after the first is left empty, which
                        // draws a 1 px gap between neighbouring blocks.
                        if (x == x0 && x0 > 0) continue;
                        float t = t0 + x * secPerPx;
                        float fr = st.t1 > st.t0 ? Mathf.Clamp01((t - st.t0) / (st.t1 - st.t0)) : 0f;
                        Color32 c;
                        int h;
                        if (st.free)
                        {
                            c = BlockFree; h = Mathf.Max(2, Mathf.RoundToInt(height * 0.08f));
                        }
                        else
                        {
                            // intensywność bloczka liniowo od wA do wB; bieg: tempo przeliczone na km/h
                            float intens = Mathf.Lerp((float)st.wA, (float)st.wB, fr);
                            // The block's target (pace in running mode, converted to km/h) is
                            // scaled by WorkoutRun.IntensityFor, then drawn at the same scale as
                            // the live line.
                            float value = bieg ? WorkoutMath.KmhFromPace(intens) * intCap : intens * intCap;
                            h = Mathf.Clamp(Mathf.RoundToInt(value * outside), 1, height - 2);
                            c = x > markerX ? BlockTodo
                              : (WorkoutRun.IsSkippedAt(t) ? BlockSkip : BlockDone);
                        }
                        for (int y = 0; y < h; y++) px[y * width + x] = c;
                    }
                }

            int pIn = -1, prevHrY = -1;
            int px3 = Mathf.Max(1, lineThick - 1); // power line one pixel finer than HR
            for (int x = 0; x <= markerX; x++)
            {
                float t = t0 + x * secPerPx;
                float pInst, hr, dummy;
                // A negative p marks a skipped span, so both lines break there.
                if (!SampleAt(t, out pInst, out hr, out dummy, true) || pInst < 0f) { pIn = -1; prevHrY = -1; continue; }
                int yp = Mathf.Clamp(Mathf.RoundToInt(pInst * outside), 1, height - 2);
                Line(x, pIn, yp, PwLineWo, px3);
                pIn = yp;
                if (hr > 0)
                {
                    int yh = Mathf.Clamp(Mathf.RoundToInt(hr / hrMax * (height - 1)), 1, height - 2);
                    Line(x, prevHrY, yh, HrColor, lineThick);
                    prevHrY = yh;
                }
                else prevHrY = -1;
            }

            DrawElevation(t0, secPerPx, markerX, ElevWoColor, ElevWoColor, true);
        }

        /// <summary>Line between two heights of adjacent columns: thickness as horizontal size and a vertical connector (continuity in steep spots).</summary>
        private void Line(int x, int prevY, int y, Color32 col, int thick)
        {
            // With no previous column, only a dot at y is drawn. Otherwise the vertical span
            // between the two heights is filled so that steep changes stay connected.
            int y0 = prevY < 0 ? y : Mathf.Min(prevY, y), y1 = prevY < 0 ? y : Mathf.Max(prevY, y);
            // Even thickness values round down to the odd size below them. Example: a thickness of
            // 3 or 4 both give a radius of 1, which is 3 px.
            int r = Mathf.Max(0, (thick - 1) / 2);
            for (int yy = y0 - r; yy <= y1 + r; yy++)
            {
                if (yy < 0 || yy >= height) continue;
                for (int xx = x - r; xx <= x + r; xx++)
                {
                    if (xx < 0 || xx >= width) continue;
                    px[yy * width + xx] = col;
                }
            }
        }

        private void Update()
        {
            // Axis labels follow the editable window (2026-09-04). Re-drawn only on change.
            if (axisTexts != null && axisTexts.Length > 1)
            {
                // Tryb wolnej jazdy: oś 0 .. całość bloczków, etykiety mm:ss
                if (WorkoutMode)
                {
                    float wt = Mathf.Max(60f, AxisSec);
                    // Workout labels are rewritten only when entering workout mode or when the
                    // axis length changes by more than 0.5 s, which can happen as the axis grows
                    // after extension.
                    if (!axisWo || Mathf.Abs(wt - axisSecShown) > 0.5f)
                    {
                        // axisBack is reset so that the time-window labels are rebuilt when the
                        // strip returns to that mode.
                        axisWo = true; axisSecShown = wt; axisBack = -1f;
                        for (int i = 0; i < axisTexts.Length; i++)
                            if (axisTexts[i] != null) axisTexts[i].text = WorkoutMath.FmtClock(Mathf.RoundToInt(wt * i / (axisTexts.Length - 1f)));
                        dirty = true;
                    }
                }
                else
                {
                    if (axisWo) { axisWo = false; axisBack = -1f; dirty = true; } // zmiana trybu wymusza przerysowanie osi
                    bool nowy = HudNowy.Aktywny; // układ NOWY: opisy osi słowami
                    if (axisBack != backMin || axisAhead != aheadMin || nowy != axisNowy)
                    {
                        axisBack = backMin; axisAhead = aheadMin; axisNowy = nowy;
                        for (int i = 0; i < axisTexts.Length; i++)
                        {
                            if (axisTexts[i] == null) continue;
                            // Minutes offset for each label, spread evenly from −backMin to
                            // +aheadMin. At least two labels are needed, which the Length > 1
                            // check ensures.
                            float mOff = -backMin + (backMin + aheadMin) * i / (axisTexts.Length - 1f);
                            string s = Mathf.Abs(mOff) < 0.05f ? "TERAZ" : (mOff > 0 ? "+" : "-") + Mathf.Abs(mOff).ToString("0");
                            if (i == 0 || i == axisTexts.Length - 1) s += " MIN"; // 2026-09-18: minutes added to both axis ends
                            if (nowy && Mathf.Abs(mOff) >= 0.05f) s = mOff < 0 ? Mathf.Abs(mOff).ToString("0") + " MIN TEMU" : "ZA " + mOff.ToString("0") + " MIN";
                            axisTexts[i].text = s;
                        }
                    }
                }
            }

            // Redraws are limited to at most one every 0.5 s of unscaled time, so a pause or slow
            // motion does not stall the graph.
            if (!dirty || Time.unscaledTime - lastApply <= 0.5f) return;
            Redraw();
            lastApply = Time.unscaledTime; dirty = false;
        }

        /// <summary>EDITOR ONLY — pokaż graf od razu, bez telemetrii: 14 min symulowanego wysiłku.</summary>
        public void DebugDemo(float minutes = 14f)
        {
            Clear();
            float d = 0f;
            for (int s = 0; s < minutes * 60f; s++)
            {
                float st = s / 60f;
                float p = ftp * (0.62f + 0.28f * Mathf.Sin(st * 0.9f) + 0.18f * Mathf.Sin(st * 3.7f + 1f));
                if (st > 9f && st < 10.5f) p = ftp * 1.35f; // wystrzał V5
                p = Mathf.Max(60f, p);
                float v = 7.5f + p / ftp * 3.5f;             // pseudo prędkość [m/s], żeby profil wysokości był czytelny
                d += v;
                samples.Add(new Sample { t = s + 0.5f, wt = s + 0.5f, d = d, p = p, hr = 118f + 55f * Mathf.Clamp01(p / (ftp * 1.3f)) });
            }
            tNow = minutes * 60f; woNow = tNow; dNow = d; vNow = 9.5f; haveTel = true;
            if (legendHrText != null) legendHrText.text = "151";
            if (legendPwText != null) legendPwText.text = Mathf.RoundToInt(ftp * 0.71f).ToString();
            EnsureCadLegend();
            if (legendCadText != null) { SyncCadLegend(); legendCadText.text = "87"; }
            Redraw(); dirty = false;
        }

        private struct Sample
        {
            public float t;     // elapsed time [s]
            public float wt;    // time on the workout axis [s]
            public float d;     // distance
            public float p;     // power [W] or running speed [km/h]
            public float hr;    // heart rate [bpm], -1 when missing
        }
    }
}
