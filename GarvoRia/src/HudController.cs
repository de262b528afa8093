/*
 * Drives the race HUD from bridge messages: OnEnable subscribes to the telemetry, result and
 * connection events, and OnDisable removes the same handlers. Each telemetry message rewrites the
 * readouts, hides the waiting overlay, updates the pause overlay and feeds the per-kilometre
 * splits, which accumulate time-weighted power and heart rate between kilometre crossings. A
 * result message shows the summary and resets split tracking so a following ride starts fresh. The
 * waiting overlay appears on enable and on disconnect and stays until telemetry arrives.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GarvoRia
{
    /// <summary>
    /// Nakładka HUD wyścigu: moc, tętno, kadencja, prędkość, dystans, czas,
    /// pasek postępu, kilometrówki, stany pauzy i oczekiwania oraz wynik.
    /// </summary>
    public class HudController : MonoBehaviour
    {
        public BridgeClient bridge;

        [Header("Telemetria")]
        public TMP_Text powerText;
        public TMP_Text hrText;
        public TMP_Text cadenceText;
        public TMP_Text speedText;
        public TMP_Text distanceText;
        public TMP_Text timeText;
        public Image progressFill;
        [Header("Kilometrówki (ostatnie 5, najnowsza na górze)")]
        public TMP_Text splitsText;
        /// <summary>
        /// lastKm is the last whole kilometre already reported; prevT below zero marks that no
        /// message has been seen since start or since the last result.
        /// </summary>
        private int lastKm;
        private float prevT = -1f;
        private readonly List<string> splits = new List<string>();
        // Bieżący odcinek (od poprzedniego kilometra): moc i tętno ważone czasem,
        // początek odcinka do średniej prędkości.
        private float segStartT, segStartD;
        private float segWSum, segWT, segHrSum, segHrT;

        private void ResetSeg(BridgeMsg t)
        {
            segStartT = t.t; segStartD = t.RideD;
            segWSum = 0f; segWT = 0f; segHrSum = 0f; segHrT = 0f;
        }

        private void TrackSplits(BridgeMsg t)
        {
            if (splitsText == null) return;
            if (prevT < 0f)
            {
                // Pierwsza klatka: odcinek zaczyna się tutaj, bez skoku dt.
                prevT = t.t;
                ResetSeg(t);
                // Starting lastKm at the current whole kilometre keeps a ride joined midway from
                // reporting the kilometres already behind it.
                lastKm = (int)(t.RideD / 1000f);
            }
            float dt = t.t - prevT;
            // Only steps under 5 s count, so a gap in messages or time going backwards adds no
            // weight. Example: 200 W held 2 s then 300 W for 1 s averages (400 + 300) / 3 = 233 W.
            if (dt > 0f && dt < 5f)
            {
                segWSum += t.power * dt; segWT += dt;
                // Heart-rate samples of zero or below are left out of both sum and weight, so
                // missing readings do not pull the average down.
                if (t.hr > 0) { segHrSum += t.hr * dt; segHrT += dt; }
            }
            prevT = t.t;
            // Truncation keeps 1999 m at km 1 and makes 2000 m km 2; if several kilometres pass in
            // one message, only one split with the newest number is written.
            int km = (int)(t.RideD / 1000f);
            if (km <= lastKm) return;
            float segM = t.RideD - segStartD;
            // The floor avoids division by zero. Example: 1000 m in 120 s is 8.33 m/s, times 3.6
            // gives 30.0 km/h.
            float segS = Mathf.Max(0.001f, t.t - segStartT);
            float kmh = segM / segS * 3.6f;
            float w = segWT > 0 ? segWSum / segWT : 0f;
            string hrPart = segHrT > 0
                ? $"  <color=#FF6B6B>{(segHrSum / segHrT):0}</color><size=62%><color=#9BA3A9>bpm</color></size>"
                : "";
            splits.Insert(0, $"<color=#CAF603>KM {km}</color>  {w:0}<size=62%><color=#9BA3A9>W</color></size>" +
                             $"  {kmh:0.0}<size=62%><color=#9BA3A9>km/h</color></size>{hrPart}");
            // The newest split sits at index 0, so trimming from index 5 drops the oldest.
            if (splits.Count > 5) splits.RemoveRange(5, splits.Count - 5);
            splitsText.text = string.Join("\n", splits);
            lastKm = km;
            // The next split's distance and time are measured from this message, not from the
            // exact kilometre mark.
            ResetSeg(t);
        }

        [Header("Stany")]
        public GameObject pauseOverlay;
        public TMP_Text pauseText;
        public GameObject waitingOverlay;

        [Header("Wynik")]
        public GameObject resultPanel;
        public TMP_Text resultText;

        void OnEnable()
        {
            if (bridge == null) return;
            bridge.OnTelemetry += OnTelemetry;
            bridge.OnResult += OnResult;
            bridge.OnConnectionChanged += OnConnection;
            // Shown until the first telemetry message hides it.
            if (waitingOverlay != null) waitingOverlay.SetActive(true);
        }

        void OnDisable()
        {
            if (bridge == null) return;
            bridge.OnTelemetry -= OnTelemetry;
            bridge.OnResult -= OnResult;
            bridge.OnConnectionChanged -= OnConnection;
        }

        private void OnConnection(bool connected)
        {
            // Only a disconnect acts here; after reconnecting, the overlay stays until telemetry
            // arrives.
            if (waitingOverlay != null && !connected) waitingOverlay.SetActive(true);
        }

        private static string FormatTime(float sec)
        {
            int s = Mathf.FloorToInt(sec);
            int h = s / 3600, m = (s % 3600) / 60, ss = s % 60;
            // Example: 3725 s gives 1:02:05, while 125 s gives 2:05 without an hour field.
            return h > 0 ? $"{h}:{m:00}:{ss:00}" : $"{m}:{ss:00}";
        }

        private void OnTelemetry(BridgeMsg t)
        {
            if (waitingOverlay != null) waitingOverlay.SetActive(false);
            // The readout shows the 3-second power value, while the splits average the raw power
            // field.
            if (powerText != null) powerText.text = Mathf.RoundToInt(t.power3s).ToString();
            // A negative heart rate or cadence is shown as a dash instead of a number.
            if (hrText != null) hrText.text = t.hr < 0 ? "–" : Mathf.RoundToInt(t.hr).ToString();
            if (cadenceText != null) cadenceText.text = t.cadence < 0 ? "–" : Mathf.RoundToInt(t.cadence).ToString();
            if (speedText != null) speedText.text = (t.v * 3.6f).ToString("0.0");
            if (distanceText != null) distanceText.text = (t.RideD / 1000f).ToString("0.00");
            if (timeText != null) timeText.text = FormatTime(t.t);
            if (progressFill != null) progressFill.fillAmount = t.progress;
            TrackSplits(t);
            if (pauseOverlay != null)
            {
                pauseOverlay.SetActive(t.paused);
                if (t.paused && pauseText != null)
                    pauseText.text = t.pauseReason == "start" ? "ZACZNIJ PEDAŁOWAĆ"
                        : t.pauseReason == "signal" ? "BRAK SYGNAŁU TRENAŻERA"
                        : "PAUZA — KRĘĆ, BY WZNOWIĆ";
            }
        }

        private void OnResult(BridgeMsg r)
        {
            // Setting prevT to -1 makes the next telemetry message restart the segment and
            // recompute lastKm.
            prevT = -1f; splits.Clear();
            if (splitsText != null) splitsText.text = "";
            if (resultPanel != null) resultPanel.SetActive(true);
            // The heart-rate line is appended only when the average is above zero.
            if (resultText != null)
                resultText.text = (r.completed ? "META!" : "JAZDA PRZERWANA") +
                                  "\nCzas: " + FormatTime(r.timeSec) +
                                  "\nŚr. moc: " + r.avgW + " W (max " + r.maxW + " W)\nW/kg: " + r.wkg.ToString("0.00") +
                                  (r.avgHr > 0 ? "\nŚr. tętno: " + r.avgHr : "");
        }
    }
}
